/*
 * Builds a cluster from every unordered pair of points, in index order, and keeps it unless
 * direction1 is near the LR index and direction2 is near the RL index.
 */
using System.Collections.Generic;
using DaktylDB.Utils;

namespace DaktylDB.PointsClusterization
{
    public class Clusterizer : IClusterizer
    {
        public List<FPCluster> createClusters(List<FPPoint> points)
        {
            // Capacity n*(n-1) is twice the n*(n-1)/2 pairs; an empty list gives 0*(-1)=0.
            List<FPCluster> clusters = new List<FPCluster>(points.Count*(points.Count-1));

            for (int i = 0; i < points.Count; ++i)
                for (int j = i + 1; j < points.Count; ++j)
                {
                    FPPoint a = points[i];
                    FPPoint b = points[j];
                    FPCluster cluster = new FPCluster(a, b);

                    if (!isValidCluster(cluster)) continue;

                    clusters.Add(cluster);
                }

            return clusters;
        }

        private bool isValidCluster(FPCluster cluster)
        {
            if (isCloseTo(cluster.direction1, Constants.DIRECTION_INDEX_LR) && isCloseTo(cluster.direction2, Constants.DIRECTION_INDEX_RL)) return false;

            return true;
        }

        private bool isCloseTo(int x, int y)
        {
            // The range is inclusive, so x=5 matches y of 4, 5 or 6.
            if (x - 1 <= y && x + 1 >= y) return true;

            return false;
        }
    }
}
