using System;

namespace DaktylDB.Utils
{
    /// <summary>
    /// A pair of points. Both directions are measured against the line from a to b and put into
    /// one of DIRECTION_CLASSES classes (0 = pointing from a toward b, 8 = from b toward a), so
    /// the classes do not change when the print is shifted or turned.
    /// </summary>
    public class FPCluster
    {
        public const int DIRECTION_CLASSES = 16;

        public int direction1;
        public int direction2;

        public FPCluster(FPPoint a, FPPoint b)
        {
            double lineAngle = Math.Atan2(b.y - a.y, b.x - a.x);
            direction1 = directionClass(a.direction, lineAngle);
            direction2 = directionClass(b.direction, lineAngle);
        }

        private static int directionClass(DirectionVector direction, double lineAngle)
        {
            double classWidth = 2 * Math.PI / DIRECTION_CLASSES;
            double relative = Math.Atan2(direction.y, direction.x) - lineAngle;
            int directionClass = (int)Math.Floor(relative / classWidth + 0.5) % DIRECTION_CLASSES;
            return directionClass < 0 ? directionClass + DIRECTION_CLASSES : directionClass;
        }
    }
}
