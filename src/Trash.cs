/*
 * Harmony patches that let certain assemblers act as converters, taking any item worth points, and
 * certain generators act as incinerators, burning any item with heat, without the items ever
 * entering the building. Insert and pick patches on PlanetFactory recognise these buildings by
 * recipe or fuel mask and route items to Feed, which adds points to the first served counter, or
 * to Burn, which merges heat into the generator's fuel. Both record the item in lastBurned and the
 * ledger under Key and count it as consumed. Hand, slot-click, quick-fill and shift-click patches
 * reuse the same two paths for items the player holds. Window, tip and serving-slot postfixes read
 * lastBurned and the building state each frame, Unstyle and Hide undo that styling for other
 * buildings, entity removal forgets keys, and GameMain.Begin clears records and rewrites
 * incinerator rates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TrashStation
{
	/// <summary>
	/// Static holder for the patches; its static fields are shared by every factory and window.
	/// </summary>
	static class Trash
	{
		// The converter's only input, and the fuel an incinerator holds once it burns.
		const int Scrap = Plugin.PointsItem, SpentScrap = Plugin.HeatItem;

		/// <summary>
		/// Created lazily by Stock and kept afterwards; hidden whenever the generator window shows
		/// something that isn't an incinerator.
		/// </summary>
		static Text stockText;

		internal static bool ShiftClickBurn = true;

		/// <summary>
		/// Shared buffer for GetWorldCorners, which fills bottom-left, top-left, top-right,
		/// bottom-right in that order; reused to avoid per-frame allocation, so it holds valid data
		/// only right after a call.
		/// </summary>
		static readonly Vector3[] cornersScratch = new Vector3[4];

		/// <summary>
		/// Private UIStorageGrid members read by reflection; if a lookup fails the field is null,
		/// and Serving then does nothing while Numbers falls back to Unstyle.
		/// </summary>
		static readonly FieldInfo gridIconIndexArrayField =
			AccessTools.Field(typeof(UIStorageGrid), "iconIndexArray");
		static readonly FieldInfo gridIconIndexBufferField =
			AccessTools.Field(typeof(UIStorageGrid), "iconIndexBuffer");
		static readonly FieldInfo gridNumTextsField =
			AccessTools.Field(typeof(UIStorageGrid), "numTexts");

		/// <summary>
		/// Last item fed or burned per building, keyed by Key; concurrent because Feed and Burn run
		/// inside insert calls that lock per entity and so may run in parallel with the UI reading
		/// it.
		/// </summary>
		static readonly ConcurrentDictionary<long, int> lastBurned = new ConcurrentDictionary<long, int>();

		/// <summary>
		/// Offset of the converter list from the serving slot's top-left corner in the slot's local
		/// units, ListX to the right and ListUp upward; read on every Numbers call, so changes
		/// apply on the next frame.
		/// </summary>
		internal static int ListX = 170, ListUp = 25;
		/// <summary>
		/// Numbers passes this size to the panel every frame, so the value used at construction
		/// below is only the starting size.
		/// </summary>
		internal static int ListWidth = 525, ListHeight = 147;
		const int NumberSize = 16;
		/// <summary>
		/// leftText and countText are drawn around the serving slot; gridText is the grid's own
		/// label that was disabled, kept so it can be enabled again.
		/// </summary>
		static Text leftText, countText, gridText;
		/// <summary>
		/// Child of the assembler window named assembler-speed-in-item0, hidden while a converter
		/// is shown and shown again by Unstyle.
		/// </summary>
		static GameObject hiddenLabel;
		/// <summary>
		/// Makes Numbers search the window for that child only once until Unstyle resets it.
		/// </summary>
		static bool searched;
		/// <summary>
		/// One panel per window kind, created once and repositioned on each update.
		/// </summary>
		static readonly BurnPanel converterPanel = new BurnPanel(false, new Vector2(ListWidth, ListHeight));
		static readonly BurnPanel incineratorPanel = new BurnPanel(true, new Vector2(300f, 0f));
		/// <summary>
		/// Shared bundle handed back by Fill; cleared at the start of every call, so a caller sees
		/// its contents only until the next quick fill.
		/// </summary>
		static readonly ItemBundle filled = new ItemBundle();

		/// <summary>
		/// The converter takes items with points and the incinerator items with heat; anything else
		/// is refused.
		/// </summary>
		static bool Taken(int item, bool heat = false) { return heat ? Plugin.HeatOf(item) > 0 : Plugin.PointsOf(item) > 0; }

		static long Key(PlanetFactory factory, int id, bool generator)
		{
			// Bit 32 keeps generator ids apart from assembler ids of the same factory, with the
			// factory index above it: factory 2, generator 5 gives 2<<33 | 1<<32 | 5 =
			// 21474836485.
			return (((long)factory.index) << 33) | (generator ? 0x100000000L : 0L) | (uint)id;
		}

		/// <summary>
		/// A converter is a live assembler whose recipe needs exactly one input, and that input is
		/// Scrap; out-of-range ids, slots whose stored id differs and recipe-less assemblers return
		/// false.
		/// </summary>
		static bool Converter(PlanetFactory factory, int asmId)
		{
			var pool = factory.factorySystem?.assemblerPool;
			if (pool == null || asmId <= 0 || asmId >= pool.Length || pool[asmId].id != asmId) return false;
			var needs = pool[asmId].recipeExecuteData?.requires;
			return needs != null && needs.Length == 1 && needs[0] == Scrap;
		}
		/// <summary>
		/// A generator is an incinerator only when its slot is live and its fuel mask equals the
		/// plugin's mask.
		/// </summary>
		static bool Incinerator(PlanetFactory factory, int genId)
		{
			var pool = factory.powerSystem?.genPool;
			return pool != null && genId > 0 && genId < pool.Length
				&& pool[genId].id == genId && pool[genId].fuelMask == Plugin.FuelMask;
		}

		/// <summary>
		/// Inserter path by entity id: converters and incinerators take the item through Feed or
		/// Burn and the game's method is skipped by returning false; out-of-range ids, belt
		/// entities and all other buildings go to the game unchanged.
		/// </summary>
		[HarmonyPrefix]
		[HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.InsertInto),
			new[] { typeof(int), typeof(int), typeof(int), typeof(byte), typeof(byte), typeof(byte) },
			new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out })]
		static bool InsertByEntity(PlanetFactory __instance, int entityId, int itemId, byte itemCount, ref byte remainInc, ref int __result)
		{
			if (entityId <= 0 || entityId >= __instance.entityPool.Length || __instance.entityPool[entityId].beltId != 0) return true;
			int asm = __instance.entityPool[entityId].assemblerId, gen = __instance.entityPool[entityId].powerGenId;
			if (Converter(__instance, asm))
			{
				__result = Feed(__instance, asm, itemId, itemCount, ref remainInc);
				return false;
			}
			if (Incinerator(__instance, gen))
			{
				__result = Burn(__instance, gen, itemId, itemCount, ref remainInc);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Same routing for the typed-id overload; the top 8 bits hold the target kind and the low
		/// 24 bits the component id, so a kind mismatch leaves the call to the game.
		/// </summary>
		[HarmonyPrefix]
		[HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.InsertInto),
			new[] { typeof(uint), typeof(int), typeof(int), typeof(byte), typeof(byte), typeof(byte) },
			new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out })]
		static bool InsertByTarget(PlanetFactory __instance, uint ioTargetTypedId, int itemId, byte itemCount, ref byte remainInc, ref int __result)
		{
			var kind = (EFactoryIOTargetType)(ioTargetTypedId & 0xff000000);
			int target = (int)(ioTargetTypedId & 0x00ffffff);
			if (kind == EFactoryIOTargetType.Assembler && Converter(__instance, target))
			{
				__result = Feed(__instance, target, itemId, itemCount, ref remainInc);
				return false;
			}
			if (kind == EFactoryIOTargetType.PowerGen && Incinerator(__instance, target))
			{
				__result = Burn(__instance, target, itemId, itemCount, ref remainInc, false);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Sorter picks for a building whose first need is Scrap take any item with points instead;
		/// PickAny calls PickFrom again with needs null, which this prefix lets through, so it does
		/// not recurse.
		/// </summary>
		[HarmonyPrefix]
		[HarmonyPatch(typeof(PlanetFactory), "PickFrom",
			new[] { typeof(uint), typeof(int), typeof(int), typeof(int[]), typeof(byte), typeof(byte) },
			new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out, ArgumentType.Out })]
		static bool PickForConverter(PlanetFactory __instance, uint ioTargetTypedId, int offset, int filter, int[] needs, ref byte stack, ref byte inc, ref int __result)
		{
			if (needs == null || needs.Length == 0 || needs[0] != Scrap) return true;
			__result = PickAny(__instance, ioTargetTypedId, offset, filter, false, out stack, out inc);
			return false;
		}

		/// <summary>
		/// Sorter fuel picks for an incinerator take any item with heat; at 1000 fuel units the
		/// target counts as full and nothing is picked, with stack and inc still given defined
		/// values.
		/// </summary>
		[HarmonyPrefix]
		[HarmonyPatch(typeof(PlanetFactory), "PickFuelForPowerGenFrom")]
		static bool PickForIncinerator(PlanetFactory __instance, uint pickTargetTypedId, int insertPowerGenId, int offset, int filter, ref byte stack, ref byte inc, ref bool fuelFull, ref int __result)
		{
			if (!Incinerator(__instance, insertPowerGenId)) return true;
			stack = 1;
			inc = 0;
			fuelFull = __instance.powerSystem.genPool[insertPowerGenId].fuelCount >= 1000;
			__result = fuelFull ? 0 : PickAny(__instance, pickTargetTypedId, offset, filter, true, out stack, out inc);
			return false;
		}

		// Finds the first wanted item the source holds; belts are picked here directly,
		// everything else through the game's own pick with that item as the filter.
		static int PickAny(PlanetFactory factory, uint typed, int offset, int filter, bool heat, out byte stack, out byte inc)
		{
			stack = 1;
			inc = 0;
			// A sorter filter set to an item this building can't take matches nothing.
			if (filter != 0 && !Taken(filter, heat)) return 0;
			int id = (int)(typed & 0x00ffffff);
			int item = 0;
			if (id <= 0) return 0;
			switch ((EFactoryIOTargetType)(typed & 0xff000000))
			{
				case EFactoryIOTargetType.Belt:
				{
					var traffic = factory.cargoTraffic;
					if (id >= traffic.beltPool.Length || traffic.beltPool[id].id != id) return 0;
					var path = traffic.GetCargoPath(traffic.beltPool[id].segPathId);
					if (path == null) return 0;
					// The window starts two cells before the sorter's position plus offset and
					// spans five cells, the same window later passed to TryPickItem.
					int index = traffic.beltPool[id].pivotOnPath + offset - 2;
					// Locking the belt buffer keeps the found item from moving or vanishing before
					// it is picked.
					lock (path.buffer)
					{
						item = OnBelt(path, index, 5, filter, heat);
						return item == 0 ? 0 : path.TryPickItem(index, 5, item, out stack, out inc);
					}
				}
				case EFactoryIOTargetType.Storage:
				{
					var pool = factory.factoryStorage?.storagePool;
					var storage = pool != null && id < pool.Length ? pool[id] : null;
					// Walks the stacked storages from the top level down through previousStorage,
					// stopping after the base storage; within each level grids run from last to
					// first, and the first match wins.
					for (var level = storage?.topStorage; level != null && item == 0; level = level == storage ? null : level.previousStorage)
					{
						for (int g = level.grids.Length - 1; g >= 0 && item == 0; g--)
						{
							if (level.grids[g].count > 0 && Wanted(level.grids[g].itemId, filter, heat))
								item = level.grids[g].itemId;
						}
					}
					break;
				}
				case EFactoryIOTargetType.Station:
				{
					var pool = factory.transport?.stationPool;
					var stores = pool != null && id < pool.Length ? pool[id]?.storage : null;
					// Station slots are checked in order; the first stocked, wanted item wins.
					for (int s = 0; stores != null && s < stores.Length && item == 0; s++)
					{
						if (stores[s].count > 0 && Wanted(stores[s].itemId, filter, heat))
							item = stores[s].itemId;
					}
					break;
				}
				case EFactoryIOTargetType.Assembler:
				{
					var pool = factory.factorySystem?.assemblerPool;
					if (pool == null || id >= pool.Length || pool[id].id != id) return 0;
					var products = pool[id].recipeExecuteData?.products;
					var produced = pool[id].produced;
					// Only product slots with something produced count; the bound uses the shorter
					// of the two arrays.
					for (int p = 0; products != null && produced != null && p < products.Length && p < produced.Length && item == 0; p++)
					{
						if (produced[p] > 0 && Wanted(products[p], filter, heat))
							item = products[p];
					}
					break;
				}
				case EFactoryIOTargetType.Ejector:
				{
					var pool = factory.factorySystem?.ejectorPool;
					// Ejectors, and silos below, expose a single loaded bullet item.
					if (pool != null && id < pool.Length && pool[id].id == id && pool[id].bulletCount > 0 && Wanted(pool[id].bulletId, filter, heat))
						item = pool[id].bulletId;
					break;
				}
				case EFactoryIOTargetType.Silo:
				{
					var pool = factory.factorySystem?.siloPool;
					if (pool != null && id < pool.Length && pool[id].id == id && pool[id].bulletCount > 0 && Wanted(pool[id].bulletId, filter, heat))
						item = pool[id].bulletId;
					break;
				}
				case EFactoryIOTargetType.Lab:
				{
					var pool = factory.factorySystem?.labPool;
					if (pool == null || id >= pool.Length || pool[id].id != id) return 0;
					var products = pool[id].recipeExecuteData?.products;
					var produced = pool[id].produced;
					for (int p = 0; products != null && produced != null && p < products.Length && p < produced.Length && item == 0; p++)
					{
						if (produced[p] > 0 && Wanted(products[p], filter, heat))
							item = products[p];
					}
					break;
				}
			}
			// The game's own pick then removes the chosen item; needs is null so PickForConverter
			// passes the call through.
			return item != 0 ? factory.PickFrom(typed, offset, item, null, out stack, out inc) : 0;
		}

		static bool Wanted(int item, int filter, bool heat)
		{
			// Filter 0 means any item; otherwise only the filter item matches, and it must still
			// be taken by this building kind.
			return item > 0 && (filter == 0 || item == filter) && Taken(item, heat);
		}

		/// <summary>
		/// Scans up to length cells of the path buffer from index for a cargo header and returns
		/// the first wanted item, or 0.
		/// </summary>
		static int OnBelt(CargoPath path, int index, int length, int filter, bool heat)
		{
			var buffer = path.buffer;
			var pool = path.cargoContainer?.cargoPool;
			if (buffer == null || pool == null || path.pathLength <= 0) return 0;
			// index is clamped into the buffer: a negative index starts at cell 0, and an index
			// past the end checks only the last cell.
			int stop = Math.Min(path.pathLength, buffer.Length), end = Math.Min(Math.Max(index, 0) + length, stop);
			for (int i = Math.Max(0, Math.Min(index, end - 1)); i < end; i++)
			{
				byte head = buffer[i];
				// Bytes 246 to 250 mark a header; stepping by 250 minus the byte lands on the cell
				// holding 250, so a header met part way through is still read once.
				if (head < 246 || head > 250) continue;
				i += 250 - head;
				// A header cut off by the end of the buffer ends the scan.
				if (i + 4 >= buffer.Length) break;
				// The four bytes after it are base-100 digits stored plus one, lowest first: bytes
				// 6, 3, 1, 1 give 5 + 2*100 = 205 as the cargo pool index.
				int serial = (buffer[i + 1] - 1) + (buffer[i + 2] - 1) * 100
					+ (buffer[i + 3] - 1) * 10000 + (buffer[i + 4] - 1) * 1000000;
				if (serial < 0 || serial >= pool.Length) continue;
				int item = pool[serial].item;
				if (Wanted(item, filter, heat)) return item;
			}
			return 0;
		}

		/// <summary>
		/// Adds points times count to the first served counter instead of storing the item, so the
		/// recipe's Scrap need is met by anything with points; 4 items worth 3 points add 12.
		/// </summary>
		static int Feed(PlanetFactory factory, int asmId, int itemId, byte count, ref byte remainInc)
		{
			int points = Plugin.PointsOf(itemId);
			if (points <= 0 || count == 0) return 0;
			ref var asm = ref factory.factorySystem.assemblerPool[asmId];
			// The entity mutex serialises this update with other callers that lock the same
			// entity.
			lock (factory.entityMutexs[asm.entityId])
			{
				if (asm.served[0] >= int.MaxValue) return 0;
				// The sum is done in long and capped at int.MaxValue; once the counter sits at the
				// cap the call takes nothing and returns 0.
				asm.served[0] = (int)Math.Min(int.MaxValue, asm.served[0] + (long)points * count);
			}
			// Any increment carried by the items is consumed, so none is reported as remaining.
			remainInc = 0;
			lastBurned[Key(factory, asmId, false)] = itemId;
			Ledger.Add(Key(factory, asmId, false), itemId, count, points);
			Burned(factory, itemId, count);
			// Apart from the cap, the whole count is accepted however much is already served.
			return count;
		}

		/// <summary>
		/// Merges count items of the given heat into the generator's fuel, which is always labelled
		/// SpentScrap; byHand skips the 1000-unit full check so hand and quick-fill paths can top
		/// up past it.
		/// </summary>
		static int Burn(PlanetFactory factory, int genId, int itemId, byte count, ref byte remainInc, bool byHand = false)
		{
			long heat = Plugin.HeatOf(itemId);
			if (heat <= 0 || count == 0) return 0;
			int level = Plugin.LevelOf(itemId);
			ref var gen = ref factory.powerSystem.genPool[genId];
			lock (factory.entityMutexs[gen.entityId])
			{
				if (!byHand && gen.fuelCount >= 1000) return 0;
				// Fuel still labelled Scrap is relabelled rather than reset.
				if (gen.fuelId == Scrap) gen.fuelId = SpentScrap;
				// Any other fuel id, or an empty tank, starts fresh: count and increment zeroed
				// and per-unit heat set to 100000, the unit the rest of this class divides by.
				if (gen.fuelId != SpentScrap || gen.fuelCount <= 0)
				{
					gen.fuelId = SpentScrap;
					gen.fuelCount = 0;
					gen.fuelInc = 0;
					gen.fuelHeat = 100000L;
				}
				// Value.MergeFuel derives the new count, increment and partial energy from the old
				// state, the item heat, the count and the item's level.
				Value.MergeFuel(gen.fuelCount, gen.fuelInc, gen.fuelEnergy, heat, count, level,
					out short fuelCount, out short fuelInc, out long fuelEnergy);
				gen.fuelCount = fuelCount;
				gen.fuelInc = fuelInc;
				gen.fuelEnergy = fuelEnergy;
			}
			lastBurned[Key(factory, genId, true)] = itemId;
			Ledger.Add(Key(factory, genId, true), itemId, count, heat);
			remainInc = 0;
			Burned(factory, itemId, count);
			return count;
		}

		// Counts what was thrown away as consumed in the production statistics.
		static void Burned(PlanetFactory factory, int itemId, int count)
		{
			// Scrap and SpentScrap are not counted; only the items actually thrown in are.
			if (itemId == Scrap || itemId == SpentScrap || itemId < 0) return;
			var stats = GameMain.statistics?.production?.factoryStatPool;
			if (stats == null || factory.index < 0 || factory.index >= stats.Length) return;
			var consumed = stats[factory.index]?.consumeRegister;
			// Interlocked because inserts on different entities can run at once; ids outside the
			// register are ignored.
			if (consumed != null && itemId < consumed.Length)
				Interlocked.Add(ref consumed[itemId], count);
		}

		/// <summary>
		/// Writes the incinerator's stored energy and remaining burn time into an extra label by
		/// the fuel slot.
		/// </summary>
		static void Stock(UIPowerGeneratorWindow window, in PowerGeneratorComponent gen)
		{
			if (stockText == null)
			{
				// Cloned from the second fuel text so it shares its font and style, and parented
				// to that text's grandparent.
				stockText = UnityEngine.Object.Instantiate(window.fuelText2, window.fuelText2.transform.parent.parent);
				stockText.name = "trash-stock-text";
				stockText.alignment = TextAnchor.MiddleLeft;
				stockText.horizontalOverflow = HorizontalWrapMode.Overflow;
				stockText.raycastTarget = false;
				var rect = stockText.rectTransform;
				rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
				rect.pivot = new Vector2(0f, 0.5f);
				rect.sizeDelta = new Vector2(180f, 20f);
				rect.anchoredPosition = new Vector2(-40f, -88f);
			}
			if (!stockText.gameObject.activeSelf) stockText.gameObject.SetActive(true);
			// Stock is in fuel units, 100000 per whole item plus the partial energy: 2 items and
			// 50000 give 250000.
			double stock = gen.fuelCount * 100000d + Math.Max(0L, gen.fuelEnergy);
			// The code takes 60 ticks per second: at 1000 units per tick, 250000 lasts about 4.2
			// s; a generator using no fuel reports 0.
			double seconds = gen.useFuelPerTick > 0 ? stock / (gen.useFuelPerTick * 60d) : 0d;
			stockText.text = Lang.F("Stock {0} ≈ {1}", Value.Energy(stock * Power(in gen) / 100000d), Span(seconds));
		}

		static string Span(double seconds)
		{
			// Unit is picked by size: seconds below 100 s, minutes with one decimal below 6000 s
			// (150 s gives 2.5 min), hours beyond (7200 s gives 2 h).
			if (seconds < 100d) return Lang.F("{0} s", Math.Round(seconds));
			if (seconds < 6000d) return Lang.F("{0} min", Math.Round(seconds / 60d, 1));
			return Lang.F("{0} h", Math.Round(seconds / 3600d, 1));
		}

		/// <summary>
		/// Each frame on the generator window: for an incinerator it refreshes the stock line,
		/// places the panel and, once fuel is present, relabels the fuel slot with the last item
		/// burned; otherwise it hides both.
		/// </summary>
		[HarmonyPostfix]
		[HarmonyPatch(typeof(UIPowerGeneratorWindow), "_OnUpdate")]
		static void Window(UIPowerGeneratorWindow __instance)
		{
			var factory = __instance.factory;
			int genId = __instance.generatorId;
			if (factory == null || !Incinerator(factory, genId))
			{
				incineratorPanel.Hide();
				if (stockText != null && stockText.gameObject.activeSelf) stockText.gameObject.SetActive(false);
				return;
			}
			Stock(__instance, in factory.powerSystem.genPool[genId]);
			var icon = __instance.fuelIcon2.rectTransform;
			icon.GetWorldCorners(cornersScratch);
			// Corners 2 and 3 are top-right and bottom-right, so this is the middle of the icon's
			// right edge, then shifted 18 by 13 in the icon's local space.
			Vector3 edge = (cornersScratch[2] + cornersScratch[3]) / 2f;
			incineratorPanel.Show((RectTransform)__instance.transform, __instance.fuelText2.font, Key(factory, genId, true),
				edge + icon.TransformVector(new Vector3(18f, 13f, 0f)), default(Vector3));
			// With an empty tank the game's own icon and text stay.
			if (factory.powerSystem.genPool[genId].fuelCount <= 0) return;
			ItemProto proto = lastBurned.TryGetValue(Key(factory, genId, true), out int burnt) ? LDB.items.Select(burnt) : null;
			if (proto == null) return;
			__instance.fuelIcon2.sprite = proto.iconSprite;
			__instance.fuelIcon2.enabled = proto.iconSprite != null;
			ref var gen = ref factory.powerSystem.genPool[genId];
			int level = Plugin.LevelOf(burnt);
			// Name, energy per item as heat scaled by Power, and 25% per level when the item has
			// one, so level 2 adds " · +50%".
			__instance.fuelText2.text = proto.name + " · " + Value.Energy(Plugin.HeatOf(burnt) * Power(in gen) / 100000d)
				+ (level > 0 ? " · +" + (level * 25) + "%" : "");
		}

		// Shows the last fed item in the serving slot instead of the scrap icon.
		[HarmonyPostfix]
		[HarmonyPatch(typeof(UIAssemblerWindow), "SyncServingStorage",
			new[] { typeof(AssemblerComponent) }, new[] { ArgumentType.Ref })]
		static void Serving(UIAssemblerWindow __instance, ref AssemblerComponent assembler)
		{
			var factory = __instance.factory;
			var grid = __instance.servingBox;
			if (factory == null || grid == null || !Converter(factory, assembler.id) || assembler.served[0] <= 0) return;
			// Only while something has been served and a record exists; ids outside the icon table
			// are skipped.
			if (!lastBurned.TryGetValue(Key(factory, assembler.id, false), out int item) || item <= 0
				|| item >= GameMain.iconSet.itemIconIndex.Length)
				return;
			var icons = gridIconIndexArrayField?.GetValue(grid) as uint[];
			var buffer = gridIconIndexBufferField?.GetValue(grid) as ComputeBuffer;
			if (icons == null || buffer == null) return;
			// Slot 0's entry keeps its top 8 bits and takes the item's icon index in the rest,
			// then the array is pushed to the GPU buffer so the slot redraws.
			icons[0] = GameMain.iconSet.itemIconIndex[item] | (icons[0] & 0xff000000u);
			buffer.SetData(icons);
		}

		/// <summary>
		/// Each frame on the assembler window, ordered after the postfix of the named Harmony ID:
		/// for a converter it hides the grid's count for slot 0, draws the served total below the
		/// slot and the points still missing above, places the panel and hides the named label; any
		/// other assembler gets Unstyle.
		/// </summary>
		[HarmonyPostfix]
		[HarmonyPatch(typeof(UIAssemblerWindow), "_OnUpdate")]
		[HarmonyAfter("dsp.assemblerUI.speedMod")]
		static void Numbers(UIAssemblerWindow __instance)
		{
			var factory = __instance.factory;
			int asmId = __instance.assemblerId;
			var grid = __instance.servingBox;
			if (factory == null || grid == null || !Converter(factory, asmId))
			{
				Unstyle();
				return;
			}
			var texts = gridNumTextsField?.GetValue(grid) as Text[];
			Text number = texts != null && texts.Length != 0 ? texts[0] : null;
			var rect = grid.transform as RectTransform;
			if (number == null || rect == null)
			{
				Unstyle();
				return;
			}
			ref var asm = ref factory.factorySystem.assemblerPool[asmId];
			// served is clamped at 0 for display; need is the recipe's Scrap count per cycle.
			long served = Math.Max(0, asm.served[0]);
			long need = asm.recipeExecuteData.requireCounts[0];
			// If the grid's label object changed, the one hidden before is enabled again before
			// switching.
			if (gridText != number)
			{
				if (gridText != null) gridText.enabled = true;
				gridText = number;
			}
			number.enabled = false;
			if (countText == null) countText = Make(number.font, __instance.windowTrans, "trash-points-count");
			if (leftText == null) leftText = Make(number.font, __instance.windowTrans, "trash-points-left");
			rect.GetWorldCorners(cornersScratch);
			Vector3 topLeft = cornersScratch[1];
			// One local unit down and right in world space, so the offsets below follow the slot's
			// scale.
			Vector3 down = rect.TransformVector(new Vector3(0f, -1f, 0f));
			Vector3 right = rect.TransformVector(new Vector3(1f, 0f, 0f));
			// White once a full cycle is served, otherwise the grid's lack colour at full opacity:
			// need 50 and served 30 show 30 in that colour and "20 to go".
			Color color = served >= need ? Color.white : grid.numLackColor;
			color.a = 1f;
			Place(countText, Value.Short(served), topLeft + right * 27f + down * 54f,
				new Vector2(0.5f, 1f), TextAnchor.UpperCenter, color);
			Place(leftText, Lang.F("{0} to go", Value.Short(Math.Max(0L, need - served))), topLeft + right * 27f - down * 2f,
				new Vector2(0.5f, 0f), TextAnchor.LowerCenter, Color.white);
			converterPanel.Size(new Vector2(ListWidth, ListHeight));
			converterPanel.Show(__instance.windowTrans, number.font, Key(factory, asmId, false),
				topLeft + right * 62f + down * 14f, topLeft + right * ListX - down * ListUp);
			// Searched once per styling run; Unstyle resets the flag so the next converter window
			// searches again.
			if (!searched)
			{
				searched = true;
				foreach (Transform child in __instance.windowTrans.GetComponentsInChildren<Transform>())
				{
					if (child.name == "assembler-speed-in-item0")
					{
						hiddenLabel = child.gameObject;
						break;
					}
				}
			}
			if (hiddenLabel != null && hiddenLabel.activeSelf) hiddenLabel.SetActive(false);
		}

		static Text Make(Font font, Transform parent, string name)
		{
			// Parented to the window so the label moves with it; Place later sets its world
			// position.
			Text text = BurnPanel.Label(parent, font, NumberSize, TextAnchor.MiddleCenter, Color.white);
			text.name = name;
			text.rectTransform.anchorMin = text.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
			text.rectTransform.sizeDelta = new Vector2(160f, 22f);
			return text;
		}

		static void Place(Text text, string value, Vector3 world, Vector2 pivot, TextAnchor align, Color color)
		{
			if (!text.gameObject.activeSelf) text.gameObject.SetActive(true);
			// The pivot decides which edge sits on the point: top-centre hangs the text below it,
			// bottom-centre stands it above.
			text.rectTransform.pivot = pivot;
			text.rectTransform.position = world;
			text.alignment = align;
			text.color = color;
			text.text = value;
		}

		static void Unstyle()
		{
			// Reverses what Numbers changed; each step checks state first, so repeated calls every
			// frame change nothing more.
			if (leftText != null && leftText.gameObject.activeSelf) leftText.gameObject.SetActive(false);
			if (countText != null && countText.gameObject.activeSelf) countText.gameObject.SetActive(false);
			if (gridText != null)
			{
				gridText.enabled = true;
				gridText = null;
			}
			if (hiddenLabel != null)
			{
				if (!hiddenLabel.activeSelf) hiddenLabel.SetActive(true);
				hiddenLabel = null;
			}
			searched = false;
			converterPanel.Hide();
		}

		static double Power(in PowerGeneratorComponent gen)
		{
			// Energy produced per 100000 fuel units: 200 generated and 100 used per tick give
			// 200000; a generator using no fuel falls back to 100000, so shown energy equals fuel
			// units.
			if (gen.useFuelPerTick <= 0) return 100000d;
			return 100000d * gen.genEnergyPerTick / gen.useFuelPerTick;
		}

		// Whole units of stored energy come back as burned scrap when the building is picked up.
		[HarmonyPrefix]
		[HarmonyPatch(typeof(PlanetFactory), "TakeBackItemsInEntity")]
		static void Refund(PlanetFactory __instance, Player player, int entityId)
		{
			// Runs before the game takes back the building's items; the partial energy turns into
			// SpentScrap at one per 100000, so 250000 returns 2 and leaves 50000.
			if (player == null || entityId <= 0 || entityId >= __instance.entityPool.Length) return;
			int genId = __instance.entityPool[entityId].powerGenId;
			if (!Incinerator(__instance, genId)) return;
			ref var gen = ref __instance.powerSystem.genPool[genId];
			int count = (int)Math.Min(int.MaxValue, gen.fuelEnergy / 100000L);
			if (count <= 0) return;
			int added = player.TryAddItemToPackage(SpentScrap, count, 0, true, entityId, false);
			gen.fuelEnergy = Math.Max(0L, gen.fuelEnergy - count * 100000L);
			// The pickup popup shows only what the package actually took.
			if (added > 0) UIItemup.Up(SpentScrap, added);
		}

		/// <summary>
		/// Runs before removal, while the entity still names its assembler and generator ids, so
		/// both possible keys are forgotten.
		/// </summary>
		[HarmonyPrefix]
		[HarmonyPatch(typeof(PlanetFactory), "RemoveEntityWithComponents")]
		static void Removed(PlanetFactory __instance, int id)
		{
			if (id <= 0 || id >= __instance.entityPool.Length) return;
			int asm = __instance.entityPool[id].assemblerId, gen = __instance.entityPool[id].powerGenId;
			if (asm > 0) Forget(Key(__instance, asm, false));
			if (gen > 0) Forget(Key(__instance, gen, true));
		}

		static void Forget(long key)
		{
			// Drops the building's last-item record and its ledger entry.
			lastBurned.TryRemove(key, out _);
			Ledger.Remove(key);
		}

		/// <summary>
		/// After a game begins: clears every per-building record, then for each live incinerator
		/// relabels Scrap to SpentScrap in both the stored and the burning fuel and sets the
		/// plugin's fuel use and output rates; with no positive fuel rate configured the generators
		/// keep their loaded values.
		/// </summary>
		[HarmonyPostfix]
		[HarmonyPatch(typeof(GameMain), "Begin")]
		static void Fresh()
		{
			lastBurned.Clear();
			Ledger.Clear();
			var data = GameMain.data;
			if (data?.factories == null || Plugin.UseFuelPerTick <= 0) return;
			for (int i = 0; i < data.factoryCount; i++)
			{
				var power = data.factories[i]?.powerSystem;
				if (power?.genPool == null) continue;
				for (int id = 1; id < power.genCursor; id++)
				{
					ref var gen = ref power.genPool[id];
					if (gen.id != id || gen.fuelMask != Plugin.FuelMask) continue;
					if (gen.fuelId == Scrap) gen.fuelId = SpentScrap;
					if (gen.curFuelId == Scrap) gen.curFuelId = SpentScrap;
					gen.useFuelPerTick = Plugin.UseFuelPerTick;
					gen.genEnergyPerTick = Plugin.GenEnergyPerTick;
				}
			}
		}

		/// <summary>
		/// Fuel button on an incinerator window: burns as much of the held stack as fits instead of
		/// the game's fuel swap; an empty hand does nothing and still blocks the original.
		/// </summary>
		[HarmonyPrefix]
		[HarmonyPatch(typeof(UIPowerGeneratorWindow), "OnFuelButtonClick")]
		static bool Hand(UIPowerGeneratorWindow __instance)
		{
			var player = __instance.player;
			if (__instance.factory == null || player == null || !Incinerator(__instance.factory, __instance.generatorId))
				return true;

			int item = player.inhandItemId;
			int count = player.inhandItemCount;
			if (item <= 0 || count <= 0)
				return false;
			if (!Taken(item, true))
			{
				UIRealtimeTip.Popup(Lang.T("This item cannot be burned"), true, 0);
				return false;
			}
			// Room is what is left below 1000 units; Fits rounds up, so 998 units held and heat
			// 150000 per item give room 200000 and take 2, leaving the tank above 1000.
			long room = (1000 - __instance.factory.powerSystem.genPool[__instance.generatorId].fuelCount) * 100000L;
			int take = Math.Min(count, Fits(room, Plugin.HeatOf(item)));
			if (take <= 0)
			{
				UIRealtimeTip.Popup(Lang.T("The building is full"), true, 0);
				return false;
			}
			int rest = count - take;
			byte inc = 0;
			while (take > 0)
			{
				// Burn takes a byte count, so stacks go in chunks of up to 255; byHand bypasses
				// the full check that the rounded-up take can trip.
				byte burn = (byte)Math.Min(take, 255);
				if (Burn(__instance.factory, __instance.generatorId, item, burn, ref inc, true) <= 0) break;
				take -= burn;
			}
			// Items not taken, plus any chunk left after a failed Burn, stay in hand.
			Spent(player, count, rest + take);
			return false;
		}

		/// <summary>
		/// Shift-click version of Hand for the open generator window: true when it handled the
		/// click, refusals with a popup included, false to leave the transfer to the game;
		/// SpentScrap in hand is never burned here.
		/// </summary>
		static bool BurnHand(Player player)
		{
			var window = UIRoot.instance?.uiGame?.generatorWindow;
			if (window == null || !window.active || window.factory == null || player == null
				|| !Incinerator(window.factory, window.generatorId))
				return false;

			int item = player.inhandItemId;
			int count = player.inhandItemCount;
			if (item <= 0 || count <= 0 || item == SpentScrap)
				return false;
			if (!Taken(item, true))
			{
				UIRealtimeTip.Popup(Lang.T("This item cannot be burned"), true, 0);
				return true;
			}
			long room = (1000 - window.factory.powerSystem.genPool[window.generatorId].fuelCount) * 100000L;
			int take = Math.Min(count, Fits(room, Plugin.HeatOf(item)));
			if (take <= 0)
			{
				UIRealtimeTip.Popup(Lang.T("The building is full"), true, 0);
				return true;
			}
			int rest = count - take;
			byte inc = 0;
			while (take > 0)
			{
				byte burn = (byte)Math.Min(take, 255);
				if (Burn(window.factory, window.generatorId, item, burn, ref inc, true) <= 0) break;
				take -= burn;
			}
			Spent(player, count, rest + take);
			return true;
		}

		// The building's tip shows the last item taken in place of the scrap it is counted as.
		[HarmonyPostfix]
		[HarmonyPatch(typeof(EntityBriefInfo), "SetBriefInfo")]
		static void Tip(EntityBriefInfo __instance, PlanetFactory _factory, int _entityId)
		{
			if (_factory == null || _entityId <= 0 || _entityId >= _factory.entityPool.Length) return;
			int gen = _factory.entityPool[_entityId].powerGenId;
			int asm = _factory.entityPool[_entityId].assemblerId;
			bool burner = Incinerator(_factory, gen);
			if (!burner && !Converter(_factory, asm)) return;
			// Incinerators report SpentScrap and converters Scrap; that entry in both the resource
			// and storage lists moves under the last burned item, keeping its amount, unless no
			// record exists or it is the same item.
			int shown = burner ? SpentScrap : Scrap;
			if (!lastBurned.TryGetValue(Key(_factory, burner ? gen : asm, burner), out int burnt) || burnt <= 0 || burnt == shown)
				return;
			Dictionary<int, int> resource = __instance.resource?.items;
			if (resource != null && resource.TryGetValue(shown, out int amount))
			{
				resource.Remove(shown);
				resource[burnt] = amount;
			}
			Dictionary<int, CountInc> storage = __instance.storage?.items;
			if (storage != null && storage.TryGetValue(shown, out CountInc held))
			{
				storage.Remove(shown);
				storage[burnt] = held;
			}
		}

		// How many items of the given size are needed to fill the room, the last one partly.
		static int Fits(long room, long each)
		{
			if (room <= 0 || each <= 0) return 0;
			// Ceiling division, capped at int.MaxValue: room 250000 with items of 100000 gives 3.
			return (int)Math.Min(int.MaxValue, (room + each - 1) / each);
		}

		static void Spent(Player player, int held, int left)
		{
			// Clears the hand when nothing is left; otherwise keeps left items, with the held
			// increment split by Value.SplitRemainingInc; the transfer sound plays either way.
			if (left <= 0)
			{
				player.SetHandItemId_Unsafe(0);
				player.SetHandItemCount_Unsafe(0);
				player.SetHandItemInc_Unsafe(0);
			}
			else
			{
				player.SetHandItemCount_Unsafe(left);
				player.SetHandItemInc_Unsafe(Value.SplitRemainingInc(held, player.inhandItemInc, left));
			}
			VFAudio.Create("transfer-item", null, Vector3.zero, true, 0, -1, -1L);
		}

		/// <summary>
		/// Feeds the held stack to the open converter, limited to count when it is between 1 and
		/// the held amount and to what fits in a few recipe cycles; true when handled, false to let
		/// the game act, and Scrap itself is left to the game.
		/// </summary>
		static bool FeedHand(Player player, int count)
		{
			var window = UIRoot.instance?.uiGame?.assemblerWindow;
			if (window == null || !window.active || window.factory == null || player == null
				|| !Converter(window.factory, window.assemblerId))
				return false;

			int item = player.inhandItemId;
			int held = player.inhandItemCount;
			if (item <= 0 || held <= 0 || item == Scrap)
				return false;
			if (!Taken(item))
			{
				UIRealtimeTip.Popup(Lang.T("This item cannot be burned"), true, 0);
				return true;
			}
			ref var asm = ref window.factory.factorySystem.assemblerPool[window.assemblerId];
			// At least two cycles: speedOverride 1 and timeSpend 120 give 1*180/120+1 = 2.
			int cycles = Math.Max(2, asm.speedOverride * 180 / Math.Max(1, asm.recipeExecuteData.timeSpend) + 1);
			// Room is need per cycle times cycles minus what is served: need 50, 2 cycles, served
			// 30 leave 70, so items worth 20 points allow Fits(70, 20) = 4.
			long room = (long)asm.recipeExecuteData.requireCounts[0] * cycles - asm.served[0];
			int take = Math.Min(count <= 0 || count > held ? held : count, Fits(room, Plugin.PointsOf(item)));
			int rest = take;
			if (take <= 0)
			{
				UIRealtimeTip.Popup(Lang.T("The building is full"), true, 0);
				return true;
			}
			byte inc = 0;
			while (rest > 0)
			{
				byte feed = (byte)Math.Min(rest, 255);
				if (Feed(window.factory, window.assemblerId, item, feed, ref inc) <= 0) break;
				rest -= feed;
			}
			// held - take + rest keeps both the untaken items and any chunk Feed refused.
			Spent(player, held, held - take + rest);
			// Refreshes the slot so Serving redraws the last fed item.
			window.SyncServingStorage();
			return true;
		}

		// Quick fill puts one item at a time, from the hand or the last fitting package slot.
		[HarmonyPrefix]
		[HarmonyPatch(typeof(PlanetFactory), "EntityFastFillIn")]
		static bool Fill(PlanetFactory __instance, int entityId, bool fromPackage, ref ItemBundle itemBundle)
		{
			// Invalid or stale entity ids go to the game.
			if (entityId <= 0 || entityId >= __instance.entityPool.Length || __instance.entityPool[entityId].id != entityId)
				return true;
			int asm = __instance.entityPool[entityId].assemblerId, gen = __instance.entityPool[entityId].powerGenId;
			bool converter = Converter(__instance, asm);
			if (!converter && !Incinerator(__instance, gen)) return true;

			// From here the game's fill is always skipped and the caller gets the shared bundle,
			// empty unless one item goes in.
			filled.Clear();
			itemBundle = filled;
			var player = __instance.gameData?.mainPlayer;
			if (player == null) return false;
			// A converter is open while its first need is still Scrap, an incinerator while it
			// holds under 1000 units.
			bool open = converter
				? __instance.factorySystem.assemblerPool[asm].needs[0] == Scrap
				: __instance.powerSystem.genPool[gen].fuelCount < 1000;
			if (!open) return false;

			int item = 0;
			if (!fromPackage)
			{
				int held = player.inhandItemCount;
				if (held <= 0 || !Taken(player.inhandItemId, !converter)) return false;
				item = player.inhandItemId;
				int left = held - 1;
				if (left <= 0)
				{
					player.SetHandItemId_Unsafe(0);
					player.SetHandItemCount_Unsafe(0);
					player.SetHandItemInc_Unsafe(0);
				}
				else
				{
					player.SetHandItemCount_Unsafe(left);
					player.SetHandItemInc_Unsafe(Value.SplitRemainingInc(held, player.inhandItemInc, left));
				}
			}
			else
			{
				var grids = player.package.grids;
				// Slots are scanned from last to first, taking one item from the first fitting
				// slot; a slot yielding other than 1 item is passed over, and the taken item's
				// increment is not used.
				for (int i = player.package.size - 1; i >= 0 && item == 0; i--)
				{
					if (grids[i].count > 0 && Taken(grids[i].itemId, !converter))
					{
						int id = grids[i].itemId, count = 1;
						player.package.TakeItemFromGrid(i, ref id, ref count, out int inc);
						if (count == 1) item = id;
					}
				}
				if (item == 0) return false;
			}
			byte remainInc = 0;
			if (converter)
				Feed(__instance, asm, item, 1, ref remainInc);
			else
				Burn(__instance, gen, item, 1, ref remainInc, true);
			filled.Alter(item, 1);
			return false;
		}

		[HarmonyPrefix]
		[HarmonyPatch(typeof(UIStorageGrid), "HandPut")]
		static bool PutOnSlot(UIStorageGrid __instance, Player player, int count)
		{
			var window = UIRoot.instance?.uiGame?.assemblerWindow;
			return window == null || __instance != window.servingBox || !FeedHand(player, count);
		}

		// Shift + click with an item in hand: the stack goes into the open converter or incinerator.
		[HarmonyPostfix]
		[HarmonyPatch(typeof(Player), "IntendToTransferItems")]
		static void Sent(Player __instance)
		{
			// Runs after the game's own transfer intent; the hand goes to an open converter first,
			// and an open incinerator is tried only when FeedHand does not handle it.
			if (!ShiftClickBurn) return;
			if (!FeedHand(__instance, 0))
				BurnHand(__instance);
		}
	}
}
