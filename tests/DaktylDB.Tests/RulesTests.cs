/*
 * Unit tests pin down rules of the fingerprint database that the menu jobs depend on: error
 * reporting for bad parameter files, indexer add/search/remove, match rates, clustering, and
 * image-processing steps. Every test runs inside the shared temporary folder from WorkFolder,
 * whose prints and params file the job tests read. The point and code helpers build small
 * synthetic fingerprint codes through the real Clusterizer. Private members of the index parts,
 * the binarizer and the index file are reached through reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using DaktylDB.DatabaseIndex;
using DaktylDB.Exceptions;
using DaktylDB.FeatureDetection;
using DaktylDB.ImageTransformations;
using DaktylDB.PointsClusterization;
using DaktylDB.UserInterface;
using DaktylDB.Utils;
using Xunit;

namespace DaktylDB.Tests
{
    /// <summary>
    /// The rules and error paths the menu jobs rest on.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Runs before each test and moves back into the shared folder, because the index-reopen
        /// test leaves the current directory in a subfolder.
        /// </summary>
        public RulesTests()
        {
            WorkFolder.enter();
        }

        /// <summary>
        /// The direction vector runs from (x, y) to (x + dx, y + dy), so dx and dy set only the
        /// heading; point(10, 10, 1, 0) faces +x.
        /// </summary>
        private static FPPoint point(int x, int y, int dx, int dy)
        {
            return new FPPoint(x, y, new DirectionVector(x, y, x + dx, y + dy));
        }

        private static FPPointsCode code(params FPPoint[] points)
        {
            FPPointsCode code = new FPPointsCode();
            // If the clusterizer forms no clusters, the returned code stays empty.
            foreach (FPCluster cluster in new Clusterizer().createClusters(new List<FPPoint>(points)))
            {
                code.addCluster(cluster);
            }
            return code;
        }

        [Fact]
        public void missingParamFileIsReported()
        {
            // Tests that need the params file recreate it with writeParams, so deleting it here
            // does not affect them.
            File.Delete(Path.Combine(WorkFolder.container, DaktylDB.Constants.PARAMS_CONTAINER_FILE_NAME));
            Assert.Throws<MissingParamFileException>(() => WorkFolder.run(ProgramBaseFunctions.searchByID));
        }

        [Fact]
        public void searchByImageWithoutImagesIsReported()
        {
            // No fingerprint names are passed, so the params array is empty.
            WorkFolder.writeParams(0, null);
            Assert.Throws<MissingParamFingerprintException>(() => WorkFolder.run(ProgramBaseFunctions.searchByFingerprint));
        }

        [Fact]
        public void comparingOneImagePrintsAnErrorInsteadOfThrowing()
        {
            WorkFolder.writeParams(0, null, "anna_1.png");
            // The job's console output is captured by WorkFolder.run and searched for the message.
            Assert.Contains("ERROR: Please specify two fingerprints", WorkFolder.run(ProgramBaseFunctions.oneToOneCompare));
        }

        [Fact]
        public void arrayIndexerRefusesACodeWithoutClusters()
        {
            // A fresh code has no clusters at all.
            Assert.Throws<FingerprintTooSmallException>(() => new ArrayIndexer().search(new FPPointsCode()));
        }

        [Fact]
        public void bothIndexersFindAnAddedCodeUntilItIsRemoved()
        {
            FPPointsCode added = code(point(10, 10, 1, 0), point(40, 60, 0, 1), point(90, 20, -1, 1), point(70, 80, 1, 1));
            // Both implementations get the same code and id, so they must agree on add, search and
            // remove.
            foreach (IIndexer indexer in new IIndexer[] { new ArrayIndexer(), new DividedFilesDoubleIndexIndexer() })
            {
                indexer.add(added, 2000000001);
                Assert.Contains(2000000001, indexer.search(added));
                indexer.remove(added, 2000000001);
                Assert.DoesNotContain(2000000001, indexer.search(added));
            }
        }

        [Fact]
        public void aGrownIndexPartKeepsItsSizeAndValuesWhenOpenedAgain()
        {
            string folder = Path.Combine(WorkFolder.path, "reopen");
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            BindingFlags own = BindingFlags.NonPublic | BindingFlags.Instance;
            // The '+' separates the outer type from its nested non-public IndexPart type.
            Type partType = typeof(ArrayIndexer).Assembly.GetType("DaktylDB.DatabaseIndex.DividedFilesDoubleIndex+IndexPart");
            // A number past the index's own parts, so its mapping name is not taken already.
            object[] number = { DaktylDB.DatabaseIndex.Constants.VALUE_TYPES_COUNT };
            // Passing true allows a non-public constructor to be used.
            object part = Activator.CreateInstance(partType, true);
            partType.GetMethod("init").Invoke(part, number);
            // An entry holds 256 values and a key has ten slots, so the 2561st value grows the file.
            for (int i = 0; i < 2561; i++)
            {
                // The arguments are boxed as byte and long because reflection Invoke needs
                // argument types that match the method's parameters; all 2561 values go under key
                // 7.
                partType.GetMethod("addValue").Invoke(part, new object[] { (byte)7, (long)i });
            }
            // The path is relative to the folder the current directory was set to above, so the
            // part file lands under reopen.
            string file = Path.Combine(folder, DaktylDB.DatabaseIndex.Constants.PARTS_DIR, DaktylDB.DatabaseIndex.Constants.PARTS_NAME_PREFIX + number[0] + ".index");
            // The size after growth, which the reopened part must not change.
            long grown = new FileInfo(file).Length;
            // Closed as at the end of a run, then opened as by the next one.
            foreach (string name in new[] { "positionsView", "fileMapped", "fileStrm" })
            {
                ((IDisposable)partType.GetField(name, own).GetValue(part)).Dispose();
            }
            // A second instance over the same number opens the file already written.
            object reopened = Activator.CreateInstance(partType, true);
            partType.GetMethod("init").Invoke(reopened, number);

            Assert.Equal(grown, new FileInfo(file).Length);
            int values = 0;
            // The values for key 7 may be spread across several entries, so their counts are
            // summed.
            foreach (object entry in (Array)partType.GetMethod("findEntries").Invoke(reopened, new object[] { (byte)7 }))
            {
                values += (int)entry.GetType().GetField("valuesCount").GetValue(entry);
            }
            Assert.Equal(2561, values);
        }

        [Fact]
        public void matchRateIsPerMilleOfSharedClusters()
        {
            FPPointsCode first = code(point(10, 10, 1, 0), point(40, 60, 0, 1), point(90, 20, -1, 1));
            FPPointsCode other = new FPPointsCode();
            // A code whose only nonzero cell is [15, 15], which shares no cluster with first.
            other.codeArray[15, 15] = 3;

            // A code matched with itself shares every cluster, giving the full 1000; two empty
            // codes must also give 0.
            Assert.Equal(1000f, FPPointsCode.matchRate(first, first));
            Assert.Equal(0f, FPPointsCode.matchRate(first, other));
            Assert.Equal(0f, FPPointsCode.matchRate(new FPPointsCode(), new FPPointsCode()));
        }

        [Fact]
        public void clusterClassesStayWhenThePrintIsShiftedAndTurned()
        {
            FPCluster original = new FPCluster(point(10, 20, 3, 1), point(50, 35, -1, 2));
            // Turned by 90 degrees, (x, y) -> (-y, x), and shifted by (100, 7).
            FPCluster turned = new FPCluster(point(80, 17, -1, 3), point(65, 57, -2, -1));

            Assert.Equal(original.direction1, turned.direction1);
            Assert.Equal(original.direction2, turned.direction2);
        }

        [Fact]
        public void clusterizerDropsEndingsFacingEachOtherOnly()
        {
            // Endings at (0, 0) heading +x and at (20, 0) heading -x face each other and form
            // nothing; turning the first to +y keeps one cluster.
            Assert.Empty(new Clusterizer().createClusters(new List<FPPoint> { point(0, 0, 1, 0), point(20, 0, -1, 0) }));
            Assert.Single(new Clusterizer().createClusters(new List<FPPoint> { point(0, 0, 0, 1), point(20, 0, -1, 0) }));
        }

        [Fact]
        public void directionClockMovesOnTheFirstAddOfAUnitVector()
        {
            DirectionClock clock = new DirectionClock();
            // 0.7071 is about one over the square root of two, a component of a diagonal unit
            // vector.
            clock.add(0.7071);
            Assert.Equal(1, clock.value);
        }

        [Fact]
        public void directionAveragerFollowsALineThatAlternatesBetweenTopAndTopRight()
        {
            DirectionAverager averager = new DirectionAverager(0, 0, 0, 1);
            Point last = Point.Empty;
            // Integer division gives the points (1, 2), (1, 3), (2, 4), (2, 5), (3, 6), (3, 7),
            // alternating straight-up and up-right steps.
            for (int y = 2; y <= 7; y++)
            {
                last = averager.processPoint(y / 2, y);
            }
            Assert.Equal(7, last.Y);
        }

        [Fact]
        public void lineRepairerDropsADuplicateTailAndKeepsTheGraphWhole()
        {
            DirectionsGraph graph = new DirectionsGraph();
            graph.addPixelToEnd(5, 5);
            graph.addPixelToEnd(6, 5);
            // The same pixel is added twice, so the tail duplicates its predecessor.
            graph.addPixelToEnd(6, 5);
            // An all-white bitmap carries no dark pixels for the repairer to follow.
            using (Bitmap white = new Bitmap(20, 20))
            {
                using (Graphics g = Graphics.FromImage(white))
                {
                    g.Clear(Color.White);
                }
                LockBitmap locked = new LockBitmap(white);
                locked.LockBits();
                graph.smootherLineRepairer(locked);
                locked.UnlockBits();
            }

            // Only the duplicate is gone: two nodes remain, the tail is the pixel at x 6, and
            // nothing hangs after it.
            Assert.Equal(2, graph.length);
            Assert.Equal(6, graph.tail.x);
            Assert.Null(graph.tail.next);
        }

        [Fact]
        public void gradientOrientationsTellTheFallingDiagonal()
        {
            using (Bitmap stripes = new Bitmap(90, 90, PixelFormat.Format32bppArgb))
            {
                for (int x = 0; x < 90; x++)
                {
                    for (int y = 0; y < 90; y++)
                    {
                        // Adding 8 before the second modulo keeps the result non-negative when x <
                        // y; the stripes are 4 pixels wide and run parallel to the x = y diagonal.
                        int grey = ((x - y) % 8 + 8) % 8 < 4 ? 40 : 200;
                        stripes.SetPixel(x, y, Color.FromArgb(grey, grey, grey));
                    }
                }
                ConvexThresholdBinarizer binarizer = new ConvexThresholdBinarizer(stripes);
                BindingFlags own = BindingFlags.NonPublic | BindingFlags.Instance;
                // The private orientation pass is run alone and its private result array read
                // back.
                typeof(ConvexThresholdBinarizer).GetMethod("computeLocalOrientations", own).Invoke(binarizer, null);
                double[,] orientations = (double[,])typeof(ConvexThresholdBinarizer).GetField("localOrientations", own).GetValue(binarizer);

                // The blocks on the border see the image edge and are left out.
                for (int i = 1; i < 9; i++)
                {
                    for (int j = 1; j < 9; j++)
                    {
                        // Each inner block must report -pi/4 to six decimal places.
                        Assert.Equal(-Math.PI / 4, orientations[i, j], 6);
                    }
                }
            }
        }

        [Fact]
        public void regularizationStartsNoTraceOnPixelsThatASectionWrote()
        {
            // Flat grey with every 9-pixel block oriented at pi/2; 39 / 9 = 4, so indices stay
            // within the 5 by 5 array.
            double[,] grey = new double[40, 40];
            double[,] orientations = new double[5, 5];
            for (int i = 0; i < 40; i++)
            {
                for (int j = 0; j < 40; j++)
                {
                    grey[i, j] = 0.5;
                    orientations[i / 9, j / 9] = Math.PI / 2;
                }
            }
            RegularizationFilter filter = new RegularizationFilter(grey, orientations, 9);
            filter.apply();

            using (Bitmap skeleton = filter.getSkeletonImage())
            {
                for (int x = 0; x < 39; x++)
                {
                    // Along row 20, no two neighbouring columns may both be lit.
                    Assert.False(skeleton.GetPixel(x, 20).R > 0 && skeleton.GetPixel(x + 1, 20).R > 0, "traces in columns " + x + " and " + (x + 1));
                }
                // A trace still has to exist, here at column 4.
                Assert.Equal(255, skeleton.GetPixel(4, 20).R);
            }
        }

        [Fact]
        public void testLinePointNeedsTheLineColourOnADarkOriginalPixel()
        {
            Color line = Color.FromArgb(255, 255, 255, 255);
            // Pixel 0 is left at its default in both bitmaps and is not tested.
            using (Bitmap skeleton = new Bitmap(3, 1, PixelFormat.Format24bppRgb))
            using (Bitmap original = new Bitmap(3, 1))
            {
                skeleton.SetPixel(1, 0, Color.White);
                skeleton.SetPixel(2, 0, Color.White);
                original.SetPixel(1, 0, Color.Black);
                original.SetPixel(2, 0, Color.White);
                LockBitmap skeletonLocked = new LockBitmap(skeleton);
                LockBitmap originalLocked = new LockBitmap(original);
                skeletonLocked.LockBits();
                originalLocked.LockBits();

                // Both skeleton pixels carry the line colour, so only the original's darkness
                // against the threshold 128 decides: black at 1 passes, white at 2 fails.
                Assert.True(LockBitmap.testLinePoint(skeletonLocked, originalLocked, 1, 0, line, 128));
                Assert.False(LockBitmap.testLinePoint(skeletonLocked, originalLocked, 2, 0, line, 128));
            }
        }
    }
}
