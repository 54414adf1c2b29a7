namespace TrashStation
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// Pure rules for item points, generator fuel, number formats and free layout slots.
    /// </summary>
    public static class Value
    {
        // The Dark Fog items the converter makes, in recipe order.
        public static readonly int[] Outputs = { 5206, 5201, 5202, 5203, 5204, 5205 };

        // Raw resources: no recipe changes these.
        public static readonly IReadOnlyDictionary<int, double> FixedCosts = new Dictionary<int, double>
        {
            [1000] = 1, [1001] = 1, [1002] = 1, [1003] = 1, [1004] = 1, [1005] = 1, [1006] = 1, [1007] = 1,
            [1030] = 1, [1031] = 1, [1120] = 1,
            [1121] = 2, [1011] = 2, [1012] = 2, [1013] = 2, [1014] = 2, [1015] = 2, [1117] = 2,
            [1016] = 3,
            [1208] = 5,
            [5206] = 20, [5201] = 50, [5202] = 100, [5203] = 200, [5204] = 500, [5205] = 1000,
        };

        public sealed class Recipe
        {
            public int[] In, InN, Out, OutN;
        }

        public static Dictionary<int, double> Costs(IReadOnlyList<Recipe> recipes, IReadOnlyDictionary<int, double> fixedCosts)
        {
            var costs = new Dictionary<int, double>();
            foreach (var cost in fixedCosts)
            {
                costs[cost.Key] = cost.Value;
            }

            // Capped at one pass per recipe, so a recipe that gives back its own input cannot
            // lower a cost forever.
            for (var pass = 0; pass < recipes.Count; pass++)
            {
                var lowered = false;
                foreach (var recipe in recipes)
                {
                    double input = 0;
                    var priced = true;
                    for (var i = 0; i < recipe.In.Length && priced; i++)
                    {
                        priced = costs.TryGetValue(recipe.In[i], out var each);
                        input += each * recipe.InN[i];
                    }

                    long made = 0;
                    foreach (var n in recipe.OutN)
                    {
                        made += n;
                    }

                    if (!priced || made <= 0)
                    {
                        continue;
                    }

                    var unit = input / made;
                    foreach (var item in recipe.Out)
                    {
                        if (!fixedCosts.ContainsKey(item) && (!costs.TryGetValue(item, out var old) || unit < old))
                        {
                            costs[item] = unit;
                            lowered = true;
                        }
                    }
                }

                if (!lowered)
                {
                    break;
                }
            }

            return costs;
        }

        public static int Points(double cost, long heatValue)
        {
            // A point for each 100 kJ of fuel; anything worth something is worth at least 1.
            var points = Math.Max(Math.Round(cost, MidpointRounding.AwayFromZero), heatValue / 100000);
            if (cost > 0 || heatValue > 0)
            {
                points = Math.Max(points, 1);
            }

            return (int)Math.Max(0, Math.Min(int.MaxValue, points));
        }

        public static int Price(int item) => Points(FixedCosts[item], 0);

        public static long Heat(int points) => points * 100000L;

        public static int Level(int points) => points >= 100000 ? 4 : points >= 10000 ? 3 : points >= 1000 ? 2 : points >= 100 ? 1 : 0;

        /// <summary>
        /// Fuel is counted in units of 100 kJ. The generator reads fuelInc / fuelCount as the
        /// fuel's level, so each unit added to fuelCount brings the level into fuelInc.
        /// </summary>
        public static void MergeFuel(short fuelCount, short fuelInc, long fuelEnergy, long heat, byte count, int level,
            out short newCount, out short newInc, out long newEnergy)
        {
            // Split the total, not each item, so 2 items of 150 kJ make 3 whole units.
            var total = heat * count;
            var units = total / 100000;
            // Units past short.MaxValue keep their joules in fuelEnergy.
            var added = Math.Min(units, short.MaxValue - fuelCount);
            newCount = (short)(fuelCount + added);
            newInc = (short)Math.Min(short.MaxValue, fuelInc + added * level);
            newEnergy = fuelEnergy + total - added * 100000;
        }

        public static int SplitRemainingInc(int held, int inc, int left)
        {
            // long, since inc times left can pass int.MaxValue.
            return held <= 0 ? 0 : (int)((long)inc * left / held);
        }

        static readonly string[] EnergyUnits = { " J", " kJ", " MJ", " GJ", " TJ", " PJ" };
        static readonly string[] ShortUnits = { "", "k", "M", "G", "T" };

        public static string Energy(double joules) => Scaled(joules, EnergyUnits);

        public static string Short(long n) => Scaled(n, ShortUnits);

        static string Scaled(double value, string[] units)
        {
            var v = Math.Abs(value);
            for (var u = 0; ; u++, v /= 1000)
            {
                // Three significant digits. A value that rounds up to 1000 moves to the next
                // unit, so 999999 J reads "1 MJ".
                var rounded = Math.Round(v, v < 10 ? 2 : v < 100 ? 1 : 0, MidpointRounding.AwayFromZero);
                if (rounded < 1000 || u == units.Length - 1)
                {
                    return (value < 0 && rounded > 0 ? "-" : "") + rounded.ToString("0.##", CultureInfo.InvariantCulture) + units[u];
                }
            }
        }

        public static int Cell(HashSet<int> taken, int tab, int rows, int columns)
        {
            for (var row = 1; row <= rows; row++)
            {
                for (var column = 1; column <= columns; column++)
                {
                    var cell = tab * 1000 + row * 100 + column;
                    if (!taken.Contains(cell))
                    {
                        return cell;
                    }
                }
            }

            return 0;
        }

        public static int Slot(HashSet<int> taken, int[] rows)
        {
            foreach (var row in rows)
            {
                for (var column = 1; row >= 1 && column <= 10; column++)
                {
                    var key = row * 100 + column;
                    if (!taken.Contains(key))
                    {
                        return key;
                    }
                }
            }

            return 0;
        }
    }
}
