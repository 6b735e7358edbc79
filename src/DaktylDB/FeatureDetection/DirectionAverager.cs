using System;
using System.Linq;
using System.Drawing;

namespace DaktylDB.FeatureDetection {
    class DirectionAverager {
        private ClockHand actualDirection;
        private Point actualPoint;
        private Point previousPoint;
        private Point actualSmoothedPoint;
        private Point previousSmoothedPoint;
        private int previousIndex;
        /// <summary>
        /// Count of clock positions next point can be moved from the previous point (moving average window size - 1)
        /// </summary>
        private readonly int coordinateChangesCount = 8;
        /// <summary>
        /// Changes in X and Y in each direction
        /// [0][] = TOP
        /// [1][] = TOP LEFT
        /// [2][] = LEFT
        /// [3][] = BOTTOM LEFT
        /// [4][] = BOTTOM
        /// [5][] = BOTTOM RIGHT
        /// [6][] = RIGHT
        /// [7][] = TOP RIGHT
        /// </summary>
        private readonly int[,] coordinateChanges = {
            { 0, 1 },
            { -1, 1 },
            { -1, 0 },
            { -1, -1 },
            { 0, -1 },
            { 1, -1 },
            { 1, 0 },
            { 1, 1 }
        };
        /// <summary>
        /// Each direction/position can be described as an X and Y change (conforming the movement direction from one
        /// pixel to its neighbourhood) - see <see cref="coordinateChanges"/>.
        /// Elements if this array describe index of the anglar vector index we are from.
        /// </summary>
        private readonly int[,] changesIndices = {
            { 3, 2, 1 }, 
            { 4, 0, 0 }, 
            { 5, 6, 7 } 
        };

        public DirectionAverager(int startX, int startY, int nextX, int nextY) {
            previousPoint = new Point(startX, startY);
            actualPoint = new Point(nextX, nextY);
            previousSmoothedPoint = new Point(startX, startY);
            actualSmoothedPoint = new Point(nextX, nextY);
        }

        /// <summary>
        /// Computes a point from given X and Y using the <see cref="ClockHand"/> method (supported with some other members).
        /// </summary>
        public Point processPoint(int x, int y) {
            Point next = new Point(x, y);
            // Throws unless the new point is one of the 8 neighbours of the last point. Callers
            // must feed consecutive pixels.
            int index = decodeChangeIndex(actualPoint, next);
            // On the first call, the hand is seeded with the start-to-next step. The clock starts
            // above its size, so this first add sets the value outright instead of averaging.
            if (actualDirection == null) {
                actualDirection = new ClockHand(coordinateChangesCount);
                //startX, startY --> nextX, nextY
                previousIndex = decodeChangeIndex(previousPoint, actualPoint);
                actualDirection.add(previousIndex);
            }
            //Move it to the next direction
            actualDirection.add(index);
            // The smoothed direction is rounded to an index from 0 to 7 (ClockHand.value wraps 8
            // back to 0).
            int direction = actualDirection.value;
            //Make the changes substituting "virtual" actuals into actual actual + its direction
            int addX = coordinateChanges[direction, 0];
            int addY = coordinateChanges[direction, 1];
            // The returned point advances one smoothed step from the last returned point, not from
            // the raw input point. The output path can drift away from the input pixels.
            Point newSmoothedPoint = new Point(actualSmoothedPoint.X + addX, actualSmoothedPoint.Y + addY);

            //Save the actual/previous things
            previousPoint = actualPoint;
            actualPoint = next;
            previousSmoothedPoint = actualSmoothedPoint;
            actualSmoothedPoint = newSmoothedPoint;
            return newSmoothedPoint;
        }
        /// <summary>
        /// Encodes change between the two specified into the one of <see cref="coordinateChanges"/> elements.
        /// </summary>
        /// <param name="from">Base point</param>
        /// <param name="to">Point neighbouring with the base point</param>
        private int decodeChangeIndex(Point from, Point to) {
            int xDiff = to.X - from.X;
            int yDiff = to.Y - from.Y;
            if (xDiff > 1 || xDiff < -1 || yDiff > 1 || yDiff < -1) {
                throw new InvalidOperationException("Not neighbour points");
            }
            // The table is indexed by [xDiff+1, yDiff+1]. For example, a step of (+1,0) reads
            // changesIndices[2,1], which gives 6, the RIGHT row of coordinateChanges.
            return changesIndices[xDiff + 1, yDiff + 1];
        }
        /// <summary>
        /// Substitutes a clock with its 24 hours, allowing replacing an hour hand to the arbitrary position without computations
        /// but with just adding some unsigned integer to its value.
        /// </summary>
        private class ClockHand {
            /// <summary>
            /// Real clock - 24
            /// </summary>
            private int clockSize;
            private float _value;

            public int value { get { return (int)Math.Round(_value, 0) % clockSize; } private set { } }

            public ClockHand(int size) {
                this.clockSize = size;
                // size + 1 marks the hand as unset, so the next add takes its value directly.
                this._value = size + 1;
            }
            /// <summary>
            /// Adds the value to the clock hand - moves the clock hand
            /// </summary>
            /// <param name="val">Value to be added</param>
            public void add(float val) {
                if (_value > clockSize) {
                    _value = val;
                    return;
                }
                // The new value is first moved by a whole turn to the side nearer the hand, so
                // averaging 7 and 0 gives 7.5, between them, and not 3.5. The wrap checks then
                // bring the result back into 0 to clockSize.
                if (val - _value > clockSize / 2f) {
                    val -= clockSize;
                } else if (_value - val > clockSize / 2f) {
                    val += clockSize;
                }
                float result = ((_value * (Constants.MOVING_AVERAGE_STRENGTH-1) + val) / Constants.MOVING_AVERAGE_STRENGTH);
                if (result < 0) {
                    result += clockSize;
                } else if (result > clockSize) {
                    result -= clockSize;
                }
                _value = result;
            }
        }
        
    }
}
