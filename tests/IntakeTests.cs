namespace TrashStation.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using Xunit;

    // Jobs 3 to 7: what the buildings take from sorters and by hand, and their lifecycle.
    public partial class JobTests
    {
        // The converter's and incinerator's keys in factory 0, as the ledger files them.
        static long Key(int id, bool incinerator) => (incinerator ? 0x100000000L : 0L) | (uint)id;

        [Fact]
        public void ConverterIntake()
        {
            var entity = Converter(out var asm);
            var consumed = GameMain.statistics.production.factoryStatPool[0].consumeRegister;
            var before = consumed[1101];
            Assert.Equal(3, factory.InsertInto(entity, 0, 1101, 3, 9, out var remainInc));
            Assert.Equal(0, remainInc);
            Assert.Equal(2, factory.InsertInto(Target(EFactoryIOTargetType.Assembler, asm), 0, Plugin.AssemblerItem, 2, 0, out _));
            Assert.Equal(243, factory.factorySystem.assemblerPool[asm].served[0]);
            Assert.Equal(before + 3, consumed[1101]);
            var lines = Ledger.Read(Key(asm, false));
            Assert.Equal(new[] { Plugin.AssemblerItem, 1101 }, new[] { lines[0].Key, lines[1].Key });
            Assert.Equal(240, lines[0].Value.Points);

            // Worth nothing (heat), an output and water are refused; points come back at 1 each,
            // not counted as consumed.
            foreach (var item in new[] { Plugin.HeatItem, 5201, 1000 })
                Assert.Equal(0, factory.InsertInto(entity, 0, item, 1, 0, out _));
            Assert.Equal(1, factory.InsertInto(entity, 0, Plugin.PointsItem, 1, 0, out _));
            Assert.Equal(244, factory.factorySystem.assemblerPool[asm].served[0]);
            Assert.Equal(0, consumed[Plugin.PointsItem]);

            // A belt is left to the game, which puts the cargo on it.
            var path = factory.cargoTraffic.pathPool[2] = new CargoPath(20);
            factory.cargoTraffic.beltPool[2] = new BeltComponent { id = 2, segPathId = 2, pivotOnPath = 4 };
            var belt = factory.entityCursor++;
            factory.entityPool[belt] = new EntityData { id = belt, beltId = 2 };
            Assert.Equal(1, factory.InsertInto(belt, 0, 1101, 1, 0, out _));
            Assert.Equal(246, path.buffer[4]);
        }

        [Fact]
        public void IncineratorIntake()
        {
            var entity = Incinerator(out var id);
            ref var gen = ref factory.powerSystem.genPool[id];
            // Another fuel in the slot is replaced by heat: 120 points each, level 1.
            gen.fuelId = 1006;
            gen.fuelCount = 5;
            Assert.Equal(2, factory.InsertInto(entity, 0, Plugin.AssemblerItem, 2, 0, out _));
            Assert.Equal((Plugin.HeatItem, 240, 240), (gen.fuelId, (int)gen.fuelCount, (int)gen.fuelInc));
            // Coal keeps its own 2.7 MJ, at level 0.
            Assert.Equal(1, factory.InsertInto(Target(EFactoryIOTargetType.PowerGen, id), 0, 1006, 1, 0, out _));
            Assert.Equal((267, 240), (gen.fuelCount, gen.fuelInc));
            foreach (var item in new[] { Plugin.PointsItem, 5206, 1116 })
                Assert.Equal(0, factory.InsertInto(entity, 0, item, 1, 0, out _));

            // Old scrap fuel is renamed and kept.
            gen.fuelId = Plugin.PointsItem;
            Assert.Equal(1, factory.InsertInto(entity, 0, 1101, 1, 0, out _));
            Assert.Equal((Plugin.HeatItem, 268), (gen.fuelId, (int)gen.fuelCount));
            Assert.Equal(3, Ledger.Read(Key(id, true)).Count);

            // Full at 1000 units.
            gen.fuelCount = 1000;
            Assert.Equal(0, factory.InsertInto(entity, 0, 1101, 1, 0, out _));
        }

        [Fact]
        public void Picking()
        {
            Converter(out var asm);
            var needs = factory.factorySystem.assemblerPool[asm].needs;
            int Pick(EFactoryIOTargetType type, int id, int filter = 0) => factory.PickFrom(Target(type, id), 0, filter, needs, out _, out _);

            // A belt: the cargo at the pivot is taken off; water is left.
            var path = factory.cargoTraffic.pathPool[1] = new CargoPath(40);
            factory.cargoTraffic.beltPool[1] = new BeltComponent { id = 1, segPathId = 1, pivotOnPath = 10 };
            path.TryInsertItem(10, 1101, 1, 0);
            path.TryInsertItem(30, 1000, 1, 0);
            Assert.Equal(1101, Pick(EFactoryIOTargetType.Belt, 1));
            Assert.Equal(0, path.buffer[10]);
            factory.cargoTraffic.beltPool[1].pivotOnPath = 30;
            Assert.Equal(0, Pick(EFactoryIOTargetType.Belt, 1));
            Assert.Equal(246, path.buffer[30]);

            // A storage, down its stack past water; a station, an assembler's output, an
            // ejector, a silo and a lab, each past what is not wanted.
            StorageComponent bottom = new StorageComponent(4), top = new StorageComponent(4);
            bottom.topStorage = top;
            top.previousStorage = bottom;
            top.AddItem(1000, 5, 0, out _);
            bottom.AddItem(1101, 2, 0, out _);
            factory.factoryStorage.storagePool[1] = bottom;
            Assert.Equal(1101, Pick(EFactoryIOTargetType.Storage, 1));
            Assert.Equal(1, bottom.grids[0].count);
            factory.transport.stationPool[1] = new StationComponent { storage = new[] { new StationStore { itemId = 1000, count = 5 }, new StationStore { itemId = 1301, count = 3 } } };
            Assert.Equal(1301, Pick(EFactoryIOTargetType.Station, 1));
            Assert.Equal(2, factory.transport.stationPool[1].storage[1].count);
            var smelter = factory.entityPool[factory.Build(Plugin.AssemblerItem, 1)].assemblerId;
            factory.factorySystem.assemblerPool[smelter].produced[0] = 2;
            Assert.Equal(1101, Pick(EFactoryIOTargetType.Assembler, smelter));
            factory.factorySystem.ejectorPool[1] = new EjectorComponent { id = 1, bulletId = 5201, bulletCount = 1 };
            Assert.Equal(0, Pick(EFactoryIOTargetType.Ejector, 1));
            factory.factorySystem.siloPool[1] = new SiloComponent { id = 1, bulletId = 1301, bulletCount = 1 };
            Assert.Equal(1301, Pick(EFactoryIOTargetType.Silo, 1));
            Assert.Equal(0, factory.factorySystem.siloPool[1].bulletCount);
            factory.factorySystem.labPool[1] = new LabComponent { id = 1, recipeExecuteData = new RecipeExecuteData { products = new[] { 1000, 1301 } }, produced = new[] { 3, 1 } };
            Assert.Equal(1301, Pick(EFactoryIOTargetType.Lab, 1));

            // The sorter's filter: an item that is not taken gives nothing.
            Assert.Equal(0, Pick(EFactoryIOTargetType.Storage, 1, 1000));
            Assert.Equal(1301, Pick(EFactoryIOTargetType.Station, 1, 1301));

            // For an incinerator's fuel, until it is full.
            Incinerator(out var gen);
            Assert.Equal(1101, factory.PickFuelForPowerGenFrom(Target(EFactoryIOTargetType.Storage, 1), gen, 0, 0, out _, out _, out var full));
            Assert.False(full);
            factory.powerSystem.genPool[gen].fuelCount = 1000;
            factory.factoryStorage.storagePool[1].AddItem(1101, 1, 0, out _);
            Assert.Equal(0, factory.PickFuelForPowerGenFrom(Target(EFactoryIOTargetType.Storage, 1), gen, 0, 0, out _, out _, out full));
            Assert.True(full);
            Assert.Equal(1, bottom.grids[0].count);
        }

        [Fact]
        public void ByHand()
        {
            var ui = UIRoot.instance.uiGame;
            var player = GameMain.mainPlayer;
            void Hold(int item, int count, int inc = 0)
            {
                player.inhandItemId = item;
                player.inhandItemCount = count;
                player.inhandItemInc = inc;
            }

            // The fuel button burns the part that fits (9 of 120 units fill 1000), and the rest
            // stays in the hand with its share of inc.
            var burner = Incinerator(out var gen);
            ui.generatorWindow.factory = factory;
            ui.generatorWindow.generatorId = gen;
            Hold(Plugin.AssemblerItem, 10, 20);
            ui.generatorWindow.OnFuelButtonClick();
            Assert.Equal(1080, factory.powerSystem.genPool[gen].fuelCount);
            Assert.Equal((1, 2), (player.inhandItemCount, player.inhandItemInc));
            ui.generatorWindow.OnFuelButtonClick();
            Assert.Equal(Lang.T("The building is full"), UIRealtimeTip.lastText);
            Hold(5201, 1);
            ui.generatorWindow.OnFuelButtonClick();
            Assert.Equal(Lang.T("This item cannot be burned"), UIRealtimeTip.lastText);
            Hold(0, 0);
            UIRealtimeTip.lastText = null;
            ui.generatorWindow.OnFuelButtonClick();
            Assert.Null(UIRealtimeTip.lastText);

            // The converter's slot takes from the hand up to its room: 4 cycles of 20 points.
            var converter = Converter(out var asm);
            ui.assemblerWindow.factory = factory;
            ui.assemblerWindow.assemblerId = asm;
            ui.assemblerWindow.active = true;
            Hold(1101, 100);
            ui.assemblerWindow.servingBox.HandPut(player, 0);
            Assert.Equal(80, factory.factorySystem.assemblerPool[asm].served[0]);
            Assert.Equal(20, player.inhandItemCount);
            Assert.Equal(GameMain.iconSet.itemIconIndex[1101], ui.assemblerWindow.servingBox.iconIndexArray[0]);

            // Shift-click burns into whichever window is open, unless the setting is off.
            ui.assemblerWindow.active = false;
            ui.generatorWindow.active = true;
            var spare = Incinerator(out gen);
            ui.generatorWindow.generatorId = gen;
            Trash.ShiftClickBurn = false;
            player.IntendToTransferItems();
            Assert.Equal(20, player.inhandItemCount);
            Trash.ShiftClickBurn = true;
            player.IntendToTransferItems();
            Assert.Equal((0, 20), (player.inhandItemCount, (int)factory.powerSystem.genPool[gen].fuelCount));
            ui.generatorWindow.active = false;

            // Quick fill: one from the hand, or one from the last fitting inventory slot.
            Hold(1301, 3);
            Assert.Equal(1, Fill(spare, false)[1301]);
            Assert.Equal(2, player.inhandItemCount);
            Hold(0, 0);
            player.package.AddItem(1301, 5, 0, out _);
            Assert.Equal(1, Fill(converter, true)[1301]);
            Assert.Equal(82, factory.factorySystem.assemblerPool[asm].served[0]);
            Assert.Equal(4, player.package.grids.Sum(g => g.itemId == 1301 ? g.count : 0));
            Assert.Empty(Fill(burner, true));
            Assert.Empty(Fill(spare, false));
        }

        Dictionary<int, int> Fill(int entity, bool fromPackage)
        {
            factory.EntityFastFillIn(entity, fromPackage, out var bundle);
            return bundle.items;
        }

        [Fact]
        public void Lifecycle()
        {
            // Picking up an incinerator returns the whole 100 kJ units of its stored energy.
            var entity = Incinerator(out var gen);
            factory.powerSystem.genPool[gen].fuelEnergy = 350000;
            var had = GameMain.mainPlayer.package.grids.Where(g => g.itemId == Plugin.HeatItem).Sum(g => g.count);
            factory.TakeBackItemsInEntity(GameMain.mainPlayer, entity);
            Assert.Equal(had + 3, GameMain.mainPlayer.package.grids.Where(g => g.itemId == Plugin.HeatItem).Sum(g => g.count));
            Assert.Equal(50000, factory.powerSystem.genPool[gen].fuelEnergy);

            // Removing a building forgets its burned list.
            var converter = Converter(out var asm);
            factory.InsertInto(converter, 0, 1101, 1, 0, out _);
            factory.RemoveEntityWithComponents(converter);
            Assert.Empty(Ledger.Read(Key(asm, false)));

            // A new game clears the lists, renames scrap fuel and applies the configured rate.
            factory.InsertInto(entity, 0, 1101, 1, 0, out _);
            ref var old = ref factory.powerSystem.genPool[gen];
            old.fuelId = old.curFuelId = Plugin.PointsItem;
            old.useFuelPerTick = old.genEnergyPerTick = 1;
            GameMain.Begin();
            Assert.Equal((Plugin.HeatItem, Plugin.HeatItem), (old.fuelId, old.curFuelId));
            Assert.Equal((166666L, 133332L), (old.useFuelPerTick, old.genEnergyPerTick));
            Assert.Empty(Ledger.Read(Key(gen, true)));
        }
    }
}
