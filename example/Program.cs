// The host's part: the stand-in game loads its data, the stand-in BepInEx loads the plug-in from its
// build output, loading ends, a game begins, and sorters insert items into a trash converter and an
// incinerator.
using System;
using System.IO;

string dll = Path.Combine(AppContext.BaseDirectory, "TrashStation.dll");
string config = args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config");

LDB.Load();
BepInEx.Bootstrap.Chainloader.Load(dll, config);
VFPreload.EndLoad();
GameMain.Begin();

PlanetFactory factory = GameMain.data.factories[0];
int converter = factory.Build(9701, 9704);      // the trash converter on its first output recipe
int incinerator = factory.Build(9702);
foreach (int item in new[] { 1101, 1301, 1006, 2303, 1000 })
{
    int taken = factory.InsertInto(converter, 0, item, 2, 0, out _);
    int burned = factory.InsertInto(incinerator, 0, item, 2, 0, out _);
    Console.WriteLine($"Sorters insert 2 × {LDB.items.Select(item).name}: the converter takes {taken}, the incinerator {burned}");
}

AssemblerComponent asm = factory.factorySystem.assemblerPool[factory.entityPool[converter].assemblerId];
Console.WriteLine($"Trash converter: {asm.served[0]} points toward {LDB.items.Select(asm.recipeExecuteData.products[0]).name} (price {asm.recipeExecuteData.requireCounts[0]})");
PowerGeneratorComponent gen = factory.powerSystem.genPool[factory.entityPool[incinerator].powerGenId];
Console.WriteLine($"Incinerator: {gen.fuelCount} × {LDB.items.Select(gen.fuelId).name} (level sum {gen.fuelInc}) + {gen.fuelEnergy} J, burning {gen.useFuelPerTick} J a tick");
