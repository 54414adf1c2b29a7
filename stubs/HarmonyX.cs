// Stand-in for the two HarmonyX members that Lib.Harmony lacks, handing on to Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyX
    {
        public static void PatchAll(this Harmony harmony, System.Type type) { harmony.CreateClassProcessor(type).Patch(); }
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
