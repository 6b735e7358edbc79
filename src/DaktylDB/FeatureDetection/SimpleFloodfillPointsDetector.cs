using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using DaktylDB.Utils;

namespace DaktylDB.FeatureDetection {
    /// <summary>
    /// Fallback finder: every white skeleton component is flood-filled once, and pixels with few
    /// filled neighbours are reported as endings. These points carry a zero direction vector.
    /// </summary>
    class SimpleFloodfillPointsDetector {
        public List<FPPoint> findEndings(Bitmap source) {
            // Pixels already filled are recoloured, so this test skips components that were
            // already processed.
            Color toInQueue = Constants.SKELETON_LINE_COLOR_ORIG; //White - skeleton
            List<Point> resultPoints = new List<Point>(); //Points I find in the bmp sorce
            LockBitmap bmp = new LockBitmap(source);
            bmp.LockBits();
            //Go through all pixels
            for (int y = 0; y < bmp.Height; y++) {
                for (int x = 0; x < bmp.Width; x++) {
                    if (bmp.GetPixel(x, y) != toInQueue) {
                        continue; //Not skeleton
                    }
                    // The fill draws directly into the locked bitmap passed in by the caller,
                    // recolouring visited pixels red and endings Lime.
                    Point[] endings = this.floodFillWithEndings(ref bmp, x, y);
                    if (endings.Length > 0) {
                        resultPoints.AddRange(endings);
                    }
                }
            }
            bmp.UnlockBits();

            List<FPPoint> fullResults = new List<FPPoint>(resultPoints.Count);
            foreach (Point p in resultPoints) {
                fullResults.Add(new FPPoint(p.X, p.Y, new DirectionVector(0, 0, 0, 0)));
            }
            return fullResults; //Return
        }
        /// <summary>
        /// Flood fill that collects possible line endings
        /// </summary>
        /// <param name="bitmap">Bitmap in which task is being performed</param>
        /// <param name="x">Start X</param>
        /// <param name="y">Start Y</param>
        private Point[] floodFillWithEndings(ref LockBitmap bitmap, int x, int y) {
            bool isFirst = true;
            Color skeletonColor = bitmap.GetPixel(x, y);
            Color inQueueColor = Constants.SKELETON_LINE_COLOR_PROCESSED;
            List<Point> possibleEndings = new List<Point>();
            Queue<Point> coordinateQueue = new Queue<Point>();
            coordinateQueue.Enqueue(new Point(x, y));
            while (coordinateQueue.Count > 0) {
                Point actual = coordinateQueue.Dequeue();
                //Check if the point hasn't already been visited
                if (bitmap.GetPixel(actual.X, actual.Y) != skeletonColor) {
                    continue;
                }
                //mark the pixel as visited
                bitmap.SetPixel(actual.X, actual.Y, inQueueColor);
                //Check the neighbourhood
                int count = this.EnqueueIfMatches(ref bitmap, coordinateQueue, actual.X - 1, actual.Y, skeletonColor, inQueueColor)
                    + this.EnqueueIfMatches(ref bitmap, coordinateQueue, actual.X + 1, actual.Y, skeletonColor, inQueueColor)
                    + this.EnqueueIfMatches(ref bitmap, coordinateQueue, actual.X, actual.Y - 1, skeletonColor, inQueueColor)
                    + this.EnqueueIfMatches(ref bitmap, coordinateQueue, actual.X, actual.Y + 1, skeletonColor, inQueueColor)
                    + this.EnqueueIfMatches(ref bitmap, coordinateQueue, actual.X - 1, actual.Y - 1, skeletonColor, inQueueColor)
                    + this.EnqueueIfMatches(ref bitmap, coordinateQueue, actual.X + 1, actual.Y + 1, skeletonColor, inQueueColor)
                    + this.EnqueueIfMatches(ref bitmap, coordinateQueue, actual.X + 1, actual.Y - 1, skeletonColor, inQueueColor)
                    + this.EnqueueIfMatches(ref bitmap, coordinateQueue, actual.X - 1, actual.Y + 1, skeletonColor, inQueueColor);

                // Each neighbour adds 1 if it is unvisited skeleton and 10 if it is already
                // visited (red). For example, one visited and one new neighbour gives 11, so units
                // 1 and tens 1.
                int unitsCount = count % 10;
                int tensCount = count / 10;
                //Special case - start point
                if ((unitsCount == 0 && tensCount <= 1) 
                    || (isFirst && unitsCount == 1 && tensCount == 0)) {
                    possibleEndings.Add(actual);
                    // Lime differs from both colours tested by EnqueueIfMatches, so an ending
                    // counts as 0 for its neighbours. This can change their counts.
                    bitmap.SetPixel(actual.X, actual.Y, Color.Lime);
                }

                isFirst = false;
            }
            return possibleEndings.ToArray();
        }
        /// <summary>
        /// Enqueues a pixel with the given indices if it matches the parameter
        /// </summary>
        /// <param name="bitmap">Bitmap to work on</param>
        /// <param name="queue">Queue - root of a floodfill algorithm instance</param>
        /// <param name="x">X coordinate (in)</param>
        /// <param name="y">Y coordinate (in)</param>
        /// <param name="toQueue">Color to compare with the indixed pixel if it should be queued</param>
        /// <param name="inQueue">Color to compare with the indixed pixel if it should not be queued - it is in the queue already</param>
        /// <returns>
        /// If the pixel matches <see cref="toQueue"/>, returns "1". If the pixel matches <see cref="inQueue"/>, returns "10", otherwise "0".
        /// Floodfill continues only if <see cref="toQueue"/> is detected. The results are summed up by the parent method and used for creation of
        /// decision mechanism of the algorithm.
        /// </returns>
        private int EnqueueIfMatches(ref LockBitmap bitmap, Queue<Point> queue, int x, int y, Color toQueue, Color inQueue) {
            // Pixels outside the bitmap count as background, so lines touching the border can look
            // like endings.
            if (x < 0 || x >= bitmap.Width || y < 0 || y >= bitmap.Height) {
                return 0;
            } else if (bitmap.GetPixel(x, y) == toQueue) {
                queue.Enqueue(new Point(x, y));
                return 1;
            } else if (bitmap.GetPixel(x, y) == inQueue) {
                return 10;
            }
            return 0;

        }
    }
}
