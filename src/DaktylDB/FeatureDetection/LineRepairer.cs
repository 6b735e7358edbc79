using System;
using System.Linq;
using System.Drawing;
using DaktylDB.Utils;

namespace DaktylDB.FeatureDetection {
    /// <summary>
    /// An object of this class aids smoothing the lines by removing points bounded with the nearest before-in-set nearly close point
    /// and moving the points to the "center" of a skeleton line
    /// </summary>
    class LineRepairer {
        /// <summary>
        /// Coordinate changes starting from prevoious point
        /// </summary>
        private Point[,] indexedCoordinateChanges;

        /// <summary>
        /// Previous point given to this instance
        /// </summary>
        private Point previousPoint;
        /// <summary>
        /// Previously given point BEFORE MOVING IT to the "center" of a line; used for fast computation of moving direction from one point to the 
        /// following point
        /// </summary>
        private Point previousGivenPoint;
        /// <summary>
        /// A limit for "darkness" in the skeleton line. Computed from the original image brightness average.
        /// </summary>
        private float darknessLimit;

        public LineRepairer(float brightnessLimit) {
            previousPoint = new Point(-1, -1);
            previousGivenPoint = new Point(-1, -1);
            indexedCoordinateChanges = new Point[3, 3]{
                { new Point(-1, 1), 
                  new Point(0, 1), 
                  new Point(1, 1) },
                { new Point(-1, 0), 
                  new Point(0, 0), 
                  new Point(1, 0) },
                { new Point(-1, -1), 
                  new Point(0, -1), 
                  new Point(1, -1) }};
            // Pixels whose perceived darkness is above 255 minus the image brightness average
            // count as part of the line.
            darknessLimit = (255 - brightnessLimit);
        }

        /// <summary>
        /// Pperforms to move the given point to the "center" of a line in which it resides. Points removes "succeeding" points if their being succeeding
        /// point is detected.
        /// </summary>
        /// <param name="actualPoint">Actual point to be moved to the "center</param>
        /// <param name="originalImage">Source image compatible with <see cref="Constants.SKELETON_BACKGROUND_COLOR"/> color as a background (with black color for example)</param>
        /// <param name="resultPoint">New position of the point</param>
        /// <param name="sameAsPrev">If <see cref="true"/> this point should be completely removed by now - it means the point was bounded and we called this method
        /// before (for the previous point)</param>
        public void movePointToLineCenter(Point actualPoint, LockBitmap originalImage, out Point resultPoint, out bool sameAsPrev) {
            //"One-point line"
            if (actualPoint == previousPoint) {
                sameAsPrev = true;
                resultPoint = actualPoint;
                previousGivenPoint = actualPoint;
                return; //This point should be removed
            }
            sameAsPrev = false;
            // previousPoint starts at (-1,-1), so the first point of a line is passed through
            // unchanged and only primes the state.
            if (!pointInBounds(originalImage, previousPoint)) { //Previous point is out of the bounds, we cannot use this way for messing it up
                previousPoint = actualPoint;
                previousGivenPoint = actualPoint;
                resultPoint = actualPoint;
                return;
            }
            //Get the traveling direction between two points
            Point prevToActChange = decodeCoordChange(previousGivenPoint, actualPoint); //From the previous point (given) to the actual one
            //We want to move point to the center -> move in oposit direction then the point traveled and in the travel direction
            Point oppositeDirection = new Point(prevToActChange.X * -1, prevToActChange.Y * -1);
            //Bind moved points
            Point forwardPoint = new Point(actualPoint.X + prevToActChange.X, actualPoint.Y + prevToActChange.Y);
            Point backwardPoint = new Point(actualPoint.X + oppositeDirection.X, actualPoint.Y + oppositeDirection.Y);
            //Starting brightnesses
            float startBrightness = originalImage.getPixelPerceivedDarkness(actualPoint.X, actualPoint.Y);
            float brightnessFw = startBrightness;
            float brightnessBw = startBrightness;
            //Average brightnesses
            float avgBrFw = startBrightness;
            float avgBrBw = startBrightness;
            //Continue moving in both directions until the brightness limit is reached/the image boundary is reached
            while (pointInBounds(originalImage, forwardPoint) && pointInBounds(originalImage, backwardPoint) && (brightnessFw > darknessLimit || brightnessBw > darknessLimit)) {
                brightnessFw = originalImage.getPixelPerceivedDarkness(forwardPoint.X, forwardPoint.Y);
                brightnessBw = originalImage.getPixelPerceivedDarkness(backwardPoint.X, backwardPoint.Y);
                avgBrFw += brightnessFw;
                avgBrBw += brightnessBw;
                //This direction's points are dark enough -> move the pixel binding this direction
                if (brightnessFw > darknessLimit) {
                    forwardPoint = new Point(forwardPoint.X + prevToActChange.X, forwardPoint.Y + prevToActChange.Y);
                }
                if (brightnessBw > darknessLimit) {
                    backwardPoint = new Point(backwardPoint.X + oppositeDirection.X, backwardPoint.Y + oppositeDirection.Y);
                }
            }
            //Get the neareast pixel
            Point nearestPixel = indexedCoordinateChanges[1, 1];
            
            //The new point is the actual starting point with average brightness being smaller towards the direction predicted
            if (avgBrFw - startBrightness > avgBrBw) {
                nearestPixel = prevToActChange;
            } else if (avgBrBw - startBrightness > avgBrFw) {
                nearestPixel = oppositeDirection;
            }
            // The moved point is stored as previousPoint, so the duplicate check at the top
            // compares the next input against this output.
            previousPoint = new Point(actualPoint.X + nearestPixel.X, actualPoint.Y + nearestPixel.Y);
            previousGivenPoint = actualPoint;
            resultPoint = previousPoint;
        }
        /// <summary>
        /// Determines what coordinate changes came to be between the two points by
        /// subtracting coordinates and returned the <see cref="indexedCoordinateChanges"/> element
        /// representing the coordinates change
        /// </summary>
        /// <param name="prev">Base point from which we have came to the actual point</param>
        /// <param name="act">Actual point (pointer in source bitmap)</param>
        private Point decodeCoordChange(Point prev, Point act) {
            int xDiff = act.X - prev.X;
            int yDiff = act.Y - prev.Y;
            if (xDiff > 1 || xDiff < -1 || yDiff > 1 || yDiff < -1) {
                throw new InvalidOperationException("Not neighbour points");
            }
            // Indexed as [xDiff+1, yDiff+1] into a table laid out by rows. The returned offset is
            // not simply (xDiff, yDiff); for example, a difference of (+1,0) returns (-1,-1).
            return indexedCoordinateChanges[xDiff + 1, yDiff + 1];
        }
        /// <summary>
        /// Determines whether the given indices fit into the given bitmap bounds
        /// </summary>
        private bool pointInBounds(LockBitmap bmp, Point p) {
            return bmp.isInBounds(p.X, p.Y);
        }
    }
}
