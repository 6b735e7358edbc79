using System;

namespace DaktylDB.FeatureDetection
{
    /// <summary>
    /// Turns fractional vector parts into whole-pixel steps: add collects the parts, and value
    /// takes the nearest whole number out of what has been collected.
    /// </summary>
    class DirectionClock
    {
        private double accumulator = 0;

        public void add(double part)
        {
            accumulator += part;
        }

        public int value
        {
            get
            {
                int step = (int)Math.Round(accumulator, MidpointRounding.AwayFromZero);
                accumulator -= step;
                return step;
            }
        }
    }
}
