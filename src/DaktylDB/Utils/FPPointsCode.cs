using System;

namespace DaktylDB.Utils
{
    /// <summary>
    /// The code of a fingerprint: how many clusters fall into each pair of direction classes.
    /// Stored as JSON with the fingerprint, so the arrays are public fields.
    /// </summary>
    public class FPPointsCode
    {
        private const int MAX_CELL_VALUE = 255;

        /// <summary>Cell [direction1, direction2] counts the clusters, capped at 255.</summary>
        public int[,] codeArray = new int[FPCluster.DIRECTION_CLASSES, FPCluster.DIRECTION_CLASSES];

        /// <summary>The cells of codeArray row by row.</summary>
        public byte[] codeArrayMapped = new byte[FPCluster.DIRECTION_CLASSES * FPCluster.DIRECTION_CLASSES];

        public void addCluster(FPCluster c)
        {
            int value = Math.Min(codeArray[c.direction1, c.direction2] + 1, MAX_CELL_VALUE);
            codeArray[c.direction1, c.direction2] = value;
            codeArrayMapped[c.direction1 * FPCluster.DIRECTION_CLASSES + c.direction2] = (byte)value;
        }

        /// <summary>
        /// Per mille of clusters the two codes share, against the larger cluster total; 0 when
        /// both are empty.
        /// </summary>
        public static float matchRate(FPPointsCode a, FPPointsCode b)
        {
            int shared = 0, totalA = 0, totalB = 0;
            for (int i = 0; i < a.codeArray.GetLength(0); i++)
            {
                for (int j = 0; j < a.codeArray.GetLength(1); j++)
                {
                    shared += Math.Min(a.codeArray[i, j], b.codeArray[i, j]);
                    totalA += a.codeArray[i, j];
                    totalB += b.codeArray[i, j];
                }
            }
            int total = Math.Max(totalA, totalB);
            return total == 0 ? 0 : 1000f * shared / total;
        }
    }
}
