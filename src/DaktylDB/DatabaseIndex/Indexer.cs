/*
 * Maps each cell of a fingerprint code grid, together with that cell's value, to the list of
 * fingerprint ids stored under it, and answers queries by intersecting those lists. ArrayIndexer
 * forwards add, remove and search to the static Index. Index keeps one in-memory table, which its
 * static constructor loads from arrayIndex.indx in the current directory, and it writes the whole
 * table back to that file after every add or remove. A search widens each cell's value into a
 * tolerance window and keeps only the ids present in every window. DividedFilesDoubleIndexIndexer
 * passes the same three calls straight to DividedFilesDoubleIndex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DaktylDB.Utils;

namespace DaktylDB.DatabaseIndex
{
    /// <summary>
    /// PART_ENTRY_SIZE and VALUES_COUNT are const, but the other values are static readonly fields
    /// set in declaration order. An initializer that reads a field declared below it sees that
    /// field's default value.
    /// </summary>
    public static class Constants
    {
        public const int PART_ENTRY_SIZE = 60;
        public static readonly int ARRAY_INDEXER_MIN_VALUE = 1;
        public static readonly int INDEX_SEARCH_VALUE_TOLERANCE_DOWN =20;
        public static readonly int INDEX_SEARCH_VALUE_TOLERANCE_UP = 20;
        public static readonly int INDEX_SEARCH_VALUE_TOLERANCE_FROM_TOP = 256;
        /// <summary>
        /// Because VALUES_COUNT is a const, this reads 256 rather than a default value, so the
        /// result is 256 - 256 = 0.
        /// </summary>
        public static readonly int INDEX_SEARCH_VALUE_MIN = VALUES_COUNT - INDEX_SEARCH_VALUE_TOLERANCE_FROM_TOP;
        public static readonly String PARTS_NAME_PREFIX = "index_part_";
        public static readonly String PARTS_DIR = "index_parts";

        public static readonly int COPY_BUFFER_SIZE = 1024;

        public static readonly int VALUE_TYPES_COUNT = 100;
        public const int VALUES_COUNT = 256;
        /// <summary>
        /// Ten slots per possible value: 10 * 256 = 2560.
        /// </summary>
        public static readonly int PART_POSITIONS_BLOCK_SIZE = 10 * VALUES_COUNT;
        public static readonly int THREADS_COUNT = 2;

        public static readonly bool USE_MULTITHREAD = false;
    }

    static class Index
    {
        [Serializable]
        private class IndexStore
        {
            /// <summary>
            /// The first dimension is the mixed cell coordinate and the second is the cell value; a
            /// null entry means no id has ever been added for that pair.
            /// </summary>
            public List<long>[,] index;

            public IndexStore()
            {
                index = new List<long>[256, 256];
            }
        }

        static private IndexStore indexStore;

        /// <summary>
        /// Runs once before Index is first used. If arrayIndex.indx is absent from the current
        /// directory, the table starts empty at 256 by 256; otherwise the file's contents replace
        /// it.
        /// </summary>
        static Index()
        {
            DirectoryInfo di = new DirectoryInfo(Directory.GetCurrentDirectory());
            FileInfo[] files = di.GetFiles(ArrayIndexer.INDEX_FILE_NAME);
            if (files == null || files.Length < 1)
            {
                indexStore = new IndexStore();
            }
            else
            {
                using (FileStream fileStream = files[0].OpenRead())
                using (BinaryReader reader = new BinaryReader(fileStream))
                {
                    indexStore = readIndexStore(reader);
                }
            }
        }

        /// <summary>
        /// Reads the layout that writeIndexStore produces: row and column counts as Int32, then,
        /// row by row, an Int32 count for each cell followed by that many Int64 ids. A negative
        /// count leaves the cell null, matching the -1 the writer emits, so null cells and empty
        /// lists stay distinct across a round trip. The table takes the file's dimensions, not 256
        /// by 256.
        /// </summary>
        private static IndexStore readIndexStore(BinaryReader reader)
        {
            IndexStore store = new IndexStore();
            int rows = reader.ReadInt32();
            int columns = reader.ReadInt32();
            store.index = new List<long>[rows, columns];
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < columns; j++)
                {
                    int count = reader.ReadInt32();
                    if (count < 0)
                        continue;
                    List<long> ids = new List<long>(count);
                    for (int k = 0; k < count; k++)
                    {
                        ids.Add(reader.ReadInt64());
                    }
                    store.index[i, j] = ids;
                }
            }
            return store;
        }

        private static void writeIndexStore(BinaryWriter writer)
        {
            int rows = indexStore.index.GetLength(0);
            int columns = indexStore.index.GetLength(1);
            writer.Write(rows);
            writer.Write(columns);
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < columns; j++)
                {
                    List<long> ids = indexStore.index[i, j];
                    if (ids == null)
                    {
                        writer.Write(-1);
                        continue;
                    }
                    writer.Write(ids.Count);
                    foreach (long id in ids)
                    {
                        writer.Write(id);
                    }
                }
            }
        }

        /// <summary>
        /// Called after each change so that the file mirrors memory; FileShare.Read lets other
        /// readers keep the file open while it is written.
        /// </summary>
        private static void actualizeIndexFile()
        {
            using (Stream fileStream = new FileStream(ArrayIndexer.INDEX_FILE_NAME, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
            using (BinaryWriter writer = new BinaryWriter(fileStream))
            {
                writeIndexStore(writer);
            }
        }

        /// <summary>
        /// For a 16 by 16 code, cell (2, 3) gives coordMix 2 * 16 + 3 = 35, and with value 90 the
        /// id is appended to index[35, 90]. Both coordMix and value must lie inside the table's
        /// dimensions, or an IndexOutOfRangeException is thrown before the file is written. Adding
        /// the same id twice stores it twice.
        /// </summary>
        public static void add(FPPointsCode code, long fpID)
        {
            int codeWidth = code.codeArray.GetLength(0);
            for (int i = 0; i < code.codeArray.GetLength(0); i++)
            {
                for (int j = 0; j < code.codeArray.GetLength(1); j++)
                {
                    int coordMix = (i * codeWidth + j);
                    int value = code.codeArray[i, j];
                    if (indexStore.index[coordMix, value] == null)
                    {
                        indexStore.index[coordMix, value] = new List<long>();
                    }
                    indexStore.index[coordMix, value].Add(fpID);
                }
            }
            actualizeIndexFile();
        }

        /// <summary>
        /// Every cell is scanned and every copy of the id is removed; cells that become empty stay
        /// as empty lists rather than null.
        /// </summary>
        public static void remove(long fpID)
        {
            for (int i = 0; i < indexStore.index.GetLength(0); i++)
            {
                for (int j = 0; j < indexStore.index.GetLength(1); j++)
                {
                    if (indexStore.index[i, j] == null)
                        continue;
                    indexStore.index[i, j].RemoveAll(delegate(long id) { return id == fpID; });
                }
            }

            actualizeIndexFile();
        }

        /// <summary>
        /// Collects the ids stored under values from value - 20 up to value + 19, clipped to 0 and
        /// to the column count. For value 10 the loop covers 0 to 29; for value 250 it covers 230
        /// to 255. An id stored under several values in the window appears once per value.
        /// </summary>
        public static List<long> search(int coordMix, int value)
        {
            List<long> list = new List<long>();
            int min = Math.Max(value - Constants.INDEX_SEARCH_VALUE_TOLERANCE_DOWN, 0);
            int max = Math.Min(indexStore.index.GetLength(1), value + Constants.INDEX_SEARCH_VALUE_TOLERANCE_UP);
            for (int i = min; i < max; i++)
            {
            
                if (indexStore.index[coordMix, i] == null)
                    continue;
                list.AddRange(indexStore.index[coordMix, i]);
            }
            return list;
        }

        /// <summary>
        /// Copies the reader's remaining stream into one array in 4096-byte chunks, stopping when
        /// Read returns 0.
        /// </summary>
        public static byte[] ReadAllBytes(this BinaryReader reader)
        {
            const int bufferSize = 4096;
            using (var ms = new MemoryStream())
            {
                byte[] buffer = new byte[bufferSize];
                int count;
                while ((count = reader.Read(buffer, 0, buffer.Length)) != 0)
                    ms.Write(buffer, 0, count);
                return ms.ToArray();
            }
        }
    }


    public class ArrayIndexer : IIndexer
    {
        
        public const int INDEXER_ID = 1;
        public const string INDEX_FILE_NAME = "arrayIndex.indx";

        public void add(FPPointsCode code, long fpID)
        {
            Index.add(code, fpID);
        }
        
        /// <summary>
        /// The code argument is not consulted; removal is by id across the whole table.
        /// </summary>
        public void remove(FPPointsCode code, long fpID)
        {
            Index.remove(fpID);
        }

        /// <summary>
        /// Cells with a value below 1 are skipped. The window list of the first counted cell seeds
        /// the result, and each later cell narrows it via Intersect, which also drops duplicate
        /// ids. The result therefore holds the ids found in the window of every counted cell, and
        /// it may be empty. A code with no counted cell throws FingerprintTooSmallException.
        /// </summary>
        public long[] search(FPPointsCode code)
        {
            List<long> resultList = null;
            int foundCount = 0;
            for (int i = 0; i < code.codeArray.GetLength(0); i++)
            {
                int codeWidth = code.codeArray.GetLength(0);
                for (int j = 0; j < code.codeArray.GetLength(1); j++)
                {
                    // coordMix is computed the same way as in Index.add, so each cell looks up the
                    // same row it was stored under.
                    int coordMix = (i * codeWidth + j);
                    int value = code.codeArray[i, j];
                    if (value < Constants.ARRAY_INDEXER_MIN_VALUE)
                        continue;
                    if (resultList == null)
                    {
                        resultList = Index.search(coordMix, value);
                    }
                    else
                    {
                        List<long> newList = Index.search(coordMix, value);
                        resultList = resultList.Intersect(newList).ToList();
                    }
                    foundCount++;
                }
            }

            if (foundCount < 1)
            {
                throw new Exceptions.FingerprintTooSmallException("There is not enough points in given sample");
            }
            return resultList.ToArray();
        }
    }

    /* Double indexer serving as bridge for divided file index*/
    public class DividedFilesDoubleIndexIndexer : IIndexer
    {

        public const int INDEXER_ID = 2;

        /// <summary>
        /// Each of the three calls forwards unchanged to DividedFilesDoubleIndex, and this class
        /// keeps no state of its own.
        /// </summary>
        public void add(FPPointsCode code, long fpID)
        {
            DividedFilesDoubleIndex.add(code, fpID); 
        }

        public void remove(FPPointsCode code, long fpID)
        {
            DividedFilesDoubleIndex.remove(code, fpID);
        }

        public long[] search(FPPointsCode code)
        {
           return DividedFilesDoubleIndex.search(code);
        }
    }
}
