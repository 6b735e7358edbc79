using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using DaktylDB.DatabaseIndex;
using DaktylDB.Exceptions;
using DaktylDB.FeatureDetection;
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
        public RulesTests()
        {
            WorkFolder.enter();
        }

        private static FPPoint point(int x, int y, int dx, int dy)
        {
            return new FPPoint(x, y, new DirectionVector(x, y, x + dx, y + dy));
        }

        private static FPPointsCode code(params FPPoint[] points)
        {
            FPPointsCode code = new FPPointsCode();
            foreach (FPCluster cluster in new Clusterizer().createClusters(new List<FPPoint>(points)))
            {
                code.addCluster(cluster);
            }
            return code;
        }

        [Fact]
        public void missingParamFileIsReported()
        {
            File.Delete(Path.Combine(WorkFolder.container, DaktylDB.Constants.PARAMS_CONTAINER_FILE_NAME));
            Assert.Throws<MissingParamFileException>(() => WorkFolder.run(ProgramBaseFunctions.searchByID));
        }

        [Fact]
        public void searchByImageWithoutImagesIsReported()
        {
            WorkFolder.writeParams(0, null);
            Assert.Throws<MissingParamFingerprintException>(() => WorkFolder.run(ProgramBaseFunctions.searchByFingerprint));
        }

        [Fact]
        public void comparingOneImagePrintsAnErrorInsteadOfThrowing()
        {
            WorkFolder.writeParams(0, null, "anna_1.png");
            Assert.Contains("ERROR: Please specify two fingerprints", WorkFolder.run(ProgramBaseFunctions.oneToOneCompare));
        }

        [Fact]
        public void arrayIndexerRefusesACodeWithoutClusters()
        {
            Assert.Throws<FingerprintTooSmallException>(() => new ArrayIndexer().search(new FPPointsCode()));
        }

        [Fact]
        public void bothIndexersFindAnAddedCodeUntilItIsRemoved()
        {
            FPPointsCode added = code(point(10, 10, 1, 0), point(40, 60, 0, 1), point(90, 20, -1, 1), point(70, 80, 1, 1));
            foreach (IIndexer indexer in new IIndexer[] { new ArrayIndexer(), new DividedFilesDoubleIndexIndexer() })
            {
                indexer.add(added, 2000000001);
                Assert.Contains(2000000001, indexer.search(added));
                indexer.remove(added, 2000000001);
                Assert.DoesNotContain(2000000001, indexer.search(added));
            }
        }

        [Fact]
        public void matchRateIsPerMilleOfSharedClusters()
        {
            FPPointsCode first = code(point(10, 10, 1, 0), point(40, 60, 0, 1), point(90, 20, -1, 1));
            FPPointsCode other = new FPPointsCode();
            other.codeArray[15, 15] = 3;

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
            Assert.Empty(new Clusterizer().createClusters(new List<FPPoint> { point(0, 0, 1, 0), point(20, 0, -1, 0) }));
            Assert.Single(new Clusterizer().createClusters(new List<FPPoint> { point(0, 0, 0, 1), point(20, 0, -1, 0) }));
        }

        [Fact]
        public void directionClockMovesOnTheFirstAddOfAUnitVector()
        {
            DirectionClock clock = new DirectionClock();
            clock.add(0.7071);
            Assert.Equal(1, clock.value);
        }

        [Fact]
        public void testLinePointNeedsTheLineColourOnADarkOriginalPixel()
        {
            Color line = Color.FromArgb(255, 255, 255, 255);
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

                Assert.True(LockBitmap.testLinePoint(skeletonLocked, originalLocked, 1, 0, line, 128));
                Assert.False(LockBitmap.testLinePoint(skeletonLocked, originalLocked, 2, 0, line, 128));
            }
        }
    }
}
