// Plain stand-in for the Multifunction mod's recipe change, which makes every recipe a handcraft
// and links the items to them again.
using System.Runtime.CompilerServices;

namespace Multifunction_mod.GameModify
{
    public static class RecipeModify
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyRecipeModifications()
        {
            foreach (RecipeProto recipe in LDB.recipes.dataArray) recipe.Handcraft = true;
            LDB.Link();
        }
    }
}
