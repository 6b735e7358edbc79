/*
 * Finds fingerprint points by handing the original and skeleton bitmaps to a PointsDetector and
 * returning its list unchanged.
 */
using System.Drawing;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DaktylDB.Utils;
namespace DaktylDB.FeatureDetection
{
    public class FeatureDetector : IFeatureDetector
    {
        public List<FPPoint> detectPoints(Bitmap original, Bitmap skeleton) 
        {
            // A new detector is created on each call, so this class keeps no fields between calls.
            PointsDetector pd = new PointsDetector();
            return pd.findPoints(original, skeleton);
        }
    }
}
