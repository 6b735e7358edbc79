/*
 * Traces skeleton lines into graphs, reports the graphs' end points and draws the graphs in
 * several ways. buildGraphSets must run first. It scans the skeleton, builds one DirectionGraphSet
 * per untraced line start, then pools all their graphs into a single set and joins ends that lie
 * close together. findPoints sorts each graph's head and tail by stepping along its direction, and
 * fills two point lists kept as fields. The draw methods read the graph sets, and
 * drawSmootherLines also reads those lists, so it shows points only after findPoints has run. Each
 * walk over a set first rewinds that set's shared iterator.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using DaktylDB.Utils;

namespace DaktylDB.FeatureDetection
{
    public class DirectionDetector
    {
        /// <summary>
        /// Graph sets filled by buildGraphSets; once it returns, this holds exactly one joined set.
        /// </summary>
        private List<DirectionGraphSet> directions = new List<DirectionGraphSet>();
        /// <summary>
        /// Graph ends whose direction walk meets a line pixel and that are not crossings; returned
        /// by findPoints and drawn in lime. Never cleared, so repeated findPoints calls accumulate.
        /// </summary>
        private List<FPPoint> pointsListInside = new List<FPPoint>();
        /// <summary>
        /// Graph ends whose direction walk leaves the image without meeting a line pixel; kept only
        /// for drawing in cyan.
        /// </summary>
        private List<FPPoint> pointsListOutside = new List<FPPoint>();

        public DirectionDetector() { }


        /// <summary>
        /// Draws every node of every graph onto a new bitmap of the given size, filled first with
        /// the background colour, so the result holds only the traced lines in the original line
        /// colour. Nodes are walked from the tail back through prev links, and coordinates are
        /// clamped into the image, so a node at x = -1 is drawn at x = 0. findPoints relies on this
        /// image using SKELETON_LINE_COLOR_ORIG.
        /// </summary>
        public Bitmap drawImprovedSkeleton(int width, int height)
        {
            Bitmap newBitmap = new Bitmap(width, height);
            LockBitmap lockedBitmap = new LockBitmap(newBitmap);

            lockedBitmap.LockBits();

            //setting background
            for (int w = 0; w < width; ++w)
            {
                for (int h = 0; h < height; ++h)
                {
                    lockedBitmap.SetPixel(w, h, Constants.SKELETON_BACKGROUND_COLOR);
                }
            }

            for (int i = 0; i < directions.Count; ++i)
            {
                DirectionGraphSet currentSet = directions[i];
                currentSet.resetIterator();

                while (currentSet.hasNext())
                {
                    DirectionsGraph currentGraph = currentSet.getNext();
                    DirectionsGraphNode node = currentGraph.tail;

                    for (; node != null; node = node.prev)
                    {
                        int intx = Math.Max(node.x, 0);
                        intx = Math.Min(intx, lockedBitmap.Width - 1);
                        int inty = Math.Max(node.y, 0);
                        inty = Math.Min(inty, lockedBitmap.Height - 1);
                        lockedBitmap.SetPixel(intx, inty, Constants.SKELETON_LINE_COLOR_ORIG);
                    }
                }
            }

            lockedBitmap.UnlockBits();
            return newBitmap;
        }


        /// <summary>
        /// Paints all graph nodes onto the given bitmap in place and returns that same bitmap. It
        /// then overlays the inside ends in lime and the outside ends in cyan from earlier
        /// findPoints calls. Node coordinates are clamped, but end points are written unclamped, so
        /// they must lie inside the image.
        /// </summary>
        public Bitmap drawSmootherLines(Bitmap background)
        {
            LockBitmap lockedBackground = new LockBitmap(background);
            lockedBackground.LockBits();

            Color[] colors = new Color[] { Color.Red };


            int colorIndex = 0;
            for (int i = 0; i < directions.Count; ++i)
            {
                DirectionGraphSet currentSet = directions[i];
                currentSet.resetIterator();

                colorIndex = (colorIndex + 1) % colors.Length;
                while (currentSet.hasNext())
                {
                    DirectionsGraph currentGraph = currentSet.getNext();
                    DirectionsGraphNode node = currentGraph.tail;

                    Color currentColor = colors[colorIndex];

                    for (; node != null; node = node.prev)
                    {
                        int intx = Math.Max(node.x, 0);
                        intx = Math.Min(intx, lockedBackground.Width - 1);
                        int inty = Math.Max(node.y, 0);
                        inty = Math.Min(inty, lockedBackground.Height - 1);
                        lockedBackground.SetPixel(intx, inty, currentColor);
                    }
                }
            }

            foreach (FPPoint fpPoint in pointsListInside)
            {
                Point point = fpPoint.getPoint();
                lockedBackground.SetPixel(point.X, point.Y, Color.Lime);
            }

            foreach (FPPoint fpPoint in pointsListOutside)
            {
                Point point = fpPoint.getPoint();
                lockedBackground.SetPixel(point.X, point.Y, Color.Cyan);
            }

            lockedBackground.UnlockBits();
            return background;
        }


        /// <summary>
        /// Paints raw nodes beside smoothed ones by walking each graph twice, tail to head and then
        /// head to tail, each walk with a fresh DirectionAverager seeded with its first two nodes.
        /// Raw positions are red. From the third node on (n &gt; 1), the averager's clamped output
        /// is cyan on the first walk and blue violet on the second, and the first two nodes are
        /// painted at their own places. Each graph needs at least two nodes, since the seed reads
        /// node.prev and node.next, and raw coordinates are written unclamped.
        /// </summary>
        public Bitmap drawAveragedLines(Bitmap background)
        {
            LockBitmap lockedBackground = new LockBitmap(background);
            lockedBackground.LockBits();

            Color colorPoint = Color.Red;
            Color colorPointRepaired = Color.Cyan;
            Color colorPointRepaired2 = Color.BlueViolet;

            for (int i = 0; i < directions.Count; ++i)
            {
                DirectionGraphSet currentSet = directions[i];
                currentSet.resetIterator();

                while (currentSet.hasNext())
                {
                    DirectionsGraph currentGraph = currentSet.getNext();
                    DirectionsGraphNode node = currentGraph.tail;

                    int n = 0;
                    DirectionAverager averager = new DirectionAverager(node.x, node.y, node.prev.x, node.prev.y);
                    for (; node != null; node = node.prev)
                    {
                        int intx = node.x;
                        int inty = node.y;
                        lockedBackground.SetPixel(intx, inty, colorPoint);
                        if (n > 1)
                        {
                            Point point = averager.processPoint(intx, inty);
                            intx = Math.Max(point.X, 0);
                            intx = Math.Min(intx, lockedBackground.Width - 1);
                            inty = Math.Max(point.Y, 0);
                            inty = Math.Min(inty, lockedBackground.Height - 1);
                            lockedBackground.SetPixel(intx, inty, colorPointRepaired);
                        }
                        else
                        {
                            lockedBackground.SetPixel(intx, inty, colorPointRepaired);
                        }
                        ++n;
                    }
                }

                // The same set is rewound so the second walk covers the same graphs from the head
                // end.
                currentSet.resetIterator();

                while (currentSet.hasNext())
                {
                    DirectionsGraph currentGraph = currentSet.getNext();
                    DirectionsGraphNode node = currentGraph.head;

                    int n = 0;
                    DirectionAverager averager = new DirectionAverager(node.x, node.y, node.next.x, node.next.y);
                    for (; node != null; node = node.next)
                    {
                        int intx = node.x;
                        int inty = node.y;
                        lockedBackground.SetPixel(intx, inty, colorPoint);
                        if (n > 1)
                        {
                            Point point = averager.processPoint(intx, inty);
                            intx = Math.Max(point.X, 0);
                            intx = Math.Min(intx, lockedBackground.Width - 1);
                            inty = Math.Max(point.Y, 0);
                            inty = Math.Min(inty, lockedBackground.Height - 1);
                            lockedBackground.SetPixel(intx, inty, colorPointRepaired2);
                        }
                        else
                        {
                            lockedBackground.SetPixel(intx, inty, colorPointRepaired2);
                        }
                        ++n;
                    }
                }
            }

            // Head and tail markers go in a separate loop after all lines, so no line colour
            // paints over them.
            for (int i = 0; i < directions.Count; ++i)
            {
                DirectionGraphSet currentSet = directions[i];
                currentSet.resetIterator();

                while (currentSet.hasNext())
                {
                    DirectionsGraph currentGraph = currentSet.getNext();

                    lockedBackground.SetPixel(currentGraph.head.x, currentGraph.head.y, Color.Lime);
                    lockedBackground.SetPixel(currentGraph.tail.x, currentGraph.tail.y, Color.Lime);
                }
            }

            lockedBackground.UnlockBits();
            return background;
        }

        /// <summary>
        /// For each graph, records its tail, then walks tail to head through LineRepairer against
        /// the original image. Each node not flagged as forward replaces lastPoint with its
        /// centred, clamped position. The tail and, if different, that last position are collected
        /// and painted lime after all graphs, on the given bitmap, which is returned.
        /// </summary>
        public Bitmap drawRepairedLineEnds(Bitmap background)
        {
            LockBitmap lockedBackground = new LockBitmap(background);
            lockedBackground.LockBits();

            Color[] colors = new Color[] { Color.Cyan };

            int colorIndex = 0;

            // Two entries per set is only the starting capacity; the list grows with the number of
            // graphs.
            List<Point> newLine = new List<Point>(directions.Count * 2);

            for (int i = 0; i < directions.Count; ++i)
            {
                DirectionGraphSet currentSet = directions[i];
                currentSet.resetIterator();

                colorIndex = (colorIndex + 1) % colors.Length;
                while (currentSet.hasNext())
                {
                    DirectionsGraph currentGraph = currentSet.getNext();
                    DirectionsGraphNode node = currentGraph.tail;

                    Color currentColor = colors[colorIndex];
                    // The repairer is rebuilt for each graph; the brightness average it takes is
                    // computed once by the LockBitmap and kept.
                    LineRepairer lineRepairer = new LineRepairer(currentSet.originalBitmap.computeBrightnessAverage());
                    Point lastPoint = new Point(node.x, node.y);
                    Point start = new Point(node.x, node.y);
                    newLine.Add(start);
                    while (node != null)
                    {
                        Point point;
                        bool forward;
                        lineRepairer.movePointToLineCenter(new Point(node.x, node.y), currentSet.originalBitmap, out point, out forward);
                        // A forward result moves on to the next node without touching lastPoint.
                        if (forward)
                        {
                            node = node.prev;
                            continue;
                        }
                        else
                        {
                            int intx = Math.Max(point.X, 0);
                            intx = Math.Min(intx, lockedBackground.Width - 1);
                            int inty = Math.Max(point.Y, 0);
                            inty = Math.Min(inty, lockedBackground.Height - 1);
                            lastPoint = new Point(intx, inty);

                            node = node.prev;
                        }
                    }
                    // If no node gave a centred point, or it landed on the tail, only the start is
                    // kept.
                    if (lastPoint != start)
                    {
                        newLine.Add(lastPoint);
                    }
                }
            }

            for (int i = 0; i < newLine.Count; ++i)
            {
                Point point = newLine[i];
                lockedBackground.SetPixel(point.X, point.Y, Color.Lime);
            }


            lockedBackground.UnlockBits();
            return background;
        }

        /// <summary>
        /// Scans the skeleton row by row, left to right, and starts a new DirectionGraphSet at each
        /// pixel that still passes the line test. Each set recolours the line it traces, so this
        /// call changes the skeleton bitmap. The graphs are then pooled into one set, close ends
        /// are joined, and end directions are recomputed. That single set replaces the list.
        /// </summary>
        public void buildGraphSets(Bitmap skeleton, Bitmap original)
        {
            LockBitmap skeletonLckd = new LockBitmap(skeleton);
            LockBitmap originalLckd = new LockBitmap(original);

            Color origColor = Constants.SKELETON_LINE_COLOR_ORIG;


            skeletonLckd.LockBits();
            originalLckd.LockBits();

            int row = 0;
            int col;
            for (; row < skeletonLckd.Height; ++row)
            {
                for (col = 0; col < skeletonLckd.Width; ++col)
                {
                    // buildGraph recolours every pixel it visits, so later scan positions on an
                    // already traced ridge no longer pass this test and each ridge is traced once.
                    // LockBitmap computes the brightness average once and keeps it.
                    if (LockBitmap.testLinePoint(skeletonLckd, originalLckd, col, row, origColor, originalLckd.computeBrightnessAverage()))
                    {
                        // The set's own neighbour test uses the brightness average scaled by
                        // BRIGHTNESS_LIMIT_MULTIPLIER, while the start test above passes the
                        // unscaled average.
                        DirectionGraphSet set = new DirectionGraphSet(ref originalLckd);
                        set.buildGraph(ref skeletonLckd, col, row);
                        directions.Add(set);
                    }
                }
            }

            // Pooling lets joinCloseGraphs connect ends of lines that were traced from different
            // start pixels.
            DirectionGraphSet joined = new DirectionGraphSet(ref originalLckd);
            for (int i = 0; i < directions.Count; ++i)
            {
                directions[i].resetIterator();
                while (directions[i].hasNext())
                {
                    DirectionsGraph g = directions[i].getNext();
                    joined.addGraph(g);
                }
            }
            skeletonLckd.UnlockBits();
            originalLckd.UnlockBits();
            joined.joinCloseGraphs();
            joined.recomputeEndingDirections();

            directions.Clear();
            directions.Add(joined);
        }


        /// <summary>
        /// Builds an FPPoint from each graph end's position and vectorAVG, then sorts it. An end
        /// whose walk meets a line pixel goes to the inside list, unless the node is a crossing, in
        /// which case it is dropped. Any other end goes to the outside list. Expects a bitmap drawn
        /// by drawImprovedSkeleton, and returns the inside list field itself.
        /// </summary>
        public List<FPPoint> findPoints(Bitmap skeleton)
        {
            LockBitmap skeletonLckd = new LockBitmap(skeleton);

            skeletonLckd.LockBits();

            for (int j = 0; j < directions.Count; ++j)
            {
                DirectionGraphSet set = directions[j];

                set.resetIterator();

                while (set.hasNext())
                {
                    DirectionsGraph g = set.getNext();
                    FPPoint p = new FPPoint(g.head.x, g.head.y, g.head.vectorAVG);
                    if (isPointInside(p, ref skeletonLckd))
                    {
                        if (!g.head.isCross)
                            pointsListInside.Add(p);
                    }
                    else
                        pointsListOutside.Add(p);

                    FPPoint p2 = new FPPoint(g.tail.x, g.tail.y, g.tail.vectorAVG);
                    if (isPointInside(p2, ref skeletonLckd))
                    {
                        if (!g.tail.isCross)
                            pointsListInside.Add(p2);
                    }
                    else
                        pointsListOutside.Add(p2);
                }
            }

            skeletonLckd.UnlockBits();

            // Writes the bitmap to a fixed file name in the working directory, replacing any
            // earlier file.
            skeleton.Save("points_with_directions.png", System.Drawing.Imaging.ImageFormat.Png);

            return pointsListInside;
        }

        /// <summary>
        /// Steps out from the point along its direction. Each axis adds its component to its own
        /// DirectionClock and moves by that clock's value. The start pixel itself is never tested;
        /// the first check is one step out. Returns true at the first pixel in
        /// SKELETON_LINE_COLOR_ORIG and false once the walk leaves the bitmap.
        /// </summary>
        private bool isPointInside(FPPoint point, ref LockBitmap skeletonLckd)
        {
            DirectionVector direction = point.direction;
            Point currentPoint = point.getPoint();

            DirectionClock dX = new DirectionClock();
            DirectionClock dY = new DirectionClock();

            dX.add(direction.x);
            dY.add(direction.y);

            currentPoint.X += dX.value;
            currentPoint.Y += dY.value;

            bool entered = false;
            while (skeletonLckd.isInBounds(currentPoint.X, currentPoint.Y))
            {
                if (skeletonLckd.GetPixel(currentPoint.X, currentPoint.Y) == Constants.SKELETON_LINE_COLOR_ORIG)
                    entered = true;

                if (entered)
                    return true;

                dX.add(direction.x);
                dY.add(direction.y);

                currentPoint.X += dX.value;
                currentPoint.Y += dY.value;
            }

            return false;
        }
    }
}
