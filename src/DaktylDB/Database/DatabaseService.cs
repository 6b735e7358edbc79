using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DaktylDB.DatabaseIndex;
using DaktylDB.PointsClusterization;
using DaktylDB.Utils;
using Newtonsoft.Json;

namespace DaktylDB.Database
{
    /// <summary>
    /// Keeps people and their fingerprints in a JSON file in the current working directory, read
    /// on first use and rewritten on each change, and their codes in the index chosen by
    /// <see cref="DaktylDB.Constants.INDEXER_ID"/>.
    /// </summary>
    public static class DatabaseService
    {
        public const string DATABASE_FILE_NAME = "database.json";

        /// <summary>Codes each index benchmark inserts, searches or removes.</summary>
        public const int BENCH_CODES_COUNT = 300;
        /// <summary>Benchmark codes are indexed from this ID on, above any stored print's ID.</summary>
        public const long BENCH_FIRST_ID = 1000000000;
        private const int BENCH_RANDOM_SEED = 42;
        private const int BENCH_POINTS_PER_CODE = 20;
        private const int BENCH_IMAGE_SIZE = 300;

        private class Store
        {
            public List<Person> persons = new List<Person>();
            public List<Fingerprint> fingerprints = new List<Fingerprint>();
        }

        private static Store store = loadStore();
        private static IIndexer indexer = createIndexer();

        private static Store loadStore()
        {
            if (!File.Exists(DATABASE_FILE_NAME))
            {
                return new Store();
            }
            return JsonConvert.DeserializeObject<Store>(File.ReadAllText(DATABASE_FILE_NAME));
        }

        private static void saveStore()
        {
            File.WriteAllText(DATABASE_FILE_NAME, JsonConvert.SerializeObject(store));
        }

        private static IIndexer createIndexer()
        {
            switch (DaktylDB.Constants.INDEXER_ID)
            {
                case ArrayIndexer.INDEXER_ID:
                    return new ArrayIndexer();
                case DividedFilesDoubleIndexIndexer.INDEXER_ID:
                    return new DividedFilesDoubleIndexIndexer();
                default:
                    throw new InvalidOperationException("Unknown indexer ID " + DaktylDB.Constants.INDEXER_ID);
            }
        }

        /// <summary>
        /// Stores the person under the next free ID (1 for the first) and returns it.
        /// </summary>
        public static long insert(Person p)
        {
            p.ID = store.persons.Count > 0 ? store.persons.Max(o => o.ID) + 1 : 1;
            store.persons.Add(p);
            saveStore();
            return p.ID;
        }

        /// <summary>
        /// Stores the fingerprint under its own new ID, linked to the person, and indexes its code.
        /// </summary>
        public static void insert(Fingerprint fp, Person p)
        {
            fp.ID = store.fingerprints.Count > 0 ? store.fingerprints.Max(o => o.ID) + 1 : 1;
            fp.personID = p.ID;
            store.fingerprints.Add(fp);
            saveStore();
            indexer.add(fp.code, fp.ID);
        }

        public static List<Person> search(long[] ids)
        {
            return store.persons.Where(p => ids.Contains(p.ID)).ToList();
        }

        public static List<Person> search(string name)
        {
            return store.persons.Where(p => p.name == name).ToList();
        }

        /// <summary>
        /// The people owning a stored print that the index offers as a candidate and whose code
        /// matches at least CODE_SIMILARITY_LIMIT per mille. Index IDs with no stored print, such
        /// as benchmark entries, are skipped.
        /// </summary>
        public static List<Person> search(Fingerprint fp)
        {
            List<Person> result = new List<Person>();
            foreach (long id in indexer.search(fp.code).Distinct())
            {
                Fingerprint stored = store.fingerprints.Find(o => o.ID == id);
                if (stored == null || FPPointsCode.matchRate(fp.code, stored.code) < DaktylDB.Constants.CODE_SIMILARITY_LIMIT)
                {
                    continue;
                }
                Person person = store.persons.Find(o => o.ID == stored.personID);
                if (person != null && !result.Contains(person))
                {
                    result.Add(person);
                }
            }
            return result;
        }

        public static void update(Person p)
        {
            store.persons.Find(o => o.ID == p.ID).name = p.name;
            saveStore();
        }

        public static void delete(Person p)
        {
            store.persons.RemoveAll(o => o.ID == p.ID);
            saveStore();
        }

        /// <summary>
        /// Removes the person's fingerprints from the store and their codes from the index.
        /// </summary>
        public static void deleteFingersByPersonID(long personID)
        {
            foreach (Fingerprint fp in store.fingerprints.Where(o => o.personID == personID))
            {
                indexer.remove(fp.code, fp.ID);
            }
            store.fingerprints.RemoveAll(o => o.personID == personID);
            saveStore();
        }

        public static void insertBench(StreamWriter sw)
        {
            runBench(sw, "insert", "inserted count;elapsed ms", (code, id) =>
            {
                indexer.add(code, id);
                return "";
            });
        }

        public static void searchBench(StreamWriter sw)
        {
            runBench(sw, "search", "searched count;elapsed ms;candidates", (code, id) => ";" + indexer.search(code).Length);
        }

        public static void removeBench(StreamWriter sw)
        {
            runBench(sw, "remove", "removed count;elapsed ms", (code, id) =>
            {
                indexer.remove(code, id);
                return "";
            });
        }

        /// <summary>
        /// Runs the operation on BENCH_CODES_COUNT generated codes under the benchmark IDs and
        /// writes one "count;elapsed ms" row (and what the operation returns) after each. The
        /// codes come from a seeded Random, so every benchmark gets the same codes.
        /// </summary>
        private static void runBench(StreamWriter sw, string operation, string header, Func<FPPointsCode, long, string> operate)
        {
            Random random = new Random(BENCH_RANDOM_SEED);
            IClusterizer clusterizer = new Clusterizer();
            List<FPPointsCode> codes = new List<FPPointsCode>(BENCH_CODES_COUNT);
            for (int i = 0; i < BENCH_CODES_COUNT; i++)
            {
                List<FPPoint> points = new List<FPPoint>(BENCH_POINTS_PER_CODE);
                for (int j = 0; j < BENCH_POINTS_PER_CODE; j++)
                {
                    int x = random.Next(BENCH_IMAGE_SIZE);
                    int y = random.Next(BENCH_IMAGE_SIZE);
                    points.Add(new FPPoint(x, y, new DirectionVector(x, y, x + random.Next(-10, 11), y + random.Next(-10, 11))));
                }
                FPPointsCode code = new FPPointsCode();
                foreach (FPCluster cluster in clusterizer.createClusters(points))
                {
                    code.addCluster(cluster);
                }
                codes.Add(code);
            }

            sw.WriteLine(header);
            Stopwatch stopwatch = Stopwatch.StartNew();
            for (int i = 0; i < codes.Count; i++)
            {
                string result = operate(codes[i], BENCH_FIRST_ID + i);
                sw.WriteLine((i + 1) + ";" + stopwatch.ElapsedMilliseconds + result);
            }
            SimpleLogger.print("-> Index " + operation + " bench: OK (" + codes.Count + " codes in " + stopwatch.ElapsedMilliseconds + "ms)", false);
        }
    }
}
