// Plain stand-in for the game's own types that the plug-in uses: protos and their tables, loading,
// the game's state (history, statistics, icons, the player) and its start. Patched methods are
// marked NoInlining so that no caller inlines them past a patch.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Fills static proto tables that the loading and game-start steps read in a fixed order.
/// VFPreload.EndLoad first links each item to the recipes whose results name it and each recipe to
/// the research whose unlock list names it. It then fills UIBuildMenu.protos from each item with a
/// BuildIndex above 0, and only after that calls the patchable hook. GameMain.Begin has to come
/// later, because GameHistoryData counts a recipe as unlocked from the start only when its preTech
/// is still null, and IconSet numbers items first and then recipes, counting from 1. ProtoSet
/// answers Select and Exist from a dictionary that only OnAfterDeserialize or Add rebuilds, so
/// assigning dataArray directly leaves lookups stale until one of them runs.
/// </summary>
public enum EItemType { Unknown, Resource, Material, Component, Logistics, Production }
public enum ERecipeType { None, Smelt, Chemical, Refine, Assemble }
public enum EObjectType { Entity, Vegetable, VeinGroup }
public enum ERuinType { None, Normal }
public enum VertType { Reform9 = 9 }    // floats per vertex per frame

public class Proto
{
    public int ID;
    public string Name, name, IconPath;
    Sprite _iconSprite;
    public Sprite iconSprite { get { return _iconSprite ?? (_iconSprite = Icon(IconPath)); } }

    // The game loads the icon at its path; here a blank sprite carries the path as its name.
    static Sprite Icon(string path)
    {
        if (path == null) return null;
        Sprite sprite = Sprite.Create(new Texture2D(80, 80, TextureFormat.RGBA32, false), new Rect(0, 0, 80, 80), new Vector2(0.5f, 0.5f));
        sprite.name = path;
        return sprite;
    }
}

public class ProtoSet<T> where T : Proto
{
    public T[] dataArray = new T[0];
    Dictionary<int, T> index = new Dictionary<int, T>();

    public T Select(int id) { return index.TryGetValue(id, out T proto) ? proto : null; }
    public bool Exist(int id) { return index.ContainsKey(id); }

    // Rebuilds the index after dataArray changes.
    public void OnAfterDeserialize()
    {
        index = new Dictionary<int, T>();
        foreach (T proto in dataArray)
            if (proto != null) index[proto.ID] = proto;
    }

    internal void Add(T proto)
    {
        dataArray = dataArray.Concat(new[] { proto }).ToArray();
        OnAfterDeserialize();
    }
}

public class ItemProto : Proto
{
    public EItemType Type;
    public string description;
    public int GridIndex, BuildIndex, StackSize = 100, ModelIndex, HpMax, FuelType;
    public long HeatValue;
    public int[] DescFields;
    public PrefabDesc prefabDesc;
    public List<RecipeProto> recipes, handcrafts;
    public RecipeProto handcraft, maincraft;
    public int handcraftProductCount, maincraftProductCount;

    // Item ids by fuel mask: the fuels a generator of that mask takes.
    public static int[][] fuelNeeds = new int[64][];
    public static void InitFuelNeeds()
    {
        for (int mask = 1; mask < fuelNeeds.Length; mask++)
            fuelNeeds[mask] = LDB.items.dataArray.Where(i => (i.FuelType & mask) != 0).Select(i => i.ID).ToArray();
    }
}

public class RecipeProto : Proto
{
    public ERecipeType Type;
    public bool Handcraft = true;
    public int TimeSpend, GridIndex;
    public int[] Items, ItemCounts, Results, ResultCounts;
    public string Description;
    public TechProto preTech;
    public string madeFromString { [MethodImpl(MethodImplOptions.NoInlining)] get { return Type.ToString(); } }
}

public class TechProto : Proto
{
    public string Desc, description;
    public int[] PreTechs, UnlockRecipes, Items, ItemPoints;
    public long HashNeeded;
    public Vector2 Position;
}

public class ModelProto : Proto
{
    public string PrefabPath;
    public PrefabDesc prefabDesc;
    public EObjectType ObjectType;
    public ERuinType RuinType;
    public int RuinId, RuinCount, RotSymmetry, HpMax, HpUpgrade, HpRecover;
}

public class ThemeProto : Proto
{
    public int WaterItemId;
}

