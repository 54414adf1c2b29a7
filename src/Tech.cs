namespace TrashStation
{
    using System.Linq;
    using UnityEngine;

    /// <summary>
    /// Places, builds and inserts the research that unlocks the mod's buildings.
    /// </summary>
    public static class Tech
    {
        /// <summary>
        /// A new row 4 below the lowest research, spanning the tree's width; all 0 when there are none.
        /// </summary>
        public static void Layout(TechProto[] techs, out float left, out float right, out float y)
        {
            var placed = techs.Where(t => t != null).ToList();
            left = placed.Count == 0 ? 0 : placed.Min(t => t.Position.x);
            right = placed.Count == 0 ? 0 : placed.Max(t => t.Position.x);
            y = placed.Count == 0 ? 0 : placed.Min(t => t.Position.y) - 4;
        }

        // The researches whose unlocked recipes make the item.
        public static int[] Unlocking(int item)
        {
            return LDB.techs.dataArray
                .Where(t => t?.UnlockRecipes != null && t.UnlockRecipes.Any(r => LDB.recipes.Select(r)?.Results?.Contains(item) == true))
                .Select(t => t.ID).ToArray();
        }

        /// <summary>
        /// The research costs as much as its first prerequisite, when that one exists.
        /// </summary>
        public static TechProto New(int id, string name, string description, string iconPath, int[] preTechs, int[] unlockRecipes, Vector2 position)
        {
            var tech = new TechProto
            {
                ID = id, Name = name, name = name, Desc = description, description = description, IconPath = iconPath,
                PreTechs = preTechs, UnlockRecipes = unlockRecipes, Position = position,
            };
            var first = preTechs.Length > 0 ? LDB.techs.Select(preTechs[0]) : null;
            if (first != null)
            {
                tech.Items = first.Items;
                tech.ItemPoints = first.ItemPoints;
                tech.HashNeeded = first.HashNeeded;
            }

            return tech;
        }

        public static void Insert(TechProto[] techs)
        {
            // The table's index is rebuilt so that Select and Exist see the new ones.
            LDB.techs.dataArray = LDB.techs.dataArray.Concat(techs).ToArray();
            LDB.techs.OnAfterDeserialize();
        }
    }
}
