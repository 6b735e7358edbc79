/*
 * Runs every menu job end to end as the menu would: each test writes its parameters with
 * WorkFolder.writeParams, runs one ProgramBaseFunctions job through WorkFolder.run, which returns
 * the printed output, and then checks that text, the JSON database file, the binary array index
 * file or a benchmark output file. Private helpers insert a person from the anna_1.png and
 * anna_2.png images, read that person's stored prints straight from the database file, ask a new
 * ArrayIndexer whether a print's code finds the print's ID, and pull the printed match rate out of
 * the output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DaktylDB.Database;
using DaktylDB.DatabaseIndex;
using DaktylDB.UserInterface;
using DaktylDB.Utils;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DaktylDB.Tests
{
    /// <summary>
    /// One test for each menu job, run through ProgramBaseFunctions as the menu calls it.
    /// </summary>
    public class MenuJobsTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so WorkFolder.enter runs before every single
        /// test, not once for the class.
        /// </summary>
        public MenuJobsTests()
        {
            WorkFolder.enter();
        }

        /// <summary>
        /// Single throws when the name matches zero persons or more than one, so each test inserts
        /// under a name of its own.
        /// </summary>
        private static long insertPerson(string name)
        {
            WorkFolder.writeParams(0, name, "anna_1.png", "anna_2.png");
            WorkFolder.run(ProgramBaseFunctions.insert);
            return DatabaseService.search(name).Single().ID;
        }

        private static List<JObject> storedPrints(long personID)
        {
            // The JSON file is read directly rather than through DatabaseService, so the checks
            // see the stored records; prints belong to the person whose ID equals their personID
            // field.
            JObject database = JObject.Parse(File.ReadAllText(DatabaseService.DATABASE_FILE_NAME));
            return database["fingerprints"].Cast<JObject>().Where(fp => (long)fp["personID"] == personID).ToList();
        }

        private static bool indexed(JObject print)
        {
            FPPointsCode code = print["code"].ToObject<FPPointsCode>();
            // A new ArrayIndexer is built for each check, and a print counts as indexed when a
            // search with its stored code returns its ID.
            return new ArrayIndexer().search(code).Contains((long)print["ID"]);
        }

        private static float printedRate(string output)
        {
            string marker = "the match rate is ";
            // Takes the text after the first "the match rate is " up to the next newline and trims
            // it; for example "... the match rate is 1000\nnext" gives 1000.
            return float.Parse(output.Substring(output.IndexOf(marker) + marker.Length).Split('\n')[0].Trim());
        }

        [Fact]
        public void insertStoresThePersonWithBothPrintsAndIndexesThem()
        {
            long id = insertPerson("Insert Anna");

            List<JObject> prints = storedPrints(id);
            // Two prints are expected because insertPerson passes two image files.
            Assert.Equal(2, prints.Count);
            Assert.All(prints, print => Assert.True(indexed(print)));
        }

        [Fact]
        public void searchByIDFindsThePersonAndAWrongIDNobody()
        {
            long id = insertPerson("ID Anna");

            WorkFolder.writeParams(id, null);
            string output = WorkFolder.run(ProgramBaseFunctions.searchByID);
            Assert.Contains("Found '1' persons:", output);
            Assert.Contains("ID=" + id + "; name=ID Anna", output);

            // 999999 is used as an ID that no inserted person has, so the job must print an empty
            // result.
            WorkFolder.writeParams(999999, null);
            Assert.Contains("Found '0' persons:", WorkFolder.run(ProgramBaseFunctions.searchByID));
        }

        [Fact]
        public void searchByNameFindsThePersonAndAWrongNameNobody()
        {
            long id = insertPerson("Name Anna");

            WorkFolder.writeParams(0, "Name Anna");
            Assert.Contains("ID=" + id + "; name=Name Anna", WorkFolder.run(ProgramBaseFunctions.searchByName));

            WorkFolder.writeParams(0, "Nobody");
            Assert.Contains("Found '0' persons:", WorkFolder.run(ProgramBaseFunctions.searchByName));
        }

        [Fact]
        public void searchByImageFindsTheOwnerOfThatImage()
        {
            long id = insertPerson("Image Anna");

            // anna_2.png is one of the two images stored with the person, so searching with it
            // should find that person.
            WorkFolder.writeParams(0, null, "anna_2.png");
            Assert.Contains("ID=" + id + "; name=Image Anna", WorkFolder.run(ProgramBaseFunctions.searchByFingerprint));
        }

        [Fact]
        public void updateChangesTheNameAndKeepsThePrints()
        {
            long id = insertPerson("Update Anna");

            WorkFolder.writeParams(id, "Updated Anna");
            WorkFolder.run(ProgramBaseFunctions.update);

            // The same ID under the new name shows that the record was renamed and not replaced by
            // a new one.
            Assert.Equal(id, DatabaseService.search("Updated Anna").Single().ID);
            Assert.Empty(DatabaseService.search("Update Anna"));
            Assert.Equal(2, storedPrints(id).Count);
        }

        [Fact]
        public void deleteRemovesThePersonThePrintsAndTheirIndexEntries()
        {
            long id = insertPerson("Delete Anna");
            // The prints are read before the delete because their codes are still needed
            // afterwards to check the index, when the database no longer holds them.
            List<JObject> prints = storedPrints(id);

            WorkFolder.writeParams(id, null);
            WorkFolder.run(ProgramBaseFunctions.delete);

            Assert.Empty(DatabaseService.search(new long[] { id }));
            Assert.Empty(storedPrints(id));
            Assert.All(prints, print => Assert.False(indexed(print)));
        }

        [Fact]
        public void automaticInsertMakesAPersonOfEachFirstPrintNamedByFile()
        {
            WorkFolder.run(ProgramBaseFunctions.insertAuto);

            // Searching by file name works because the automatic insert names each person after
            // the file of their first print; the second prints must not become persons.
            Assert.Single(DatabaseService.search("anna_1.png"));
            Assert.Single(DatabaseService.search("bert_1.png"));
            Assert.Empty(DatabaseService.search("anna_2.png"));
            Assert.Empty(DatabaseService.search("bert_2.png"));
        }

        [Fact]
        public void codeComparisonGivesFullRateOnlyForTheSameImage()
        {
            WorkFolder.writeParams(0, null, "anna_1.png", "anna_1.png");
            // Comparing an image with itself must give exactly 1000, the full rate; two different
            // persons must score lower.
            Assert.Equal(1000f, printedRate(WorkFolder.run(ProgramBaseFunctions.oneToOneCompare)));

            WorkFolder.writeParams(0, null, "anna_1.png", "bert_1.png");
            Assert.True(printedRate(WorkFolder.run(ProgramBaseFunctions.oneToOneCompare)) < 1000f);
        }

        [Fact]
        public void nbisComparisonScoresTheSameImageHigherThanAnother()
        {
            WorkFolder.writeParams(0, null, "anna_1.png", "anna_1.png");
            float same = printedRate(WorkFolder.run(ProgramBaseFunctions.oneToOneNBISCompare));
            WorkFolder.writeParams(0, null, "anna_1.png", "bert_1.png");
            float other = printedRate(WorkFolder.run(ProgramBaseFunctions.oneToOneNBISCompare));

            // Only the order of the two NBIS scores is checked, not fixed values.
            Assert.True(same > other, same + " <= " + other);
        }

        /// <summary>All IDs in arrayIndex.indx (rows, columns, then per cell a count and its IDs).</summary>
        private static List<long> arrayIndexIDs()
        {
            List<long> ids = new List<long>();
            using (BinaryReader reader = new BinaryReader(File.OpenRead(ArrayIndexer.INDEX_FILE_NAME)))
            {
                // The file starts with the row and column counts, and their product is the number
                // of cells; for example, 2 rows and 3 columns give 6 cells, each read as an Int32
                // count followed by that many Int64 IDs.
                int cells = reader.ReadInt32() * reader.ReadInt32();
                for (int i = 0; i < cells; i++)
                {
                    int count = reader.ReadInt32();
                    for (int k = 0; k < count; k++)
                    {
                        ids.Add(reader.ReadInt64());
                    }
                }
            }
            return ids;
        }

        [Fact]
        public void indexBenchmarksWriteTheirRowsAndRemoveLeavesNoBenchIDs()
        {
            WorkFolder.run(ProgramBaseFunctions.indexInsertBench);
            // Distinct is needed because one ID can appear in several cells; the number of
            // different IDs at or above BENCH_FIRST_ID must equal BENCH_CODES_COUNT.
            Assert.Equal(DatabaseService.BENCH_CODES_COUNT, arrayIndexIDs().Where(id => id >= DatabaseService.BENCH_FIRST_ID).Distinct().Count());
            WorkFolder.run(ProgramBaseFunctions.indexSearchBench);
            WorkFolder.run(ProgramBaseFunctions.indexRemoveBench);

            foreach (string file in new[] { "index_insert_bench.out", "index_search_bench.out", "index_remove_bench.out" })
            {
                string[] rows = File.ReadAllLines(file);
                // Each file needs one header row plus one row per bench code, and its last row
                // starts with the code count; with N codes there are N+1 rows, the last beginning
                // "N;".
                Assert.Equal(DatabaseService.BENCH_CODES_COUNT + 1, rows.Length);
                Assert.StartsWith(DatabaseService.BENCH_CODES_COUNT + ";", rows.Last());
            }
            // The third column of every search row, after the header, must be above zero.
            Assert.All(File.ReadAllLines("index_search_bench.out").Skip(1), row => Assert.True(int.Parse(row.Split(';')[2]) > 0));
            // After the remove benchmark, no ID in the bench range may be left in the index.
            Assert.DoesNotContain(arrayIndexIDs(), id => id >= DatabaseService.BENCH_FIRST_ID);
        }

        [Fact]
        public void searchQualityWritesARowForEachSampleThatIsNotAReference()
        {
            // The person is named after the image file, as the automatic insert names people, and
            // both prints come from anna_1.png.
            WorkFolder.writeParams(0, "anna_1.png", "anna_1.png");
            WorkFolder.run(ProgramBaseFunctions.insert);

            WorkFolder.run(ProgramBaseFunctions.indexSearchQBench);

            string[] rows = File.ReadAllLines("index_search_match_bench.out");
            Assert.Equal("filename;tested count;found", rows[0]);
            // The names are sorted, so the check does not depend on the order of the rows; only
            // the _2 files get a row, and anna_2.png must report 1 found.
            Assert.Equal(new[] { "anna_2.png", "bert_2.png" }, rows.Skip(1).Select(row => row.Split(';')[0]).OrderBy(n => n));
            Assert.EndsWith(";1", rows.Single(row => row.StartsWith("anna_2.png")));
        }

        [Fact]
        public void menuRejectsInvalidInputAndZeroCloses()
        {
            TextReader input = Console.In;
            // The console input is swapped for "abc" and then "0": the first line has to produce
            // the invalid-input message and the second closes the menu so that run returns. The
            // original reader is put back in finally so that later tests are not affected.
            Console.SetIn(new StringReader("abc\n0\n"));
            try
            {
                string output = WorkFolder.run(new UserInterface.UserInterface().run);
                Assert.Contains("Given input is not valid!", output);
                Assert.Contains("0 - Nothing (close program)", output);
            }
            finally
            {
                Console.SetIn(input);
            }
        }
    }
}