public class PrefabDesc
{
    public bool isAssembler, isPowerGen;
    public ERecipeType assemblerRecipeType;
    public short fuelMask;
    public long useFuelPerTick, genEnergyPerTick;
    public int lodCount;
    public Mesh[] lodMeshes;
    public Material[][] lodMaterials, lodBlueprintMaterials;
    public VertaBuffer[] lodVertas;
    public bool[][] lodSubmeshIgnores;
    public float anim_prepare_length, anim_working_length;

    // A copy with its own LOD arrays, so that changing it leaves the source alone.
    public PrefabDesc Copy()
    {
        var copy = (PrefabDesc)MemberwiseClone();
        copy.lodMeshes = (Mesh[])lodMeshes?.Clone();
        copy.lodMaterials = (Material[][])lodMaterials?.Clone();
        copy.lodBlueprintMaterials = (Material[][])lodBlueprintMaterials?.Clone();
        copy.lodVertas = (VertaBuffer[])lodVertas?.Clone();
        copy.lodSubmeshIgnores = (bool[][])lodSubmeshIgnores?.Clone();
        return copy;
    }
}

public class VertaBuffer
{
    public float[] data;
    public void Expand(VertType type, int vertCount, int frames) { data = new float[vertCount * frames * (int)type]; }
}

public class BuiltinConfig : UnityEngine.Object
{
    public Material planetReformMatProto0, planetReformMatProto1;
}

public static class Configs
{
    public static BuiltinConfig builtin;
}

public static partial class LDB
{
    public static ProtoSet<ItemProto> items = new ProtoSet<ItemProto>();
    public static ProtoSet<ModelProto> models = new ProtoSet<ModelProto>();
    public static ProtoSet<RecipeProto> recipes = new ProtoSet<RecipeProto>();
    public static ProtoSet<TechProto> techs = new ProtoSet<TechProto>();
    public static ProtoSet<ThemeProto> themes = new ProtoSet<ThemeProto>();

    // Links each item to the recipes that make it, its handcraft and main craft, and each
    // recipe to the research that unlocks it.
    public static void Link()
    {
        int Made(RecipeProto recipe, int item) { return recipe == null ? 0 : recipe.ResultCounts[Array.IndexOf(recipe.Results, item)]; }
        foreach (ItemProto item in items.dataArray)
        {
            item.recipes = recipes.dataArray.Where(r => r.Results != null && r.Results.Contains(item.ID)).ToList();
            item.handcrafts = item.recipes.Where(r => r.Handcraft).ToList();
            item.handcraft = item.handcrafts.FirstOrDefault();
            item.handcraftProductCount = Made(item.handcraft, item.ID);
            item.maincraft = item.recipes.FirstOrDefault();
            item.maincraftProductCount = Made(item.maincraft, item.ID);
        }
        foreach (TechProto tech in techs.dataArray)
            foreach (int id in tech.UnlockRecipes ?? new int[0])
                if (recipes.Exist(id)) recipes.Select(id).preTech = tech;
    }
}

public class VFPreload
{
    // The end of the game's loading: recipes are linked, the build bar loaded, then mods are told.
    public static void EndLoad()
    {
        LDB.Link();
        UIBuildMenu.StaticLoad();
        InvokeOnLoadWorkEnded();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InvokeOnLoadWorkEnded() { }
}

public class UIBuildMenu
{
    public static bool staticLoaded;
    public static ItemProto[,] protos;      // [row, column] by build-bar key

    public static void StaticLoad()
    {
        protos = new ItemProto[13, 11];
        foreach (ItemProto item in LDB.items.dataArray)
            if (item.BuildIndex > 0) protos[item.BuildIndex / 100, item.BuildIndex % 100] = item;
        staticLoaded = true;
    }
}

public static class GameMain
{
    public static GameData data;
    public static IconSet iconSet;
    public static GameHistoryData history { get { return data?.history; } }
    public static GameStatData statistics { get { return data?.statistics; } }
    public static Player mainPlayer { get { return data?.mainPlayer; } }

    // Starts the game loaded into data, or a new one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Begin()
    {
        if (data == null) data = new GameData();
        iconSet = new IconSet();
        if (UIRoot.instance == null) UIRoot.Build();
    }
}

public class GameData
{
    public PlanetFactory[] factories;
    public int factoryCount = 1;
    public Player mainPlayer = new Player();
    public GameHistoryData history = new GameHistoryData();
    public GameStatData statistics = new GameStatData();

