/*
 * Traces one connected skeleton line into a set of graphs and later merges graphs whose ends
 * nearly meet. buildGraph walks pixels from a start point and recolours each visited pixel, so no
 * pixel is traced twice. Wherever a pixel has several untraced neighbours, the line splits into
 * child graphs. The tree is then reshaped through connectLongestChildRecursive, and graphs no
 * longer than SHORT_DEAD_END_LENGTH are dropped. Callers read the graphs through one shared cursor
 * that resetIterator rewinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using DaktylDB.Utils;

namespace DaktylDB.FeatureDetection
{
    public class DirectionGraphSet
    {
        /// <summary>
        /// Average brightness of the original times BRIGHTNESS_LIMIT_MULTIPLIER; passed to the
        /// neighbour test in createNodeOnPoint.
        /// </summary>
        private float brightnessLimit;
        public LockBitmap originalBitmap { get; private set; }
        private List<DirectionsGraph> directionGraphs = new List<DirectionsGraph>();
        /// <summary>
        /// Cursor for hasNext and getNext, shared by every reader of this set, so each new walk
        /// must begin with resetIterator.
        /// </summary>
        private int currentIndex = 0;

        /// <summary>
        /// Pixels still in ORIG_COLOR are untraced, and tracing rewrites them to NEW_COLOR.
        /// Painting a pixel NEW_COLOR for a while hides it from a trace, and restoring ORIG_COLOR
        /// makes it a valid start again.
        /// </summary>
        public static readonly System.Drawing.Color ORIG_COLOR = Constants.SKELETON_LINE_COLOR_ORIG;
        public static readonly System.Drawing.Color NEW_COLOR = Constants.SKELETON_LINE_COLOR_PROCESSED;


        public DirectionGraphSet(ref LockBitmap original)
        {
            originalBitmap = original;
            brightnessLimit = originalBitmap.computeBrightnessAverage() * Constants.BRIGHTNESS_LIMIT_MULTIPLIER;
        }

        public DirectionsGraph getNext()
        {
            if (hasNext())
                return directionGraphs[currentIndex++];
            else
                return null;
        }

        public bool hasNext()
        {
            if (directionGraphs.Count > currentIndex)
                return true;
            else
                return false;
        }

        public void resetIterator()
        {
            currentIndex = 0;
        }

        public void addGraph(DirectionsGraph g)
        {
            directionGraphs.Add(g);
        }

        public void buildGraph(ref LockBitmap bitmap, int x, int y)
        {
            buildGraphFrom(ref bitmap, x, y);
            joinGraphs();
        }


        /// <summary>
        /// Branches on how many untraced line neighbours the start pixel has. With none, the set
        /// keeps a one-pixel graph. With one, the start is an end and one trace follows it. With
        /// two, the start lies mid-line, so a second graph rooted at the same pixel becomes a child
        /// and each graph traces one side. With three or more, the start is marked a crossing and
        /// each neighbour after the first gets its own child graph.
        /// </summary>
        private void buildGraphFrom(ref LockBitmap bitmap, int x, int y)
        {
            List<DirectionsGraphNode> neighbours = new List<DirectionsGraphNode>(8);
            //wygenerować węzły
            DirectionsGraphNode node = new DirectionsGraphNode(x, y, false, null, null);

            DirectionsGraph baseGraph = new DirectionsGraph();
            baseGraph.addNodeToBeginning(node);
            // baseGraph must be first in the list, because joinGraphs takes index 0 as the root.
            directionGraphs.Add(baseGraph);

            bitmap.SetPixel(node.x, node.y, NEW_COLOR);

            //wygenerować kolejkę sąsiednich pikseli
            fillNeighbourNodes(ref bitmap, ref neighbours, node.x, node.y);
            if (neighbours.Count == 1)
            {
                buildGraphWithHead(ref bitmap, baseGraph, neighbours[0].x, neighbours[0].y);
            }
            else if (neighbours.Count == 2)
            {
                DirectionsGraph secondGraph = new DirectionsGraph();
                secondGraph.addNodeToBeginning(new DirectionsGraphNode(node.x, node.y, false, null, null));
                secondGraph.parentGraph = baseGraph;
                baseGraph.childrenGraphs.Add(secondGraph);
                directionGraphs.Add(secondGraph);

                // Hiding the second neighbour keeps the first trace from running into it and
                // taking the other side; it is restored just before its own trace.
                bitmap.SetPixel(neighbours[1].x, neighbours[1].y, NEW_COLOR);

                buildGraphWithHead(ref bitmap, baseGraph, neighbours[0].x, neighbours[0].y);
                bitmap.SetPixel(neighbours[1].x, neighbours[1].y, ORIG_COLOR);
                buildGraphWithHead(ref bitmap, secondGraph, neighbours[1].x, neighbours[1].y);
            }
            else if (neighbours.Count > 0)
            {
                // Every other branch is hidden before the first trace, for the same reason as in
                // the two-neighbour case.
                for (int i = 1; i < neighbours.Count; ++i)
                {
                    bitmap.SetPixel(neighbours[i].x, neighbours[i].y, NEW_COLOR);
                }

                node.isCross = true;
                bitmap.SetPixel(neighbours[0].x, neighbours[0].y, ORIG_COLOR);
                buildGraphWithHead(ref bitmap, baseGraph, neighbours[0].x, neighbours[0].y);

                for (int i = 1; i < neighbours.Count; ++i)
                {
                    DirectionsGraph crossGraph = new DirectionsGraph();
                    crossGraph.addNodeToBeginning(new DirectionsGraphNode(node.x, node.y, true, null, null));
                    crossGraph.parentGraph = baseGraph;
                    baseGraph.childrenGraphs.Add(crossGraph);
                    directionGraphs.Add(crossGraph);
                    bitmap.SetPixel(neighbours[i].x, neighbours[i].y, ORIG_COLOR);
                    buildGraphWithHead(ref bitmap, crossGraph, neighbours[i].x, neighbours[i].y);

                }
            }
        }

        /// <summary>
        /// Extends graph from (x, y), appending one pixel per step while exactly one untraced
        /// neighbour exists. A dequeued pixel no longer in the original colour is skipped, so a
        /// pixel taken by another branch ends the walk. At a pixel with two or more untraced
        /// neighbours, buildSubgraphs starts one child graph per neighbour and calls back here, so
        /// nested branches deepen the call stack. The walk then stops.
        /// </summary>
        private void buildGraphWithHead(ref LockBitmap bitmap, DirectionsGraph graph, int x, int y)
        {
            Color origColor = Constants.SKELETON_LINE_COLOR_ORIG;
            Color newColor = Constants.SKELETON_LINE_COLOR_PROCESSED;

            List<DirectionsGraphNode> neighbours = new List<DirectionsGraphNode>(8);

            Queue<Point> queue = new Queue<Point>();

            //wygenerować węzeł
            DirectionsGraphNode nextNode = new DirectionsGraphNode(x, y, false, null, null);
            graph.addNodeToEnd(nextNode);

            //wygenerować kolejkę sąsiednich pikseli.
            queue.Enqueue(new Point(x, y));

            while (queue.Count > 0)
            {
                Point p = queue.Dequeue();
                Color color = bitmap.GetPixel(p.X, p.Y);
                if (color != origColor) continue;

                bitmap.SetPixel(p.X, p.Y, newColor);
                fillNeighbourNodes(ref bitmap, ref neighbours, p.X, p.Y);

                if (neighbours.Count > 0)
                {
                    if (neighbours.Count > 1)
                    {
                        List<DirectionsGraph> subgraphs = buildSubgraphs(ref bitmap, neighbours, new DirectionsGraphNode(p.X, p.Y, true, null, null));
                        graph.childrenGraphs.AddRange(subgraphs);
                        for (int i = 0; i < subgraphs.Count; ++i)
                        {
                            subgraphs[i].parentGraph = graph;
                        }
                        // The branch pixel is usually already the tail, as the first pixel or the
                        // last one appended; it is added only otherwise, so the end node is not
                        // duplicated.
                        if (graph.tail.x != p.X || graph.tail.y != p.Y)
                        {
                            graph.addPixelToEnd(p.X, p.Y);
                        }
                    }
                    else
                    {
                        // The queue never holds more than one point, so it acts as a loop over a
                        // single path.
                        graph.addNodeToEnd(neighbours[0]);
                        queue.Enqueue(new Point(graph.tail.x, graph.tail.y));
                    }

                    neighbours.Clear();
                }
            }
        }


        /// <summary>
        /// Hides every branch start first, so an earlier branch's trace cannot walk into a later
        /// branch's start, then restores and traces each branch in turn. Each new graph begins at
        /// the shared branch pixel with its crossing flag, and is added to both the returned list
        /// and directionGraphs.
        /// </summary>
        private List<DirectionsGraph> buildSubgraphs(ref LockBitmap bitmap, List<DirectionsGraphNode> currentNodes, DirectionsGraphNode commonNode)
        {
            List<DirectionsGraph> graphs = new List<DirectionsGraph>();
            for (int j = 0; j < currentNodes.Count; ++j)
            {
                bitmap.SetPixel(currentNodes[j].x, currentNodes[j].y, NEW_COLOR);
            }

            for (int i = 0; i < currentNodes.Count; ++i)
            {
                DirectionsGraph graphtoAdd = new DirectionsGraph();
                graphs.Add(graphtoAdd);
                graphtoAdd.addPixelToBeginning(commonNode.x, commonNode.y);
                graphtoAdd.head.isCross = commonNode.isCross;
                directionGraphs.Add(graphtoAdd);
                bitmap.SetPixel(currentNodes[i].x, currentNodes[i].y, ORIG_COLOR);
                buildGraphWithHead(ref bitmap, graphtoAdd, currentNodes[i].x, currentNodes[i].y);
            }

            return graphs;
        }

        /// <summary>
        /// Collects untraced line pixels among the 8 neighbours, orthogonal ones before diagonals.
        /// That order decides which pixel is neighbours[0] and gets traced in the base graph.
        /// Example: at (5, 5) with line pixels at (6, 6) and (4, 5), the list is (4, 5) then (6,
        /// 6).
        /// </summary>
        private void fillNeighbourNodes(ref LockBitmap bitmap, ref List<DirectionsGraphNode> nodesList, int x, int y)
        {
            createNodeOnPoint(ref bitmap, ref nodesList, x - 1, y);
            createNodeOnPoint(ref bitmap, ref nodesList, x + 1, y);
            createNodeOnPoint(ref bitmap, ref nodesList, x, y - 1);
            createNodeOnPoint(ref bitmap, ref nodesList, x, y + 1);
            createNodeOnPoint(ref bitmap, ref nodesList, x - 1, y - 1);
            createNodeOnPoint(ref bitmap, ref nodesList, x + 1, y + 1);
            createNodeOnPoint(ref bitmap, ref nodesList, x + 1, y - 1);
            createNodeOnPoint(ref bitmap, ref nodesList, x - 1, y + 1);
        }

        /// <summary>
        /// Coordinates outside the bitmap are dropped before the line test, so edge pixels just
        /// have fewer neighbours.
        /// </summary>
        private void createNodeOnPoint(ref LockBitmap bitmap, ref List<DirectionsGraphNode> currentNodes, int x, int y)
        {
            if (x < 0 || x >= bitmap.Width) return;
            if (y < 0 || y >= bitmap.Height) return;

            if (LockBitmap.testLinePoint(bitmap, originalBitmap, x, y, Constants.SKELETON_LINE_COLOR_ORIG, brightnessLimit))
            {
                currentNodes.Add(new DirectionsGraphNode(x, y, false, null, null));
            }
        }


        /// <summary>
        /// The root's connectLongestChildRecursive result, with the root appended last, is filtered
        /// for short graphs and replaces directionGraphs. Graphs not returned by that call leave
        /// the set.
        /// </summary>
        private void joinGraphs()
        {
            directionGraphs = connectChildrenGraphs(directionGraphs[0]);
            directionGraphs = removeShortLines(directionGraphs);
        }

        private List<DirectionsGraph> connectChildrenGraphs(DirectionsGraph baseGraph)
        {
            List<DirectionsGraph> joinedRecursive = baseGraph.connectLongestChildRecursive();
            joinedRecursive.Add(baseGraph);
            return joinedRecursive;
        }

        /// <summary>
        /// Keeps graphs longer than SHORT_DEAD_END_LENGTH, then removes short graphs from each kept
        /// graph's children too. If the limit were 5, a graph of length 5 would be dropped and one
        /// of length 6 kept.
        /// </summary>
        private List<DirectionsGraph> removeShortLines(List<DirectionsGraph> directionGraphs)
        {
            List<DirectionsGraph> finalDirectionGraphs = new List<DirectionsGraph>(directionGraphs.Count);

            for (int i = 0; i < directionGraphs.Count; ++i)
            {
                DirectionsGraph graph = directionGraphs[i];
                if (graph.length > Constants.SHORT_DEAD_END_LENGTH)
                {
                    finalDirectionGraphs.Add(graph);
                }
            }

            for (int i = 0; i < finalDirectionGraphs.Count; ++i)
            {
                finalDirectionGraphs[i].childrenGraphs.RemoveAll(graph => graph.length <= Constants.SHORT_DEAD_END_LENGTH);
            }

            return finalDirectionGraphs;
        }


        /// <summary>
        /// When USE_LINE_REPAIRER is set, each graph is first adjusted against the original image,
        /// and joining runs on the adjusted graphs.
        /// </summary>
        public void joinCloseGraphs()
        {
            if (Constants.USE_LINE_REPAIRER)
            {
                for (int i = 0; i < directionGraphs.Count; ++i)
                {
                    directionGraphs[i].smootherLineRepairer(originalBitmap);
                }
            }
            directionGraphs = connectCloseGraphs(directionGraphs);
        }


        /// <summary>
        /// Compares every pair of graphs and links them into one path when an end of the second is
        /// close to an end of the first. reverse sets the direction: if the heads are close, the
        /// first is reversed before the second is appended. If the second head is near the first
        /// tail, it is appended as is. If the tails are close, the second is reversed. When close
        /// ends differ in position, the first graph's end pixel is added to the second to bridge
        /// the gap. Absorbed IDs collect in toRemove and are removed at the end.
        /// </summary>
        private List<DirectionsGraph> connectCloseGraphs(List<DirectionsGraph> directionGraphs)
        {
            List<int> toRemove = new List<int>(directionGraphs.Count);

            for (int i = 0; i < directionGraphs.Count; ++i)
            {
                if (toRemove.Contains(directionGraphs[i].ID))
                    continue;

                DirectionsGraph firstGraph = directionGraphs[i];
                for (int j = i + 1; j < directionGraphs.Count; ++j)
                {
                    DirectionsGraph secondGraph = directionGraphs[j];
                    if (toRemove.Contains(firstGraph.ID) || toRemove.Contains(secondGraph.ID))
                        continue;

                    if (secondGraph.head.isCloseTo(firstGraph.head))
                    {
                        if (!secondGraph.head.hasSameCoordsAs(firstGraph.head))
                        {
                            secondGraph.addPixelToBeginning(firstGraph.head.x, firstGraph.head.y);
                        }

                        firstGraph.reverse();
                        firstGraph.concat(secondGraph);
                    }
                    else if (secondGraph.head.isCloseTo(firstGraph.tail))
                    {

                        if (!secondGraph.head.hasSameCoordsAs(firstGraph.tail))
                        {
                            secondGraph.addPixelToBeginning(firstGraph.tail.x, firstGraph.tail.y);
                        }

                        firstGraph.concat(secondGraph);
                    }
                    else if (secondGraph.tail.isCloseTo(firstGraph.head))
                    {
                        if (!secondGraph.tail.hasSameCoordsAs(firstGraph.head))
                        {
                            secondGraph.addPixelToEnd(firstGraph.head.x, firstGraph.head.y);
                        }
                        // Here the first graph is appended to the second. concat also gives the
                        // first graph the joined head, tail and length, so removing the second
                        // loses nothing.
                        secondGraph.concat(firstGraph);
                    }
                    else if (secondGraph.tail.isCloseTo(firstGraph.tail))
                    {
                        if (!secondGraph.tail.hasSameCoordsAs(firstGraph.tail))
                        {
                            secondGraph.addPixelToEnd(firstGraph.tail.x, firstGraph.tail.y);
                        }

                        secondGraph.reverse();
                        firstGraph.concat(secondGraph);
                    }
                    else
                    {
                        continue;
                    }

                    // After a join, j restarts at i + 1, so the grown graph is compared again with
                    // every later graph and can absorb several in turn.
                    j = i;
                    toRemove.Add(secondGraph.ID);
                }

            }

            for (int i = 0; i < toRemove.Count; ++i)
            {
                directionGraphs.RemoveAll(g => toRemove.Contains(g.ID));
            }

            return directionGraphs;
        }

        /// <summary>
        /// Runs after joining, since reverse and concat change which nodes are heads and tails.
        /// </summary>
        public void recomputeEndingDirections()
        {
            for (int i = 0; i < directionGraphs.Count; ++i)
            {
                directionGraphs[i].recomputeEndingsVectors();
            }
        }
    }

}
