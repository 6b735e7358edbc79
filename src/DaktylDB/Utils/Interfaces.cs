using System.Collections.Generic;
using System.Drawing;

namespace DaktylDB.Utils
{
    /// <summary>
    /// Pairs the detected points into clusters, the units of a fingerprint's point code.
    /// </summary>
    public interface IClusterizer
    {
        List<FPCluster> createClusters(List<FPPoint> points);
    }

    /// <summary>
    /// Finds the ridge endings of a fingerprint from the original image and its skeleton.
    /// </summary>
    public interface IFeatureDetector
    {
        List<FPPoint> detectPoints(Bitmap original, Bitmap skeleton);
    }

    /// <summary>
    /// Turns a scanned fingerprint into a one-pixel ridge skeleton.
    /// </summary>
    public interface IImageTransformator
    {
        Bitmap getSkeleton(Bitmap originalImage);
    }

    /// <summary>
    /// Keeps fingerprint codes under the fingerprints' IDs and finds the IDs of similar codes.
    /// </summary>
    public interface IIndexer
    {
        void add(FPPointsCode code, long fpID);
        void remove(FPPointsCode code, long fpID);
        long[] search(FPPointsCode code);
    }
}