    public GameData() { factories = new[] { new PlanetFactory(this, 0) }; }
}

public class GameHistoryData
{
    readonly HashSet<int> techs = new HashSet<int>(), recipes = new HashSet<int>();

    // Recipes that no research unlocks are known from the start.
    public GameHistoryData()
    {
        foreach (RecipeProto recipe in LDB.recipes.dataArray)
            if (recipe.preTech == null) recipes.Add(recipe.ID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RecipeUnlocked(int recipeId) { return recipes.Contains(recipeId); }
    public bool TechUnlocked(int techId) { return techs.Contains(techId); }

    public void UnlockTech(int techId)
    {
        techs.Add(techId);
        recipes.UnionWith(LDB.techs.Select(techId)?.UnlockRecipes ?? new int[0]);
    }
}

public class GameStatData
{
    public ProductionStatistics production = new ProductionStatistics();
}

public class ProductionStatistics
{
    public FactoryProductionStat[] factoryStatPool = { new FactoryProductionStat() };
}

public class FactoryProductionStat
{
    public int[] consumeRegister = new int[12000];
}

public class IconSet
{
    public uint[] itemIconIndex = new uint[12000], recipeIconIndex = new uint[12000];

    public IconSet()
    {
        uint next = 1;
        foreach (ItemProto item in LDB.items.dataArray) itemIconIndex[item.ID] = next++;
        foreach (RecipeProto recipe in LDB.recipes.dataArray) recipeIconIndex[recipe.ID] = next++;
    }
}

public class Player
{
    public int inhandItemId, inhandItemCount, inhandItemInc;
    public StorageComponent package = new StorageComponent(40);
    public Mecha mecha = new Mecha();

    public void SetHandItemId_Unsafe(int itemId) { inhandItemId = itemId; }
    public void SetHandItemCount_Unsafe(int count) { inhandItemCount = count; }
    public void SetHandItemInc_Unsafe(int inc) { inhandItemInc = inc; }

    public int TryAddItemToPackage(int itemId, int count, int itemInc, bool throwTrash, int objId = 0, bool life = false)
    {
        return package.AddItem(itemId, count, itemInc, out _);
    }

    // Shift-click: the game moves the clicked stack to the open window's storage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IntendToTransferItems() { }
}

public class Mecha
{
    public MechaForge forge = new MechaForge();
}

public class MechaForge
{
    public readonly List<KeyValuePair<RecipeProto, int>> tasks = new List<KeyValuePair<RecipeProto, int>>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryAddTaskIterate(RecipeProto recipe, int count, ref bool useBottleneckItem)
    {
        tasks.Add(new KeyValuePair<RecipeProto, int>(recipe, count));
        return true;
    }
}

public struct GRID
{
    public int itemId, count, inc;
}

public class StorageComponent
{
    public int size;
    public GRID[] grids;
    public StorageComponent topStorage, previousStorage;     // a stack of storages, bottom to top

    public StorageComponent(int size)
    {
        this.size = size;
        grids = new GRID[size];
        topStorage = this;
    }

    // Fills stacks of the item, then empty grids, up to its stack size; gives the count added.
    public int AddItem(int itemId, int count, int inc, out int remainInc)
    {
        int stack = LDB.items.Select(itemId)?.StackSize ?? 100, added = 0;
        for (int pass = 0; pass < 2; pass++)
            for (int i = 0; i < size && added < count; i++)
                if (grids[i].itemId == itemId || (pass == 1 && grids[i].count == 0))
                {
                    int put = Math.Min(count - added, stack - grids[i].count);
                    if (put <= 0) continue;
                    grids[i].itemId = itemId;
                    grids[i].count += put;
                    added += put;
                }
        remainInc = 0;
        return added;
    }

    public void TakeItemFromGrid(int gridIndex, ref int itemId, ref int count, out int inc)
    {
        ref GRID grid = ref grids[gridIndex];
        count = grid.itemId == itemId ? Math.Min(count, grid.count) : 0;
        inc = grid.count > 0 ? grid.inc * count / grid.count : 0;
        grid.count -= count;
        grid.inc -= inc;
        if (grid.count <= 0) grid = default;
    }
}
