namespace TrashStation.Tests
{
    using System;
    using System.IO;
    using BepInEx.Bootstrap;
    using HarmonyLib;
    using UnityEngine;
    using Xunit;

    // Jobs 1, 2 and 12 to 15: load, setup, research, replicator, language and unload.
    public partial class JobTests
    {
        [Fact]
        public void Load()
        {
            // The config file's settings: Turkish, a width clamped into its range, a value that
            // doesn't parse left at its default, and the defaults where nothing is set.
            Assert.Equal(Language.Turkish, Lang.Current);
            Assert.Equal(700, Trash.ListWidth);
            Assert.Equal(25, Trash.ListUp);
            Assert.Equal(147, Trash.ListHeight);
            Assert.Equal(6000, Plugin.MaxPointsPerMinute);
            Assert.True(Trash.ShiftClickBurn);

            Assert.Equal("Çöp Dönüştürücü", LDB.items.Select(Plugin.ConverterItem).name);
            Assert.Equal("Yakma Fırını", LDB.items.Select(Plugin.IncineratorItem).name);
            Assert.Equal(10000000, LDB.items.Select(Plugin.PointsItem).StackSize);
            Assert.Equal(32, LDB.items.Select(Plugin.HeatItem).FuelType);
            foreach (var model in new[] { Plugin.LegacyModel, Plugin.IncineratorModel, Plugin.ConverterModel })
                Assert.True(LDB.models.Exist(model));
            Assert.Equal(new[] { Plugin.PlantItem, 1103, 1301 }, LDB.recipes.Select(Plugin.IncineratorItem).Items);
            for (var i = 0; i < Value.Outputs.Length; i++)
            {
                var output = LDB.recipes.Select(Plugin.FirstOutputRecipe + i);
                Assert.Equal(Value.Outputs[i], output.Results[0]);
                Assert.Equal(Value.Price(Value.Outputs[i]), output.ItemCounts[0]);
            }

            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(GameHistoryData), "RecipeUnlocked")).Owners);
            Assert.DoesNotContain("[Error", game.Log);
        }

        [Fact]
        public void Setup()
        {
            ItemProto converter = LDB.items.Select(Plugin.ConverterItem), incinerator = LDB.items.Select(Plugin.IncineratorItem);
            ItemProto assembler = LDB.items.Select(Plugin.AssemblerItem), plant = LDB.items.Select(Plugin.PlantItem);

            // Adopt: the source's health and fields, the recipe type, heat only at the configured
            // rate (6000 points a minute) and the plant's own ratio of power to fuel, 0.8.
            Assert.Equal(assembler.HpMax, converter.HpMax);
            Assert.Equal(LDB.models.Select(plant.ModelIndex).HpUpgrade, LDB.models.Select(Plugin.IncineratorModel).HpUpgrade);
            Assert.Equal(plant.DescFields, incinerator.DescFields);
            Assert.Equal(Plugin.RecipeType, converter.prefabDesc.assemblerRecipeType);
            Assert.Equal(ERecipeType.Assemble, assembler.prefabDesc.assemblerRecipeType);
            Assert.Equal(32, incinerator.prefabDesc.fuelMask);
            Assert.Equal(166666, incinerator.prefabDesc.useFuelPerTick);
            Assert.Equal(133332, incinerator.prefabDesc.genEnergyPerTick);
            Assert.Equal(new[] { Plugin.HeatItem }, ItemProto.fuelNeeds[32]);
            // Model: the files beside the DLL, a plate and a roof.
            Assert.Equal("converter", converter.prefabDesc.lodMeshes[0].name);
            Assert.Equal(2, incinerator.prefabDesc.lodMaterials[0].Length);
            Assert.Single(plant.prefabDesc.lodMaterials[0]);

            // Place: a free cell on the source's tab, a free key in the source's build-bar row,
            // and a place in the loaded build bar.
            Assert.Equal(2104, converter.GridIndex);
            Assert.Equal(2105, LDB.recipes.Select(Plugin.IncineratorItem).GridIndex);
            Assert.Equal(302, converter.BuildIndex);
            Assert.Equal(402, incinerator.BuildIndex);
            Assert.Same(incinerator, UIBuildMenu.protos[4, 2]);

            // BuildTech: after the thermal plant's research, at its cost, a row below the tree.
            var tech = LDB.techs.Select(Plugin.TechId);
            Assert.Equal(new[] { 1002 }, tech.PreTechs);
            Assert.Equal(3600, tech.HashNeeded);
            Assert.Equal(new Vector2(9, -7), tech.Position);
            Assert.Same(tech, LDB.recipes.Select(Plugin.FirstOutputRecipe + 5).preTech);

            // BuildPoints: points, heat and level, shown in the description; a fuel keeps its heat.
            Assert.Equal(120, Plugin.PointsOf(Plugin.AssemblerItem));
            Assert.Equal(1, Plugin.LevelOf(Plugin.AssemblerItem));
            Assert.Equal(2700000, Plugin.HeatOf(1006));
            Assert.Equal(0, Plugin.PointsOf(1000));
            Assert.Equal(0, Plugin.HeatOf(5201));
            Assert.EndsWith(Lang.F("Trash points: {0} ({1} of power in an incinerator)", 120, "9.6 MJ") + " +25%", assembler.description);

            // Icons: the PNGs beside the DLL; the research takes the converter's.
            Assert.Equal("converter_icon", converter.iconSprite.texture.name);
            Assert.Same(converter.iconSprite, tech.iconSprite);
            Assert.Equal("heat_icon", LDB.items.Select(Plugin.HeatItem).iconSprite.texture.name);

            // The output recipes take their items' names and stay off their links, also after
            // Multifunction's change.
            var made = LDB.items.Select(Value.Outputs[0]);
            Assert.Equal(made.name, LDB.recipes.Select(Plugin.FirstOutputRecipe).name);
            Multifunction_mod.GameModify.RecipeModify.ApplyRecipeModifications();
            Assert.Null(made.maincraft);
            Assert.Empty(made.handcrafts);
            Assert.Same(LDB.recipes.Select(7), assembler.handcraft);
        }

        [Fact]
        public void SetupRules()
        {
            // Ingredients: inputs no recipe makes are dropped, their counts with them; the first
            // input and raw resources stay.
            var recipe = new RecipeProto { name = "test", Items = new[] { 4242, 4243, 1001, 1301 }, ItemCounts = new[] { 1, 2, 3, 4 } };
            AccessTools.Method(typeof(Plugin), "Ingredients").Invoke(null, new object[] { recipe });
            Assert.Equal(new[] { 4242, 1001, 1301 }, recipe.Items);
            Assert.Equal(new[] { 1, 3, 4 }, recipe.ItemCounts);

            // Model.Apply refuses another file, bad counts and a short file.
            var desc = LDB.items.Select(Plugin.AssemblerItem).prefabDesc.Copy();
            var template = desc.lodMaterials[0][0];
            var good = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "converter.tsm"));
            var file = Path.GetTempFileName();
            void Refused<T>(byte[] bytes) where T : Exception
            {
                File.WriteAllBytes(file, bytes);
                Assert.Throws<T>(() => Model.Apply(desc, file, template));
            }

            Refused<InvalidDataException>(new byte[28]);
            var counts = (byte[])good.Clone();
            counts[8] = 9;      // more static vertices than vertices
            Refused<InvalidDataException>(counts);
            Refused<EndOfStreamException>(good.AsSpan(0, good.Length - 4).ToArray());
            Assert.Single(desc.lodMaterials[0]);
            File.Delete(file);
        }

        [Fact]
        public void Research()
        {
            // A game before Reclamation, then after it.
            var history = new GameHistoryData();
            Assert.False(history.RecipeUnlocked(Plugin.FirstOutputRecipe));
            Assert.False(history.RecipeUnlocked(Plugin.ConverterItem));
            history.UnlockTech(Plugin.TechId);
            Assert.True(history.RecipeUnlocked(Plugin.FirstOutputRecipe + 5));
            Assert.True(history.RecipeUnlocked(Plugin.IncineratorItem));

            Assert.Equal(LDB.items.Select(Plugin.ConverterItem).name, LDB.recipes.Select(Plugin.FirstOutputRecipe).madeFromString);
            Assert.Equal("Assemble", LDB.recipes.Select(7).madeFromString);
        }

        [Fact]
        public void Forge()
        {
            var forge = GameMain.mainPlayer.mecha.forge;
            var recipe = new RecipeProto { ItemCounts = new[] { 3000 }, ResultCounts = new[] { 1 } };
            var bottleneck = true;
            Assert.False(forge.TryAddTaskIterate(recipe, 1000000, ref bottleneck));
            Assert.False(bottleneck);
            Assert.DoesNotContain(forge.tasks, t => t.Key == recipe);
            Assert.True(forge.TryAddTaskIterate(recipe, 1000, ref bottleneck));

            // Up to int.MaxValue fits, in inputs and outputs; missing counts never overflow.
            var results = new RecipeProto { ResultCounts = new[] { int.MaxValue } };
            Assert.False(Plugin.Overflows(results, 1));
            Assert.True(Plugin.Overflows(results, 2));
            Assert.False(Plugin.Overflows(new RecipeProto(), int.MaxValue));
        }

        [Fact]
        public void Texts()
        {
            Assert.Equal("Geri Kazanım", LDB.techs.Select(Plugin.TechId).name);
            Assert.StartsWith("Sıralayıcıların", LDB.items.Select(Plugin.ConverterItem).description);
            Assert.Equal("Not translated", Lang.T("Not translated"));
            Lang.Current = Language.Chinese;
            try
            {
                Assert.Equal("还差 7", Lang.F("{0} to go", 7));
            }
            finally
            {
                Lang.Current = Language.Turkish;
            }
        }

        [Fact]
        public void Unload()
        {
            var converter = Converter(out _);
            Chainloader.Unload(game.Plugin);

            // The game's own methods again: no output recipe unlocked, no intake, no forge check.
            var history = new GameHistoryData();
            history.UnlockTech(Plugin.TechId);
            Assert.False(history.RecipeUnlocked(Plugin.FirstOutputRecipe));
            Assert.Equal(0, factory.InsertInto(converter, 0, 1101, 1, 0, out _));
            var bottleneck = false;
            Assert.True(GameMain.mainPlayer.mecha.forge.TryAddTaskIterate(new RecipeProto { ItemCounts = new[] { 3000 } }, 1000000, ref bottleneck));
        }
    }
}
