// The stand-in game's data: a few raw resources and made items with their recipes, a fuel, two
// liquids, an ocean theme, the assembler, the thermal plant and a storage with their models, the
// Dark Fog items and two researches.
using System.Linq;
using UnityEngine;

public static partial class LDB
{
    static PrefabDesc Prefab(bool assembler, bool generator)
    {
        var look = new Material(Shader.Find("VF Shaders/Forward/PBR Standard")) { name = "lod0" };
        return new PrefabDesc
        {
            isAssembler = assembler, assemblerRecipeType = assembler ? ERecipeType.Assemble : ERecipeType.None,
            isPowerGen = generator, fuelMask = (short)(generator ? 1 : 0), useFuelPerTick = generator ? 45000 : 0, genEnergyPerTick = generator ? 36000 : 0,
            lodCount = 1, lodMeshes = new[] { new Mesh() },
            lodMaterials = new[] { new[] { look } }, lodBlueprintMaterials = new[] { new[] { look } },
            lodVertas = new VertaBuffer[1], lodSubmeshIgnores = new[] { new bool[1] },
        };
    }

    static void Item(int id, string name, EItemType type, int grid, int stack = 100, int model = 0, int build = 0)
    {
        items.Add(new ItemProto { ID = id, Name = name, name = name, description = name + ".", IconPath = "Icons/ItemRecipe/" + id, Type = type, GridIndex = grid, StackSize = stack, ModelIndex = model, BuildIndex = build });
    }

    static void Recipe(int id, ERecipeType type, int[] items, int[] counts, int made, int madeCount)
    {
        // Every recipe gets a fixed 60-tick time and exactly one product in this stub, unlike the
        // game, where recipe times differ (steel takes longer than an iron ingot) and some recipes
        // make more than one product.
        recipes.Add(new RecipeProto { ID = id, Name = "Recipe " + id, name = "Recipe " + id, Type = type, TimeSpend = 60, Items = items, ItemCounts = counts, Results = new[] { made }, ResultCounts = new[] { madeCount } });
    }

    // Loads the game's data once.
    public static void Load()
    {
        if (items.dataArray.Length > 0) return;
        models.Add(new ModelProto { ID = 65, Name = "assembler", PrefabPath = "Entities/Prefabs/assembler-mk-1", prefabDesc = Prefab(true, false), HpMax = 1200, HpUpgrade = 120, HpRecover = 12 });
        models.Add(new ModelProto { ID = 54, Name = "thermal plant", PrefabPath = "Entities/Prefabs/power-generator", prefabDesc = Prefab(false, true), HpMax = 1500, HpUpgrade = 150, HpRecover = 15 });
        models.Add(new ModelProto { ID = 51, Name = "storage", PrefabPath = "Entities/Prefabs/storage-1", prefabDesc = Prefab(false, false), HpMax = 800 });

        Item(1000, "Water", EItemType.Resource, 1106);
        Item(1001, "Iron Ore", EItemType.Resource, 1101);
        Item(1002, "Copper Ore", EItemType.Resource, 1102);
        Item(1006, "Coal", EItemType.Resource, 1103);
        Item(1116, "Sulfuric Acid", EItemType.Resource, 1107);
        Item(1101, "Iron Ingot", EItemType.Material, 1201);
        Item(1104, "Copper Ingot", EItemType.Material, 1202);
        Item(1103, "Steel", EItemType.Material, 1203);
        Item(1301, "Circuit Board", EItemType.Component, 1204);
        Item(2101, "Storage", EItemType.Logistics, 2101, 50, 51, 501);
        Item(2204, "Thermal Power Plant", EItemType.Production, 2102, 50, 54, 401);
        Item(2303, "Assembler", EItemType.Production, 2103, 50, 65, 301);
        for (int id = 5201; id <= 5206; id++) Item(id, "Dark Fog Item " + id, EItemType.Material, 0, 1000);
        ItemProto coal = items.Select(1006);
        coal.FuelType = 1;
        coal.HeatValue = 2700000;
        items.Select(2303).HpMax = 1200;
        items.Select(2303).DescFields = new[] { 22, 11, 12, 1, 40 };
        items.Select(2204).HpMax = 1500;
        items.Select(2204).DescFields = new[] { 4, 5, 6, 1, 40 };
        foreach (ItemProto item in items.dataArray) item.prefabDesc = models.Select(item.ModelIndex)?.prefabDesc;

        Recipe(1, ERecipeType.Smelt, new[] { 1001 }, new[] { 1 }, 1101, 1);
        Recipe(2, ERecipeType.Smelt, new[] { 1002 }, new[] { 1 }, 1104, 1);
        Recipe(3, ERecipeType.Smelt, new[] { 1101 }, new[] { 3 }, 1103, 1);
        Recipe(4, ERecipeType.Assemble, new[] { 1101, 1104 }, new[] { 2, 1 }, 1301, 2);
        Recipe(5, ERecipeType.Assemble, new[] { 1101 }, new[] { 4 }, 2101, 1);
        Recipe(6, ERecipeType.Assemble, new[] { 1101, 1301 }, new[] { 10, 4 }, 2204, 1);
        Recipe(7, ERecipeType.Assemble, new[] { 1101, 1301 }, new[] { 60, 40 }, 2303, 1);

        techs.Add(new TechProto { ID = 1001, Name = "Electromagnetism", name = "Electromagnetism", Position = new Vector2(9, -1), UnlockRecipes = new[] { 2, 4 }, Items = new[] { 6001 }, ItemPoints = new[] { 10 }, HashNeeded = 1200 });
        techs.Add(new TechProto { ID = 1002, Name = "Thermal Power", name = "Thermal Power", Position = new Vector2(13, -3), PreTechs = new[] { 1001 }, UnlockRecipes = new[] { 6 }, Items = new[] { 6001 }, ItemPoints = new[] { 20 }, HashNeeded = 3600 });
        themes.Add(new ThemeProto { ID = 1, Name = "Ocean", name = "Ocean", WaterItemId = 1000 });

        // The foundation's pattern, which the models' floor takes.
        var reform = new Material(Shader.Find("VF Shaders/Reform"));
        reform.SetTexture("_MainTex", new Texture2D(4, 4) { name = "reform-7-a" });
        reform.SetTexture("_NormalTex", new Texture2D(4, 4) { name = "reform-7-n" });
        Configs.builtin = new BuiltinConfig { planetReformMatProto0 = reform };
    }
}
