/*
 * Checks static helpers of Value and Tech against fixed inputs with known results: recipe costs,
 * point and level scales, fuel merging under short caps, energy and number text, first-free cell
 * and slot picks, and tech creation with nothing to build on. The tests share no state except the
 * current culture, which one test changes and then restores.
 */
namespace TrashStation.Tests
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Xunit;

    public class ValueTests
    {
        /// <summary>
        /// Builds a recipe from parallel arrays: In[i] is needed InN[i] times and Out[i] is made
        /// OutN[i] times, as the asserts below bear out (11 costs 2 × 3 = 6).
        /// </summary>
        static Value.Recipe R(int[] @in, int[] inN, int[] @out, int[] outN) => new Value.Recipe { In = @in, InN = inN, Out = @out, OutN = outN };

        [Fact]
        public void CostsFollowChainsKeepFixedCostsAndEndLoops()
        {
            var fixedCosts = new Dictionary<int, double> { [1] = 2, [2] = 3, [9] = 1 };
            var costs = Value.Costs(new List<Value.Recipe>
            {
                // Listed last-first, so the chain needs more than one pass.
                R(new[] { 10 }, new[] { 2 }, new[] { 11 }, new[] { 1 }),
                R(new[] { 1, 2 }, new[] { 2, 1 }, new[] { 10 }, new[] { 2 }),
                R(new[] { 2 }, new[] { 1 }, new[] { 10 }, new[] { 1 }),
                R(new[] { 1 }, new[] { 1 }, new[] { 9 }, new[] { 5 }),
                R(new[] { 1, 99 }, new[] { 1, 1 }, new[] { 12 }, new[] { 1 }),
            }, fixedCosts);
            Assert.Equal(3, costs[10]);     // cheaper than (2*2 + 3) / 2
            Assert.Equal(6, costs[11]);     // follows the lowered input
            // Item 9 has a fixed cost of 1, so the recipe that makes five of it from one item 1 (2
            // / 5 = 0.4) does not replace that cost.
            Assert.Equal(1, costs[9]);
            // Item 99 has no cost, so item 12 gets no entry at all rather than a partial cost.
            Assert.False(costs.ContainsKey(12));

            // A recipe that doubles its own input would halve the cost forever without the pass cap.
            var loop = Value.Costs(new List<Value.Recipe>
            {
                R(new[] { 1 }, new[] { 1 }, new[] { 5 }, new[] { 1 }),
                R(new[] { 5 }, new[] { 1 }, new[] { 5 }, new[] { 2 }),
            }, fixedCosts);
            // Item 5 starts at 2 from item 1, and each pass halves it (2 → 1 → 0.5). The range
            // allows for whichever pass stops it.
            Assert.InRange(loop[5], 0.5, 1);
        }

        [Fact]
        public void PointsAndLevels()
        {
            // Fractions round up (2.6 → 3, 0.2 → 1), and a non-zero second argument lifts even a
            // zero value to 1.
            Assert.Equal(3, Value.Points(2.6, 0));
            Assert.Equal(4, Value.Points(3, 450000));
            Assert.Equal(1, Value.Points(0.2, 0));
            Assert.Equal(1, Value.Points(0, 1));
            Assert.Equal(0, Value.Points(0, 0));
            Assert.Equal(int.MaxValue, Value.Points(1e12, 0));
            Assert.Equal(1000, Value.Price(5205));
            Assert.Equal(214748364700000L, Value.Heat(int.MaxValue));
            // Level rises by one at each power of ten from 100, with 99 still at 0.
            Assert.Equal(new[] { 0, 1, 1, 2, 2, 3, 3, 4 },
                new[] { 99, 100, 999, 1000, 9999, 10000, 99999, 100000 }.Select(Value.Level));
        }

        [Fact]
        public void FuelMergesInUnitsUpToTheShortCap()
        {
            // 3 × 150 kJ = 4 units and 50 kJ over, each unit at level 2.
            Value.MergeFuel(10, 0, 5, 150000, 3, 2, out short count, out short inc, out long energy);
            // Four units from 450 kJ makes a unit 100 kJ. The 5 J already held joins the 50 kJ
            // left over, giving 50005, and inc gains 4 × 2.
            Assert.Equal((14, 8, 50005L), (count, inc, energy));

            // 15 units but room for 7: the other 8 stay as energy.
            Value.MergeFuel(32760, 100, 0, 300000, 5, 1, out count, out inc, out energy);
            // Room is 32767 − 32760 = 7, so inc gains 7 × 1 and 8 × 100 kJ remain.
            Assert.Equal((32767, 107, 800000L), (count, inc, energy));

            // 25500 units at level 4 would add 102000 to 32000, which is past the short range.
            Value.MergeFuel(0, 32000, 0, 10000000, 255, 4, out _, out inc, out _);
            Assert.Equal(short.MaxValue, inc);

            // The results fit the third times the second over the first, rounded down: 3 × 7 / 10
            // = 2.1 → 2. The second case has a product past int range, and the third gives 0 when
            // the first is 0.
            Assert.Equal(2, Value.SplitRemainingInc(10, 7, 3));
            Assert.Equal(50000, Value.SplitRemainingInc(100000, 100000, 50000));
            Assert.Equal(0, Value.SplitRemainingInc(0, 5, 3));
        }

        [Fact]
        public void EnergyAndShortFormats()
        {
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");     // a decimal comma must not leak in
            try
            {
                Assert.Equal("80 kJ", Value.Energy(80000));
                Assert.Equal("6.67 MJ", Value.Energy(6666667));
                Assert.Equal("999 J", Value.Energy(999));
                Assert.Equal("0 J", Value.Energy(0));
                // The result is rounded to three significant digits, and a rounding that reaches
                // 1000 moves up a unit, so 999999 gives 1 MJ.
                Assert.Equal("1 MJ", Value.Energy(999999));
                Assert.Equal("999", Value.Short(999));
                Assert.Equal("1k", Value.Short(1000));
                Assert.Equal("1.23k", Value.Short(1234));
                Assert.Equal("12.3M", Value.Short(12345678));
                Assert.Equal("-1.23k", Value.Short(-1234));
                Assert.Equal("1M", Value.Short(999999));
            }
            finally
            {
                // This is restored in finally so that a failing assert cannot leave de-DE set for
                // later tests on this thread.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void CellsAndSlotsTakeTheFirstFree()
        {
            var cells = new HashSet<int> { 2101, 2102, 2103 };
            Assert.Equal(2201, Value.Cell(cells, 2, 2, 3));
            cells.UnionWith(new[] { 2201, 2202, 2203 });
            // A result of 0 means no free cell is left.
            Assert.Equal(0, Value.Cell(cells, 2, 2, 3));

            var keys = new HashSet<int>(Enumerable.Range(301, 10));
            Assert.Equal(101, Value.Slot(keys, new[] { 0, 3, 1 }));
            keys.UnionWith(Enumerable.Range(101, 10));
            Assert.Equal(0, Value.Slot(keys, new[] { -1, 3, 1 }));
        }

        [Fact]
        public void TechWithoutTreeOrPrerequisite()
        {
            Tech.Layout(new TechProto[0], out var left, out var right, out var y);
            Assert.Equal((0f, 0f, 0f), (left, right, y));
            // With 99999 in the first list and an empty second list, the new tech has null Items
            // and zero HashNeeded.
            var tech = Tech.New(1, "a", "b", "c", new[] { 99999 }, new int[0], default);
            Assert.Equal((null, 0L), (tech.Items, tech.HashNeeded));
        }
    }
}
