// Plain stand-in for a planet's factory in the game: its entities, assemblers, generators, belts,
// storages, stations, ejectors, silos and labs, and the inserts and picks that sorters call.
using System;
using System.Runtime.CompilerServices;

public enum EFactoryIOTargetType : uint
{
    None = 0, Entity = 0x01000000, Belt = 0x02000000, Assembler = 0x03000000, PowerGen = 0x04000000,
    Storage = 0x05000000, Station = 0x06000000, Ejector = 0x07000000, Silo = 0x08000000, Lab = 0x09000000,
}

public struct EntityData
{
    public int id, beltId, assemblerId, powerGenId;
}

public class RecipeExecuteData
{
    public int[] requires, requireCounts, products;
    public int timeSpend;
}

public struct AssemblerComponent
{
    public int id, entityId, speedOverride;
    public RecipeExecuteData recipeExecuteData;
    public int[] served, needs, produced;
}

public struct PowerGeneratorComponent
{
    public int id, entityId, fuelId, curFuelId;
    public short fuelMask, fuelCount, fuelInc;
    public long fuelEnergy, fuelHeat, useFuelPerTick, genEnergyPerTick;
}

public struct EjectorComponent { public int id, bulletId, bulletCount; }
public struct SiloComponent { public int id, bulletId, bulletCount; }
public struct LabComponent { public int id; public RecipeExecuteData recipeExecuteData; public int[] produced; }
public struct BeltComponent { public int id, segPathId, pivotOnPath; }
public struct StationStore { public int itemId, count; }
public class StationComponent { public StationStore[] storage; }
public struct Cargo { public int item; public byte stack, inc; }

public class FactorySystem
{
    /// <summary>
    /// Each pool here has a fixed 64 slots and never grows, unlike the game's pools, which are
    /// enlarged as entities are added.
    /// </summary>
    public AssemblerComponent[] assemblerPool = new AssemblerComponent[64];
    public EjectorComponent[] ejectorPool = new EjectorComponent[64];
    public SiloComponent[] siloPool = new SiloComponent[64];
    public LabComponent[] labPool = new LabComponent[64];
    public int assemblerCursor = 1;
}

public class PowerSystem
{
    public PowerGeneratorComponent[] genPool = new PowerGeneratorComponent[64];
    public int genCursor = 1;
}

public class FactoryStorage { public StorageComponent[] storagePool = new StorageComponent[64]; }
public class PlanetTransport { public StationComponent[] stationPool = new StationComponent[64]; }
public class CargoContainer { public Cargo[] cargoPool = new Cargo[64]; public int cursor = 1; }

public class CargoTraffic
{
    public BeltComponent[] beltPool = new BeltComponent[64];
    public CargoPath[] pathPool = new CargoPath[64];
    public CargoPath GetCargoPath(int id) { return id > 0 && id < pathPool.Length ? pathPool[id] : null; }
}

// A cargo takes ten bytes on its path: 246 to 250, its serial in four base-100 digits each plus
// one, then 255.
public class CargoPath
{
    public byte[] buffer;
    public int pathLength;
    public CargoContainer cargoContainer = new CargoContainer();

    public CargoPath(int length) { buffer = new byte[length]; pathLength = length; }

    public bool TryInsertItem(int index, int itemId, byte stack, byte inc)
    {
        if (index < 0 || index + 10 > pathLength || Array.FindIndex(buffer, index, 10, b => b != 0) >= 0) return false;
        int serial = cargoContainer.cursor++;
        cargoContainer.cargoPool[serial] = new Cargo { item = itemId, stack = stack, inc = inc };
        for (int i = 0; i < 5; i++) buffer[index + i] = (byte)(246 + i);
        for (int d = 0, s = serial; d < 4; d++, s /= 100) buffer[index + 5 + d] = (byte)(s % 100 + 1);
        buffer[index + 9] = 255;
        return true;
    }

    // Removes the first cargo of the filter item (any item for 0) whose header lies in the span.
    public int TryPickItem(int index, int length, int filter, out byte stack, out byte inc)
    {
        stack = inc = 0;
        for (int i = Math.Max(0, index); i < index + length && i < pathLength; i++)
        {
            if (buffer[i] < 246 || buffer[i] > 250) continue;
            int start = i - (buffer[i] - 246);
            int serial = 0;
            for (int d = 3; d >= 0; d--) serial = serial * 100 + buffer[start + 5 + d] - 1;
            Cargo cargo = cargoContainer.cargoPool[serial];
            if (filter != 0 && cargo.item != filter) { i = start + 9; continue; }
            Array.Clear(buffer, start, 10);
            cargoContainer.cargoPool[serial] = default;
            stack = cargo.stack;
            inc = cargo.inc;
            return cargo.item;
        }
        return 0;
    }
}

public class PlanetFactory
{
    public int index;
    public GameData gameData;
    public EntityData[] entityPool = new EntityData[64];
    public object[] entityMutexs = new object[64];
    public FactorySystem factorySystem = new FactorySystem();
    public PowerSystem powerSystem = new PowerSystem();
    public CargoTraffic cargoTraffic = new CargoTraffic();
    public FactoryStorage factoryStorage = new FactoryStorage();
    public PlanetTransport transport = new PlanetTransport();
    public int entityCursor = 1;

    public PlanetFactory(GameData data, int index)
    {
        gameData = data;
        this.index = index;
        for (int i = 0; i < entityMutexs.Length; i++) entityMutexs[i] = new object();
    }

