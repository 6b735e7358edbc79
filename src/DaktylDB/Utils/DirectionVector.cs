using System;

namespace DaktylDB.Utils
{
    /// <summary>
    /// A direction in image coordinates (y grows downward), unit length unless built with
    /// normalize = false. Coinciding points give the zero vector.
    /// </summary>
    public struct DirectionVector
    {
        /// <summary>Weight of the current vector in <see cref="avgMovingExp"/>.</summary>
        private const double MOVING_EXP_WEIGHT = 0.25;

        public double x;
        public double y;

        public DirectionVector(int x1, int y1, int x2, int y2, bool normalize = true)
        {
            x = x2 - x1;
            y = y2 - y1;
            if (normalize)
            {
                this.normalize();
            }
        }

        private DirectionVector(double x, double y)
        {
            this.x = x;
            this.y = y;
            normalize();
        }

        private void normalize()
        {
            double length = Math.Sqrt(x * x + y * y);
            if (length > 0)
            {
                x /= length;
                y /= length;
            }
        }

        /// <summary>
        /// Mean direction of the two vectors; zero when they cancel each other.
        /// </summary>
        public static DirectionVector avg(DirectionVector a, DirectionVector b)
        {
            return new DirectionVector(a.x + b.x, a.y + b.y);
        }

        /// <summary>
        /// Exponential moving average: the current vector counts MOVING_EXP_WEIGHT, the smoothed
        /// one the rest.
        /// </summary>
        public static DirectionVector avgMovingExp(DirectionVector current, DirectionVector smoothed)
        {
            return new DirectionVector(MOVING_EXP_WEIGHT * current.x + (1 - MOVING_EXP_WEIGHT) * smoothed.x,
                MOVING_EXP_WEIGHT * current.y + (1 - MOVING_EXP_WEIGHT) * smoothed.y);
        }
    }
}
