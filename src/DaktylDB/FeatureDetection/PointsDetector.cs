/*
 * Chooses the end point method from POINTS_DETECTION_METHOD and returns the points it finds,
 * writing intermediate images to fixed file names on the way. Any other method value yields an
 * empty list.
 */
using System.Collections.Generic;
using DaktylDB.Utils;
using System.Drawing;

namespace DaktylDB.FeatureDetection
{
    class PointsDetector
    {
        public List<FPPoint> findPoints(Bitmap original, Bitmap skeleton)
        {
            List<FPPoint> pointsList = null;

            switch (Constants.POINTS_DETECTION_METHOD)
            {
                case Constants.SIMPLE_FLOODFILL_POINTS_DETECTION:
                    {
                        SimpleFloodfillPointsDetector detector = new SimpleFloodfillPointsDetector();
                        pointsList = detector.findEndings(skeleton);
                        skeleton.Save("withEndings.png", System.Drawing.Imaging.ImageFormat.Png);
                    } break;
                case Constants.DIRECTION_DETECTOR_POINTS_DETECTION:
                    {
                        DirectionDetector detector = new DirectionDetector();

                        // Order matters: the graphs must exist before drawing, and findPoints
                        // fills the lists that drawSmootherLines overlays. drawSmootherLines
                        // paints onto the original bitmap passed in.
                        detector.buildGraphSets(skeleton, original);
                        Bitmap improvedSkeleton = detector.drawImprovedSkeleton(skeleton.Width, skeleton.Height);
                        pointsList = detector.findPoints(improvedSkeleton);
                        Bitmap withSmootherLines = detector.drawSmootherLines(original);
                        withSmootherLines.Save("smoother.png", System.Drawing.Imaging.ImageFormat.Png);

                        improvedSkeleton.Save("withEndings.png", System.Drawing.Imaging.ImageFormat.Png);
                    } break;
                default: pointsList = new List<FPPoint>(); break;

            }

            return pointsList;
        }
    }
}
