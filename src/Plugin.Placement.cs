/*
 * Picks a replicator cell and a build-bar key for the trash converter and the incinerator, each on
 * the tab and row of the building it copies. Place collects into one Arranged plan every cell and
 * key that items and recipes outside this mod already use, plus the keys the build menu already
 * shows. Arrange then takes a free cell and key from the plan and records them. The converter is
 * placed first, so the incinerator cannot get the same cell or key, and its row list also names
 * the converter's new row.
 */
using BepInEx.Configuration;
using CommonAPI.Systems;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TrashStation
{
    partial class Plugin
    {
        /// <summary>
        /// A tab is the thousands of the source item's grid index, and at least 1. A grid index of
        /// 2305 gives tab 2, and one below 1000 gives 1. A missing item counts as 2000, so it also
        /// gives tab 2.
        /// </summary>
        internal static int TabOf(int source)
        {
            ItemProto item = LDB.items.Select(source);
            return Math.Max(1, (item == null ? 2000 : item.GridIndex) / 1000);
        }

        static int FreeCell(int tab, ref Arranged plan)
        {
            int cell = Value.Cell(plan.cells, tab, 7, 14);
            // The cell is recorded at once, so a later call in the same plan is not handed it
            // again.
            plan.cells.Add(cell);
            return cell;
        }

        static void Arrange(ItemProto item, RecipeProto recipe, int source, int[] rows, ref Arranged plan)
        {
            int cell = FreeCell(TabOf(source), ref plan);
            // A cell of 0 is only logged, and it is still written to both the item and the recipe.
            if (cell == 0) Log.LogWarning(item.name + ": no free replicator cell found on tab " + TabOf(source));
            recipe.GridIndex = item.GridIndex = cell;
            int key = Value.Slot(plan.keys, rows);
            if (key == 0) Log.LogWarning(item.name + ": no free build-bar slot found");
            else plan.keys.Add(key);
            item.BuildIndex = key;
            // A key is row times 100 plus column, so 305 fills row 3, column 5 of the menu's grid.
            // A key of 0 writes nothing, and neither does an item the menu already shows.
            if (plan.protos != null && key > 0 && !plan.shown.Contains(item))
                plan.protos[key / 100, key % 100] = item;
        }

        // The replicator cells and build-bar keys taken so far, and the build bar's own list.
        struct Arranged
        {
            public HashSet<int> cells, keys;
            public HashSet<ItemProto> shown;
            public ItemProto[,] protos;     // what is already in the build bar
        }

        static void Place()
        {
            // The build-bar row of a source item, or the fallback.
            int Row(int source, int fallback)
            {
                int key = LDB.items.Select(source)?.BuildIndex ?? 0;
                return key > 0 ? key / 100 : fallback;
            }
            Arranged plan = default;
            var menu = Traverse.Create(typeof(UIBuildMenu));
            // The menu's grid is used only once its static data is loaded. Otherwise protos stays
            // null and the menu is left untouched.
            plan.protos = menu.Field<bool>("staticLoaded").Value ? menu.Field<ItemProto[,]>("protos").Value : null;
            // This mod's own protos are kept out of the taken sets, so the cells and keys they
            // held before do not block their own placement.
            HashSet<Proto> mine = new HashSet<Proto>(outputRecipes) { converter, incinerator, converterRecipe, incineratorRecipe };
            plan.cells = new HashSet<int>();
            foreach (ItemProto item in LDB.items.dataArray)
                if (item != null && !mine.Contains(item)) plan.cells.Add(item.GridIndex);
            foreach (RecipeProto r in LDB.recipes.dataArray)
                if (r != null && !mine.Contains(r)) plan.cells.Add(r.GridIndex);  // the recipes are replicator cells too
            plan.keys = new HashSet<int>();
            foreach (ItemProto item in LDB.items.dataArray)
                if (item != null && !mine.Contains(item)) plan.keys.Add(item.BuildIndex);
            plan.shown = new HashSet<ItemProto>();
            if (plan.protos != null)
                for (int row = 0; row < plan.protos.GetLength(0); row++)
                    for (int col = 0; col < plan.protos.GetLength(1); col++)
                        if (plan.protos[row, col] != null)
                        {
                            // Other items' menu positions count as taken keys. This mod's items
                            // found there only go into shown, so Arrange does not add them to the
                            // grid a second time.
                            if (!mine.Contains(plan.protos[row, col])) plan.keys.Add(row * 100 + col);  // it already has a place
                            plan.shown.Add(plan.protos[row, col]);
                        }
            Arrange(converter, converterRecipe, AssemblerItem, new[] { Row(AssemblerItem, 3) }, ref plan);
            // This reads converter.BuildIndex after Arrange has set it. A converter with no key
            // gives row 0 here.
            Arrange(incinerator, incineratorRecipe, PlantItem, new[] { Row(PlantItem, 1), converter.BuildIndex / 100 }, ref plan);
            Log.LogInfo("Trash converter at cell " + converter.GridIndex + " key " + converter.BuildIndex
                + ", incinerator at cell " + incinerator.GridIndex + " key " + incinerator.BuildIndex);
        }
    }
}
