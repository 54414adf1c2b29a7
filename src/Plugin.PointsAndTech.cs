/*
 * Prices every item in points and heat, adds the research that unlocks the buildings, and patches
 * two game members. BuildPoints feeds every well-formed game recipe except the converter's own
 * into Value.Costs. It then fills three arrays indexed by item id and publishes them together as
 * Points, Heat and Levels. It reads PowerPerPoint, which Adopt sets earlier in Setup. BuildTech
 * inserts the research and makes it the prerequisite of the building and output recipes, and the
 * Unlocked postfix reports those recipes unlocked once that research is done.
 */
using CommonAPI.Systems;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TrashStation
{
    partial class Plugin
    {
        static void BuildPoints()
        {
            // Only recipes whose item and count arrays match in length are used. Recipes of the
            // converter's own type are left out, so no price is derived from the points that buy
            // it.
            List<Value.Recipe> recipes = LDB.recipes.dataArray
                .Where(x => x?.Items != null && x.Results != null && x.ItemCounts != null
                            && x.ResultCounts != null && x.Items.Length == x.ItemCounts.Length
                            && x.Results.Length == x.ResultCounts.Length && x.Type != RecipeType)
                .Select(x => new Value.Recipe
                { In = x.Items, InN = x.ItemCounts, Out = x.Results, OutN = x.ResultCounts }).ToList();
            var costs = Value.Costs(recipes, Value.FixedCosts);
            // The arrays are sized by the largest item id plus one, so every item in the table
            // indexes them. Ids skipped below stay at 0 points, 0 heat and level 0.
            int max = LDB.items.dataArray.Max(i => i == null ? 0 : i.ID) + 1;
            int[] priced = new int[max];
            long[] heated = new long[max];
            byte[] levels = new byte[max];
            // PowerPerPoint is 100000 times the plant's ratio as Adopt sets it, so this is the
            // ratio itself, such as 0.8.
            double perPoint = PowerPerPoint / 100000.0;     // the incinerator's ratio of power to fuel
            // Never taken in at all: the converter's own outputs, and liquids (a tank's, or an ocean's on a sea planet).
            HashSet<int> liquids = new HashSet<int> { 1000, 1116 };
            foreach (var theme in LDB.themes.dataArray)
                if (theme != null && theme.WaterItemId > 0) liquids.Add(theme.WaterItemId);
            foreach (ItemProto item in LDB.items.dataArray)
                if (item != null && item.ID != PointsItem && item.ID != HeatItem && !Value.Outputs.Contains(item.ID)
                    && !liquids.Contains(item.ID))
                {
                    // An item with no cost found in costs is priced from 0 together with its heat
                    // value.
                    priced[item.ID] = Value.Points(costs.TryGetValue(item.ID, out double amount) ? amount : 0, item.HeatValue);
                    // The heat it is worth in an incinerator: a fuel keeps its own.
                    bool fuel = item.HeatValue > 0;
                    heated[item.ID] = fuel ? item.HeatValue : Value.Heat(priced[item.ID]);
                    levels[item.ID] = (byte)(fuel ? 0 : Value.Level(priced[item.ID]));
                    // Each rarity level adds 25 percent to the text, so level 2 shows " +50%". A
                    // fuel is at level 0 and shows no percentage.
                    item.description += "\n" + Lang.F("Trash points: {0} ({1} of power in an incinerator)", priced[item.ID], Value.Energy(heated[item.ID] * perPoint))
                        + (levels[item.ID] > 0 ? " +" + (levels[item.ID] * 25) + "%" : "");
                }
            priced[PointsItem] = 1;
            heated[HeatItem] = 100000;     // 100 kJ each
            // All three arrays are published only after every item is priced, so an exception
            // above leaves the earlier arrays in place.
            Points = priced; Heat = heated; Levels = levels;
            Log.LogInfo("Points for " + priced.Count(p => p > 0) + " items, from " + recipes.Count
                + " recipes; prices " + string.Join(", ", Value.Outputs.Select(o => o + "=" + Value.Price(o))));
        }

        // The research that unlocks both buildings and the output recipes.
        static void BuildTech()
        {
            // The exception stops BuildTech before anything is inserted, and Setup catches and
            // logs it.
            if (LDB.techs.Exist(TechId)) throw new System.InvalidOperationException("tech id " + TechId + " is taken by another mod");
            Tech.Layout(LDB.techs.dataArray, out float left, out float right, out float y);
            TechProto tech = Tech.New(TechId, Lang.T("Reclamation"),
                Lang.T("Buildings that burn any item for points: a trash converter that turns them into Dark Fog items, and an incinerator that turns them into power."),
                "Icons/ItemRecipe/fuel-plant", Tech.Unlocking(PlantItem),
                new[] { ConverterItem, IncineratorItem }, new Vector2(left, y));
            Tech.Insert(new TechProto[] { tech });
            converterRecipe.preTech = incineratorRecipe.preTech = tech;
            foreach (RecipeProto recipe in outputRecipes) recipe.preTech = tech;
            Log.LogInfo("Tech " + TechId + " added at x " + left + " y " + y);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(GameHistoryData), nameof(GameHistoryData.RecipeUnlocked))]
        static void Unlocked(GameHistoryData __instance, int recipeId, ref bool __result)
        {
            // A recipe the game already reports as unlocked stays unlocked; only a locked one is
            // checked here.
            if (__result) return;
            // The two building recipes were registered under the same ids as their items, so
            // ConverterItem and IncineratorItem match them here as recipe ids.
            if (IsOutputRecipe(recipeId) || recipeId == ConverterItem || recipeId == IncineratorItem)
                __result = __instance.TechUnlocked(TechId);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(RecipeProto), nameof(RecipeProto.madeFromString), MethodType.Getter)]
        static void MadeFrom(RecipeProto __instance, ref string __result)
        {
            // Recipes of the converter's type name the converter as the place they are made.
            if (__instance.Type == RecipeType && converter != null) __result = converter.name;
        }
    }
}
