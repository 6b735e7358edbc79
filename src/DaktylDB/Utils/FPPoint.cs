using System.Drawing;

namespace DaktylDB.Utils
{
    /// <summary>
    /// A detected ridge ending: its pixel and the direction the ridge runs out in.
    /// </summary>
    public class FPPoint
    {
        public int x;
        public int y;
        public DirectionVector direction;

        public FPPoint(int x, int y, DirectionVector direction)
        {
            this.x = x;
            this.y = y;
            this.direction = direction;
        }

        public Point getPoint()
        {
            return new Point(x, y);
        }
    }
}