    // Places a building from its item's prefab: an assembler takes the recipe, a generator copies
    // the prefab's fuel mask and rates.
    public int Build(int itemId, int recipeId = 0)
    {
        int id = entityCursor++;
        PrefabDesc desc = LDB.items.Select(itemId).prefabDesc;
        entityPool[id] = new EntityData { id = id };
        if (desc.isAssembler)
        {
            RecipeProto recipe = LDB.recipes.Select(recipeId);
            int asm = entityPool[id].assemblerId = factorySystem.assemblerCursor++;
            factorySystem.assemblerPool[asm] = new AssemblerComponent
            {
                id = asm, entityId = id, speedOverride = 1,
                recipeExecuteData = new RecipeExecuteData
                {
                    requires = recipe.Items, requireCounts = recipe.ItemCounts, products = recipe.Results, timeSpend = recipe.TimeSpend,
                },
                served = new int[recipe.Items.Length], needs = (int[])recipe.Items.Clone(), produced = new int[recipe.Results.Length],
            };
        }
        if (desc.isPowerGen)
        {
            int gen = entityPool[id].powerGenId = powerSystem.genCursor++;
            powerSystem.genPool[gen] = new PowerGeneratorComponent
            {
                id = gen, entityId = id, fuelMask = desc.fuelMask, useFuelPerTick = desc.useFuelPerTick, genEnergyPerTick = desc.genEnergyPerTick,
            };
        }
        return id;
    }

    // The game's insert by entity: a belt takes the cargo at its pivot, other entities nothing here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int InsertInto(int entityId, int offset, int itemId, byte itemCount, byte itemInc, out byte remainInc)
    {
        remainInc = itemInc;
        ref BeltComponent belt = ref cargoTraffic.beltPool[entityPool[entityId].beltId];
        if (belt.id <= 0 || !cargoTraffic.GetCargoPath(belt.segPathId).TryInsertItem(belt.pivotOnPath + offset, itemId, itemCount, itemInc)) return 0;
        remainInc = 0;
        return itemCount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int InsertInto(uint ioTargetTypedId, int offset, int itemId, byte itemCount, byte itemInc, out byte remainInc)
    {
        // Always returns 0 and leaves the increment as given, so nothing is inserted by typed id
        // in this stub, while the game inserts into the target.
        remainInc = itemInc;
        return 0;
    }

    // The game's pick: one item of the filter from a storage (top of its stack down), station,
    // assembler's output, ejector, silo or lab.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int PickFrom(uint ioTargetTypedId, int offset, int filter, int[] needs, out byte stack, out byte inc)
    {
        stack = 1;
        inc = 0;
        int id = (int)(ioTargetTypedId & 0x00ffffff);
        if (filter <= 0 || id <= 0 || id >= 64) return 0;
        switch ((EFactoryIOTargetType)(ioTargetTypedId & 0xff000000))
        {
            case EFactoryIOTargetType.Storage:
                StorageComponent bottom = factoryStorage.storagePool[id];
                for (StorageComponent level = bottom?.topStorage; level != null; level = level == bottom ? null : level.previousStorage)
                    for (int g = 0; g < level.size; g++)
                        if (level.grids[g].itemId == filter && level.grids[g].count > 0)
                        {
                            int item = filter, count = 1;
                            level.TakeItemFromGrid(g, ref item, ref count, out int taken);
                            inc = (byte)taken;
                            return filter;
                        }
                return 0;
            case EFactoryIOTargetType.Station:
                StationStore[] stores = transport.stationPool[id]?.storage ?? new StationStore[0];
                for (int s = 0; s < stores.Length; s++)
                    if (stores[s].itemId == filter && stores[s].count > 0) { stores[s].count--; return filter; }
                return 0;
            case EFactoryIOTargetType.Assembler:
                return Take(factorySystem.assemblerPool[id].recipeExecuteData, factorySystem.assemblerPool[id].produced, filter);
            case EFactoryIOTargetType.Lab:
                return Take(factorySystem.labPool[id].recipeExecuteData, factorySystem.labPool[id].produced, filter);
            case EFactoryIOTargetType.Ejector:
                return Take(ref factorySystem.ejectorPool[id].bulletCount, factorySystem.ejectorPool[id].bulletId, filter);
            case EFactoryIOTargetType.Silo:
                return Take(ref factorySystem.siloPool[id].bulletCount, factorySystem.siloPool[id].bulletId, filter);
        }
        return 0;
    }

    static int Take(RecipeExecuteData data, int[] produced, int filter)
    {
        int at = data == null ? -1 : Array.IndexOf(data.products, filter);
        if (at < 0 || produced[at] <= 0) return 0;
        produced[at]--;
        return filter;
    }

    static int Take(ref int count, int item, int filter)
    {
        if (item != filter || count <= 0) return 0;
        count--;
        return filter;
    }

    // The game's fuel pick for a generator; its own rules stay out of this stand-in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int PickFuelForPowerGenFrom(uint pickTargetTypedId, int insertPowerGenId, int offset, int filter, out byte stack, out byte inc, out bool fuelFull)
    {
        stack = inc = 0;
        fuelFull = false;
        return 0;
    }

    /// <summary>
    /// Empty here: nothing held by the entity goes back to the player, as it does in the game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeBackItemsInEntity(Player player, int entityId) { }

    /// <summary>
    /// Only assembler and generator components are cleared, and the cursors never move back, so ids
    /// are not reused, while the game recycles them.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveEntityWithComponents(int id)
    {
        ref EntityData entity = ref entityPool[id];
        if (entity.assemblerId > 0) factorySystem.assemblerPool[entity.assemblerId] = default;
        if (entity.powerGenId > 0) powerSystem.genPool[entity.powerGenId] = default;
        entity = default;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EntityFastFillIn(int entityId, bool fromPackage, out ItemBundle itemBundle)
    {
        // Always gives a null bundle and fills nothing in, while the game fills the entity from
        // the player's package.
        itemBundle = null;
    }
}
