/*
 * Keeps a running tally of burned items per building key: for each item id, a count and a points
 * total. The building map is concurrent; each building's inner dictionary is locked on itself for
 * every read or write. Read returns sorted copies, Remove drops one building and Clear drops all.
 */
namespace TrashStation
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;

    public static class Ledger
    {
        public sealed class Line
        {
            public long Count;
            public long Points;
        }

        static readonly ConcurrentDictionary<long, Dictionary<int, Line>> books = new ConcurrentDictionary<long, Dictionary<int, Line>>();

        /// <summary>
        /// Points grow by each times count: three items worth 40 each add 120.
        /// </summary>
        public static void Add(long building, int item, int count, long each)
        {
            var book = books.GetOrAdd(building, _ => new Dictionary<int, Line>());
            lock (book)
            {
                if (!book.TryGetValue(item, out var line))
                {
                    book[item] = line = new Line();
                }

                line.Count += count;
                line.Points += each * count;
            }
        }

        /// <summary>
        /// Copies rows under the lock so the caller can use them freely, then sorts by points,
        /// highest first, outside it.
        /// </summary>
        public static List<KeyValuePair<int, Line>> Read(long building)
        {
            var rows = new List<KeyValuePair<int, Line>>();
            if (!books.TryGetValue(building, out var book))
            {
                return rows;
            }

            lock (book)
            {
                foreach (var line in book)
                {
                    rows.Add(new KeyValuePair<int, Line>(line.Key, new Line { Count = line.Value.Count, Points = line.Value.Points }));
                }
            }

            rows.Sort((a, b) => b.Value.Points.CompareTo(a.Value.Points));
            return rows;
        }

        public static void Remove(long building)
        {
            books.TryRemove(building, out _);
        }

        public static void Clear()
        {
            books.Clear();
        }
    }
}
