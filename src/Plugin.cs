/*
 * Registers the converter, the incinerator, the points and heat items and their recipes at load
 * time, and finishes them once the game's data has loaded. Awake reads the configuration into
 * static fields, applies the Harmony patches and registers the protos through ProtoRegistry. Setup
 * runs once, after the listed mods, as a chain of steps that each have their own try block, so a
 * failing step is logged and the others still run. Adopt comes before BuildPoints, which reads the
 * PowerPerPoint it sets. KeepOutOfReplicator comes last. All state is static and shared by the
 * partial class's files.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using CommonAPI;
using CommonAPI.Systems;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace TrashStation
{
    [BepInPlugin(Guid, "BUG_Reclamation", "1.0.3")]
    [BepInDependency("dsp.common-api.CommonAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("me.xiaoye97.plugin.Dyson.LDBTool", BepInDependency.DependencyFlags.HardDependency)]
    [CommonAPISubmoduleDependency("ProtoRegistry")]
    public partial class Plugin : BaseUnityPlugin
    {
        public const string Guid = "bug.dsp.trashstation";
        /// <summary>
        /// These are item ids, and the two building recipes are registered under the same numbers.
        /// </summary>
        public const int ConverterItem = 9701, IncineratorItem = 9702;
        public const int PointsItem = 9703;
        /// <summary>
        /// Output recipe i gets id FirstOutputRecipe + i, the range IsOutputRecipe checks.
        /// </summary>
        public const int FirstOutputRecipe = 9704;
        public const int TechId = 1964;
        /// <summary>
        /// The heat item shares the number 9704 with the first output recipe; items and recipes are
        /// looked up in separate tables.
        /// </summary>
        public const int HeatItem = 9704;
        /// <summary>
        /// Model ids. LegacyModel is registered with a model but no item.
        /// </summary>
        public const int LegacyModel = 700, IncineratorModel = 701, ConverterModel = 702;
        public const int AssemblerItem = 2303;      // the assembler, to be copied
        public const int PlantItem = 2204;          // the Thermal Power Plant, to be copied
        /// <summary>
        /// The output recipes use this type. Adopt sets the converter's assembler to it, and
        /// BuildPoints and MadeFrom pick the output recipes out by it.
        /// </summary>
        public const ERecipeType RecipeType = (ERecipeType)97;
        /// <summary>
        /// Adopt sets this value both as the heat item's fuel type and as the incinerator's fuel
        /// mask.
        /// </summary>
        public const short FuelMask = 32;

        internal static ManualLogSource Log;
        /// <summary>
        /// Filled in Awake in the order of Value.Outputs, so entry i has id FirstOutputRecipe + i.
        /// </summary>
        private static readonly List<RecipeProto> outputRecipes = new List<RecipeProto>();
        /// <summary>
        /// The arrays start empty, so the lookups below give 0 until BuildPoints publishes real
        /// ones.
        /// </summary>
        internal static int[] Points = new int[0];           // points per item, by id
        /// <summary>
        /// Adopt replaces this with 100000 times the copied plant's ratio of power to fuel.
        /// </summary>
        internal static double PowerPerPoint = 100000.0;     // joules of power one point gives in an incinerator (100 kJ of fuel)
        internal static int MaxPointsPerMinute = 5000;       // what the incinerator burns per minute at full load
        internal static long[] Heat = new long[0];           // heat per item, by id
        internal static byte[] Levels = new byte[0];         // rarity level per item, by id

        private static ItemProto converter, incinerator, points, heat;
        private static RecipeProto converterRecipe, incineratorRecipe;
        private static ModelProto converterModel, incineratorModel;
        /// <summary>
        /// Set at the very start of Setup, so any later call returns at once.
        /// </summary>
        private static bool ready;
        private static Harmony patcher;
        private static string dir;
        /// <summary>
        /// Adopt computes these from MaxPointsPerMinute and writes them into the incinerator's
        /// prefab descriptions.
        /// </summary>
        internal static long UseFuelPerTick, GenEnergyPerTick;                  // what the incinerator burns at full load

        public const string ConverterDesc = "Burns any item that sorters bring, ammunition and buildings included, and turns its points into the Dark Fog item its recipe makes. Every item is worth points by its raw materials, from the simplest to the rarest; the points gather in the converter and each time they reach the recipe's price one item is made. The items it makes are never taken in.";
        public const string IncineratorDesc = "Burns any item that sorters bring, ammunition and buildings included, for power. Fuels burn as they do in a power plant; anything else gives energy by its rarity, little for simple items, and the rarest also burn at a higher power. The items the trash converter makes and ocean liquids are never taken in.";
        public const string PointsDesc = "Points of burned items, waiting inside a trash converter.";
        public const string HeatDesc = "Heat of burned items, waiting inside an incinerator: each is 100 kJ of fuel. Only an incinerator burns it.";

        /// <summary>
        /// Ids of 0 or below, or past the end of the array, give 0. While an array is empty, that
        /// is every id.
        /// </summary>
        internal static long HeatOf(int item) { return item > 0 && item < Heat.Length ? Heat[item] : 0; }
        internal static int LevelOf(int item) { return item > 0 && item < Levels.Length ? Levels[item] : 0; }
        internal static int PointsOf(int item) { return item > 0 && item < Points.Length ? Points[item] : 0; }
        internal static IEnumerable<RecipeProto> OutputRecipes { get { return outputRecipes; } }
        internal static bool IsOutputRecipe(int recipeId)
        {
            // With three outputs, ids 9704 to 9706 match and 9707 does not.
            return recipeId >= FirstOutputRecipe && recipeId < FirstOutputRecipe + Value.Outputs.Length;
        }

        void Awake()
        {
            Stopwatch watch = Stopwatch.StartNew();
            Log = Logger;
            dir = Path.GetDirectoryName(Info.Location);
            // Each setting is read once here, so a change takes effect only on the next start.
            Lang.Current = Config.Bind(
                "General", "Language", Language.English,
                "Language of the mod's own texts: English, Chinese or Turkish (applies after restarting the game).").Value;
            Trash.ListX = Config.Bind(
                "Converter window", "ListX", 170,
                new ConfigDescription(
                    "Burned list: pixels from the input slot's left edge to the list's left edge.",
                    new AcceptableValueRange<int>(60, 400))).Value;
            Trash.ListUp = Config.Bind(
                "Converter window", "ListUp", 25,
                new ConfigDescription(
                    "Burned list: pixels its top sits above the input slot's top (negative = lower).",
                    new AcceptableValueRange<int>(-30, 30))).Value;
            Trash.ListWidth = Config.Bind(
                "Converter window", "ListWidth", 525,
                new ConfigDescription(
                    "Burned list: width in pixels.",
                    new AcceptableValueRange<int>(300, 700))).Value;
            Trash.ListHeight = Config.Bind(
                "Converter window", "ListHeight", 147,
                new ConfigDescription(
                    "Burned list: height in pixels.",
                    new AcceptableValueRange<int>(90, 200))).Value;
            // The value is read here and turned into fuel and power per tick later, in Adopt
            // during Setup.
            MaxPointsPerMinute = Config.Bind(
                "Incinerator", "MaxPointsPerMinute", 5000,
                new ConfigDescription(
                    "Points an incinerator burns per minute at full load (each is 100 kJ of fuel, 80 kJ of power): "
                    + "5000 is 6.67 MW. The thermal plant it copies burns 1620 (2.16 MW). Applies to built "
                    + "incinerators too, after restarting the game.",
                    new AcceptableValueRange<int>(1620, 100000))).Value;
            Trash.ShiftClickBurn = Config.Bind(
                "General", "ShiftClickBurn", true,
                "When true, Shift/Ctrl-clicking an inventory stack while a Trash Converter or Incinerator window is open burns it directly into that building.").Value;

            // Setup is itself one of these patches, a postfix on the game's preload, so the
            // patches must be in place before that preload ends.
            patcher = new Harmony(Guid);
            patcher.PatchAll(typeof(Plugin));
            patcher.PatchAll(typeof(Trash));
            patcher.PatchAll(typeof(Picker));

            using (ProtoRegistry.StartModLoad(Guid))
            {
                converter = ProtoRegistry.RegisterItem(ConverterItem, Lang.T("Trash Converter"), Lang.T(ConverterDesc),
                    "Icons/ItemRecipe/assembler-1", 0, 50, EItemType.Production);
                converterModel = ProtoRegistry.RegisterModel(ConverterModel, converter,
                    "Entities/Prefabs/assembler-mk-1", null, new[] { 22, 11, 12, 1, 40 });
                Ruins(converterModel, 388, 4, 30000);

                ModelProto legacy = ProtoRegistry.RegisterModel(LegacyModel, "Entities/Prefabs/storage-1");
                Ruins(legacy, 390, 4, 24000);
                incinerator = ProtoRegistry.RegisterItem(IncineratorItem, Lang.T("Incinerator"), Lang.T(IncineratorDesc),
                    "Icons/ItemRecipe/fuel-plant", 0, 50, EItemType.Production);
                incineratorModel = ProtoRegistry.RegisterModel(IncineratorModel, incinerator,
                    "Entities/Prefabs/power-generator", null, new[] { 53, 4, 5, 6, 1, 40 });
                Ruins(incineratorModel, 388, 1, 27000);

                points = ProtoRegistry.RegisterItem(PointsItem, Lang.T("Points"), Lang.T(PointsDesc),
                    "Icons/ItemRecipe/accumulator-full", 0, 10000000, EItemType.Material);
                heat = ProtoRegistry.RegisterItem(HeatItem, Lang.T("Heat"), Lang.T(HeatDesc),
                    "Icons/ItemRecipe/accumulator-full", 0, 10000000, EItemType.Material);
                // Heat burns as a fuel worth 100 kJ a unit, the same value BuildPoints stores for
                // it in Heat.
                heat.FuelType = FuelMask; heat.HeatValue = 100000L;

                // Each building recipe takes its copied building plus two more inputs. Ingredients
                // may drop those two in Setup if no recipe in the game makes them.
                converterRecipe = ProtoRegistry.RegisterRecipe(ConverterItem, ERecipeType.Assemble, 180,
                    new[] { AssemblerItem, 1103, 1301 },
                    new[] { 1, 8, 4 }, new[] { ConverterItem }, new[] { 1 }, "", 0, 1,
                    Lang.T("Trash Converter"), "Icons/ItemRecipe/assembler-1");
                incineratorRecipe = ProtoRegistry.RegisterRecipe(IncineratorItem, ERecipeType.Assemble, 180,
                    new[] { PlantItem, 1103, 1301 },
                    new[] { 1, 8, 4 }, new[] { IncineratorItem }, new[] { 1 }, "", 0, 1,
                    Lang.T("Incinerator"), "Icons/ItemRecipe/fuel-plant");

                // One recipe per item the converter can make, at that item's price in points.
                for (int i = 0; i < Value.Outputs.Length; i++)
                {
                    int make = Value.Outputs[i];
                    // Recipe i turns Value.Price(make) points into one of make. Its id puts it in
                    // the range IsOutputRecipe checks.
                    RecipeProto output = ProtoRegistry.RegisterRecipe(FirstOutputRecipe + i, RecipeType, 60,
                        new[] { PointsItem }, new[] { Value.Price(make) }, new[] { make }, new[] { 1 }, "", 0, 1,
                        "Trash Converter: " + make, "Icons/ItemRecipe/assembler-1");
                    // Not made in the replicator.
                    output.Handcraft = false;
                    outputRecipes.Add(output);
                }
            }
            Log.LogInfo("Registered in " + watch.ElapsedMilliseconds + " ms");
        }

        void OnDestroy()
        {
            // Removes every patch made under this Harmony id, including the postfix
            // PatchAllHandcraft may add.
            if (patcher != null) patcher.UnpatchSelf();
            patcher = null;
        }

        // A forge task whose item counts overflow an int is refused.
        [HarmonyPrefix, HarmonyPatch(typeof(MechaForge), "TryAddTaskIterate")]
        static bool ForgePlan(RecipeProto recipe, int count, ref bool useBottleneckItem, ref bool __result)
        {
            // Returning true lets the game's method run. Returning false skips it, with __result
            // false and no bottleneck item.
            if (!Overflows(recipe, count)) return true;
            useBottleneckItem = false;
            __result = false;
            return false;
        }

        public static bool Overflows(RecipeProto recipe, int count)
        {
            if (recipe == null) return false;
            // Counts are multiplied as longs so the product cannot wrap. A count of 3,000,000 with
            // an input of 1000 gives 3,000,000,000, which is past int.MaxValue, so the task is
            // refused. A null recipe or null count arrays never overflow.
            foreach (int taken in recipe.ItemCounts ?? new int[0])
                if ((long)count * taken > int.MaxValue) return true;
            foreach (int made in recipe.ResultCounts ?? new int[0])
                if ((long)count * made > int.MaxValue) return true;
            return false;
        }

        static void Ruins(ModelProto m, int ruin, int symmetry, int hp)
        {
            // The model becomes an entity that leaves one ruin of the given id, with the given
            // rotation symmetry and health. Adopt later overwrites the health of the two building
            // models with their sources'.
            m.ObjectType = EObjectType.Entity;
            m.RuinType = ERuinType.Normal;
            m.RuinId = ruin;
            m.RuinCount = 1;
            m.RotSymmetry = symmetry;
            m.HpMax = hp;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(VFPreload), "InvokeOnLoadWorkEnded")]
        [HarmonyAfter("me.xiaoye97.plugin.Dyson.LDBTool", "dsp.common-api.CommonAPI",
            "org.LoShin.GenesisBook", "bug.dsp.oreenrichment", "bug.dsp.deliveryitemchain",
            "bug.dsp.dronecoverage", "Gnimaerd.DSP.plugin.MoreMegaStructure", "com.ckcz123.DSP_Battle",
            "org.kremnev8.plugin.RebindBuildBar")] // mods that may add items or custom placement lists
        [HarmonyPriority(Priority.Last)]
        static void Setup()
        {
            // Set before any step runs, so a second call does nothing.
            if (ready) return;
            ready = true;
            Stopwatch watch = Stopwatch.StartNew();

            // Adopt must run before BuildPoints. If it fails, PowerPerPoint keeps its default of
            // 100000, and points are shown at a ratio of 1.
            try { Adopt(); }
            catch (Exception e) { Log.LogError("Buildings keep CommonAPI's defaults: " + e); }

            try
            {
                Ingredients(converterRecipe);
                Ingredients(incineratorRecipe);
            }
            catch (Exception e) { Log.LogWarning("Recipe inputs not checked: " + e.Message); }

            try { Place(); }
            catch (Exception e) { Log.LogError("Buildings not placed in the replicator or build bar: " + e); }

            try { BuildTech(); }
            catch (Exception e) { Log.LogError("Research not added, the buildings cannot be unlocked: " + e); }

            try { BuildPoints(); }
            catch (Exception e)
            {
                // Empty arrays make PointsOf and HeatOf give 0 for every item.
                Log.LogError("Item points not computed, nothing is taken in: " + e);
                Points = new int[0];
                Heat = new long[0];
            }

            try
            {
                // The icon files are read from the plugin's own folder, which Awake records in
                // dir.
                Icons.Apply(converter, converterRecipe, Path.Combine(dir, "converter_icon.png"));
                Icons.Apply(incinerator, incineratorRecipe, Path.Combine(dir, "incinerator_icon.png"));
                TechProto added = LDB.techs.Select(TechId);
                if (added != null) Icons.Apply(added, converter);
            }
            catch (Exception e) { Log.LogWarning("Buildings keep the copied icons: " + e.Message); }
            try
            {
                Icons.Apply(points, Path.Combine(dir, "points_icon.png"));
                Icons.Apply(heat, Path.Combine(dir, "heat_icon.png"));
            }
            catch (Exception e) { Log.LogWarning("Points and heat keep the accumulator icon: " + e.Message); }

            try
            {
                // This runs last, after every recipe change above. PatchAllHandcraft then repeats
                // it whenever that other mod's recipe changes run.
                KeepOutOfReplicator();
                PatchAllHandcraft(patcher);
            }
            catch (Exception e) { Log.LogWarning("Output recipes stay linked to their items: " + e.Message); }
            Log.LogInfo("Set up in " + watch.ElapsedMilliseconds + " ms");
        }

        // Keeps the output recipes off their items' handcraft and main-craft links.
        static void KeepOutOfReplicator()
        {
            // Each output recipe has one result, the item it makes, as registered in Awake.
            foreach (RecipeProto recipe in outputRecipes)
            {
                recipe.Handcraft = false;
                ItemProto item = LDB.items.Select(recipe.Results[0]);
                if (item == null) continue;
                item.handcrafts?.Remove(recipe);
                if (item.handcraft == recipe)
                {
                    // The item falls back to its first remaining handcraft recipe, or to null, and
                    // its product count is taken from that recipe.
                    item.handcraft = item.handcrafts != null && item.handcrafts.Count > 0 ? item.handcrafts[0] : null;
                    item.handcraftProductCount = Made(item.handcraft, item.ID);
                }
                // The item must not keep pointing at this one.
                if (item.maincraft == recipe)
                {
                    // The main recipe becomes the first recipe of the item that is not an output
                    // recipe, or null if there is none.
                    item.maincraft = item.recipes?.FirstOrDefault(x => x != null && !IsOutputRecipe(x.ID));
                    item.maincraftProductCount = Made(item.maincraft, item.ID);
                }
            }
        }

        // How many of the item the recipe makes, or 0.
        static int Made(RecipeProto recipe, int item)
        {
            if (recipe?.Results == null || recipe.ResultCounts == null) return 0;
            // Results [a, b] with counts [1, 2] give 2 for b. An item not among the results, or a
            // counts array that is too short, gives 0.
            int at = Array.IndexOf(recipe.Results, item);
            return at >= 0 && at < recipe.ResultCounts.Length ? recipe.ResultCounts[at] : 0;
        }

        // Multifunction's recipe changes can link the output recipes again,
        // so they are cleared once more after it runs.
        static void PatchAllHandcraft(Harmony harmony)
        {
            Type type = null;
            // The type is found by name among the loaded assemblies, so no reference to that mod
            // is needed. If the type or its public static method is absent, nothing is patched.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType("Multifunction_mod.GameModify.RecipeModify", false);
                if (type != null) break;
            }
            MethodInfo method = type?.GetMethod("ApplyRecipeModifications", BindingFlags.Public | BindingFlags.Static);
            if (method == null) return;
            harmony.Patch(method,
                postfix: new HarmonyMethod(typeof(Plugin), "AfterAllHandcraft"));
            Log.LogInfo("Output recipes kept out of Multifunction's all handcraft");
        }

        static void AfterAllHandcraft()
        {
            // Errors are caught here, so they do not escape into the patched method's caller.
            try { if (ready) KeepOutOfReplicator(); }
            catch (Exception e) { Log.LogWarning("Output recipes stay linked to their items: " + e.Message); }
        }

        // Gives the copied buildings their source's health, the recipe type, the fuel and the models.
        static void Adopt()
        {
            // Copies the source item's health and description fields, cloning the array so the two
            // items do not share it. It also copies the model's health, upgrade and recovery
            // values. A missing source item or model leaves everything as registered.
            void Copy(ItemProto mine, ModelProto myModel, int source)
            {
                ItemProto item = LDB.items.Select(source);
                ModelProto model = item == null ? null : LDB.models.Select(item.ModelIndex);
                if (item == null || model == null) return;
                mine.HpMax = item.HpMax;
                if (item.DescFields != null) mine.DescFields = (int[])item.DescFields.Clone();
                myModel.HpMax = model.HpMax;
                myModel.HpUpgrade = model.HpUpgrade;
                myModel.HpRecover = model.HpRecover;
            }

            Copy(converter, converterModel, AssemblerItem);
            Copy(incinerator, incineratorModel, PlantItem);

            PrefabDesc desc = converterModel.prefabDesc;
            // Throwing here skips the rest of Adopt, including the fuel rates and the output
            // recipes' names and icons.
            if (desc == null || !desc.isAssembler) throw new InvalidOperationException("the copied assembler has no assembler");
            desc.assemblerRecipeType = RecipeType;
            if (converter.prefabDesc != null) converter.prefabDesc.assemblerRecipeType = RecipeType;

            PrefabDesc gen = incineratorModel.prefabDesc;
            if (gen == null || !gen.isPowerGen) throw new InvalidOperationException("the copied thermal plant has no generator");
            gen.fuelMask = FuelMask; // heat only
            // Power per point at the copied plant's own ratio of power to fuel (0.8 if it has none),
            // so 80 kJ of power per point and 6.67 MW at 5000 points a minute.
            double ratio = gen.useFuelPerTick > 0 ? (double)gen.genEnergyPerTick / gen.useFuelPerTick : 0.8;
            // 5000 points a minute is 500,000,000 J over 3600 ticks, which truncates to 138888 per
            // tick. At a ratio of 0.8, GenEnergyPerTick is 111110 and PowerPerPoint is 80000.
            UseFuelPerTick = (long)(MaxPointsPerMinute * 100000.0 / 3600);
            GenEnergyPerTick = (long)(UseFuelPerTick * ratio);
            PowerPerPoint = 100000.0 * ratio;
            foreach (PrefabDesc d in new PrefabDesc[] { gen, incinerator.prefabDesc })
                if (d != null)
                {
                    d.fuelMask = FuelMask;
                    d.useFuelPerTick = UseFuelPerTick;
                    d.genEnergyPerTick = GenEnergyPerTick;
                }
            // The game's list of fuels is rebuilt for the new mask.
            ItemProto.InitFuelNeeds();
            // The assembler's first LOD material serves as the template; without it, no custom
            // model file is applied.
            Material template = LDB.items.Select(AssemblerItem)?.prefabDesc?.lodMaterials?[0]?[0];
            void Look(PrefabDesc d, string file)
            {
                // Each model file fails on its own and only logs a warning.
                try { if (template != null) Model.Apply(d, Path.Combine(dir, file), template); }
                catch (Exception e) { Log.LogWarning("Model " + file + " not used: " + e.Message); }
            }
            Look(desc, "converter.tsm");
            Look(gen, "incinerator.tsm");

            // The output recipes take the name and icon of the item they make. The icon sprite is
            // a private field, so it is set through Traverse.
            foreach (RecipeProto recipe in outputRecipes)
            {
                ItemProto made = LDB.items.Select(recipe.Results[0]);
                if (made == null) continue;
                recipe.Name = made.Name;
                recipe.name = made.name;
                recipe.IconPath = made.IconPath;
                Traverse.Create(recipe).Field("_iconSprite").SetValue(made.iconSprite);
            }
        }

        // Leaves out the inputs no recipe in this game makes, keeping the first one and raw resources.
        static void Ingredients(RecipeProto recipe)
        {
            // Collects every item that some recipe other than the two building recipes makes.
            HashSet<int> made = new HashSet<int>();
            foreach (RecipeProto r in LDB.recipes.dataArray)
                if (r?.Results != null && r != converterRecipe && r != incineratorRecipe)
                    made.UnionWith(r.Results);
            List<int> keep = new List<int>();
            for (int i = 0; i < recipe.Items.Length; i++)
            {
                ItemProto item = LDB.items.Select(recipe.Items[i]);
                // The first input, the copied building, is always kept. Any other input stays if
                // some recipe makes it or it is a raw resource. With counts [1, 8, 4] where only
                // the third input is made by nothing, the recipe ends with counts [1, 8]. When
                // nothing is dropped, the arrays are left as they are.
                if (i == 0 || (item != null && (made.Contains(item.ID) || item.Type == EItemType.Resource)))
                    keep.Add(i);
                else
                    Log.LogWarning(recipe.name + ": input " + recipe.Items[i] + " is not made in this game, left out");
            }
            if (keep.Count == recipe.Items.Length) return;
            recipe.Items = keep.Select(i => recipe.Items[i]).ToArray();
            recipe.ItemCounts = keep.Select(i => recipe.ItemCounts[i]).ToArray();
        }
    }
}
