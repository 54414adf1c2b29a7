// Plain stand-in for CommonAPI's ProtoRegistry and recipe picker extension: registering creates
// each proto with the given fields and adds it to LDB.
using System;
using System.Linq;
using UnityEngine;

namespace CommonAPI
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CommonAPISubmoduleDependency : Attribute
    {
        public string[] Modules;
        public CommonAPISubmoduleDependency(params string[] modules) { Modules = modules; }
    }
}

namespace CommonAPI.Systems
{
    public static class ProtoRegistry
    {
        sealed class ModLoad : IDisposable { public void Dispose() { } }

        /// <summary>
        /// The guid is ignored and disposing the result does nothing, while CommonAPI records the
        /// guid as the mod that the following registrations belong to.
        /// </summary>
        public static IDisposable StartModLoad(string guid) { return new ModLoad(); }

        public static ItemProto RegisterItem(int id, string name, string description, string iconPath, int gridIndex, int stackSize, EItemType type)
        {
            var item = new ItemProto { ID = id, Name = name, name = name, description = description, IconPath = iconPath, GridIndex = gridIndex, StackSize = stackSize, Type = type };
            LDB.items.Add(item);
            return item;
        }

        // The model copies the prefab description of the game's model with the same prefab path.
        public static ModelProto RegisterModel(int id, string prefabPath)
        {
            var model = new ModelProto { ID = id, PrefabPath = prefabPath, prefabDesc = LDB.models.dataArray.First(m => m.PrefabPath == prefabPath).prefabDesc.Copy() };
            LDB.models.Add(model);
            return model;
        }

        public static ModelProto RegisterModel(int id, ItemProto proto, string prefabPath, Material[] mats, int[] descFields)
        {
            ModelProto model = RegisterModel(id, prefabPath);
            proto.ModelIndex = id;
            proto.prefabDesc = model.prefabDesc;
            proto.DescFields = descFields;
            return model;
        }

        public static RecipeProto RegisterRecipe(int id, ERecipeType type, int time, int[] input, int[] inCounts, int[] output, int[] outCounts,
            string description, int techID, int gridIndex, string name, string iconPath)
        {
            var recipe = new RecipeProto
            {
                ID = id, Type = type, TimeSpend = time, Items = input, ItemCounts = inCounts, Results = output, ResultCounts = outCounts,
                Description = description, GridIndex = gridIndex, Name = name, name = name, IconPath = iconPath, preTech = LDB.techs.Select(techID),
            };
            LDB.recipes.Add(recipe);
            return recipe;
        }
    }

    public static class UIRecipePickerExtension
    {
        // The filter of the picker CommonAPI opened last.
        public static Func<RecipeProto, bool> currentFilter;
    }

    public class UITabButton : MonoBehaviour { }
}
