using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

namespace DaktylDB.FeatureDetection {
    /// <summary>
    /// A simple supporter class to provide global unique ID to a <see cref="DirectionsGraph"/>
    /// </summary>
    static class DirectionsGraphIDProvider {
        /// <summary>
        /// ID of the next graph
        /// </summary>
        private static int nextID = 1;
        /// <summary>
        /// Gets ID for a new graph
        /// </summary>
        public static int getID() {
            return nextID++;
        }
    }
    /// <summary>
    /// Bidirectional graph representing a "direction chain" - a line in the skeleton image
    /// </summary>
    public class DirectionsGraph {
        /// <summary>
        /// Unique ID foi the graph
        /// </summary>
        public int ID { get; private set; }
        /// <summary>
        /// Total length of the graph (meaning a count of <see cref="DirectionsGraphNode"/> objects substituting a graph
        /// - if there are 123 nodes in graph, its length is 123 even if its head.next.next.next.next... == tail)
        /// </summary>
        public int length { get; private set; }
        /// <summary>
        /// Head (left in horizontal direction) - start of the graph. Can be ==null if graph is empty
        /// </summary>
        public DirectionsGraphNode head { get; private set; }
        /// <summary>
        /// Tail (right in horizontal direction) - end of the graph
        /// </summary>
        public DirectionsGraphNode tail { get; private set; }
        /// <summary>
        /// If this graph is a child of some other graph, this points to the parent
        /// </summary>
        public DirectionsGraph parentGraph { get; set; }
        /// <summary>
        /// A list containing all child graphs
        /// </summary>
        public List<DirectionsGraph> childrenGraphs;

        /// <summary>
        /// Creates an empty graph
        /// </summary>
        public DirectionsGraph() {
            // IDs come from a static counter, so they are unique only within the process.
            // connectLongestChildRecursive removes children by matching these IDs.
            ID = DirectionsGraphIDProvider.getID();
            head = null;
            tail = null;
            childrenGraphs = new List<DirectionsGraph>();
        }
        /// <summary>
        /// Adds the given node to the first position in the graph - on the head
        /// </summary>
        public void addNodeToBeginning(DirectionsGraphNode node) {
            if (head == null) {
                head = node;
                tail = head;
                length++;
            } else {
                // Linking through connectNext and connectPrev recomputes the direction vectors of
                // both nodes at the join.
                node.connectNext(head);
                head.connectPrev(node);
                head = node;
                length++;
            }
        }
        /// <summary>
        /// Adds the new node with the given X and Y coordinates to the first position in the graph - on the head
        /// </summary>
        public void addPixelToBeginning(int x, int y) {
            this.addNodeToBeginning(new DirectionsGraphNode(x, y));
        }
        /// <summary>
        /// Adds the given node to the end of the graph - on the tail
        /// </summary>
        public void addNodeToEnd(DirectionsGraphNode node) {
            if (head == null) {
                head = node;
                tail = head;
                length++;
            } else {
                node.connectPrev(tail);
                tail.connectNext(node);
                tail = node;
                length++;
            }
        }
        /// <summary>
        /// Adds the new node with the given X and Y coordinates to the end of the graph - on the tail
        /// </summary>
        public void addPixelToEnd(int x, int y) {
            this.addNodeToEnd(new DirectionsGraphNode(x, y));
        }
        /// <summary>
        /// Repairs the line by moving each node to the "center of the line" and removing close/succeeding nodes
        /// </summary>
        public void smootherLineRepairer(Utils.LockBitmap original) {
            // A node is removed when the repairer reports that it lands on the same point as the
            // one before. A removed end node hands the head or tail on to its neighbour.
            DirectionsGraphNode actual = head;
            LineRepairer repairer = new LineRepairer(original.computeBrightnessAverage());
            while (actual != null) {
                Point newPoint;
                bool removeActual;
                repairer.movePointToLineCenter(new Point(actual.x, actual.y), original, out newPoint, out removeActual);
                if (removeActual) {
                    if (actual.prev != null) {
                        actual.prev.connectNext(actual.next);
                    } else {
                        head = actual.next;
                    }
                    if (actual.next != null) {
                        actual.next.connectPrev(actual.prev);
                    } else {
                        tail = actual.prev;
                    }
                    length--;
                    actual = actual.next;
                } else {
                    // The repaired position is clamped into the bitmap, so a moved node always has
                    // valid pixel coordinates.
                    int x = Math.Max(newPoint.X, 0);
                    x = Math.Min(x, original.Width - 1);
                    int y = Math.Max(newPoint.Y, 0);
                    y = Math.Min(y, original.Height - 1);
                    actual.moveTo(x, y);
                    actual = actual.next;
                }
            }
        }
        /// <summary>
        /// Reverses this instance
        /// </summary>
        public void reverse() {
            // Walks from the tail back towards the head, relinking each node to its old
            // predecessor as its new next. For example, the chain A-B-C becomes C-B-A. The old
            // tail becomes the head.
            DirectionsGraphNode oldTail = tail;
            DirectionsGraphNode actual = oldTail;
            DirectionsGraphNode currentPrev = tail.prev;
            DirectionsGraphNode nextSave;

            while (currentPrev != null) {
                nextSave = currentPrev.prev;
                actual.connectNext(currentPrev);
                currentPrev.connectPrev(actual);
                // The ++ operator returns node.next, so this steps onto the node that was just
                // linked.
                actual++;
                currentPrev = nextSave;
            }
            this.head = oldTail;
            this.tail = actual;
            // Clears the old end links. Without this, the new head would still point back to B,
            // and the new tail would still point on to a stale next.
            head.connectPrev(null);
            tail.connectNext(null);
        }
        /// <summary>
        /// Perform graph concatenation - Concatenates the current instance with the the specified graph. Neither
        /// <see cref="DirectionsGraph.head"/> nor <see cref="DirectionsGraph.tail"/> of two joinable emgedged graphs
        /// are not perfectly joinable because there is a straight line between them.
        /// </summary>
        public void concat(DirectionsGraph graph) {
            // The other graph's head has the same pixel as this tail, so linking starts at
            // graph.head.next to avoid a duplicate node. This is also why the length drops by one,
            // e.g. 10 + 6 - 1 = 15. Requires the other graph to have at least two nodes.
            tail.connectNext(graph.head.next);
            graph.head.next.connectPrev(tail);
            // Both graphs end up sharing the same head, tail and length. The other graph then
            // stands for the same joined chain.
            graph.head = head;
            tail = graph.tail;
            length = length + graph.length - 1;
            graph.length = length;
        }
        /// <summary>
        /// Determines whether this instance has the same head, tail and length as the specified graph
        /// </summary>
        public bool isSameAs(DirectionsGraph g) {
            // Only the end coordinates and the length are compared, not the inner nodes.
            return head.hasSameCoordsAs(g.head) && tail.hasSameCoordsAs(g.tail) && (length == g.length);
        }
        /// <summary>
        /// Perform connection of the longest children of the graph, starting this method from the "root" graph means connecting 
        /// all graphs in a tree so that we get a full skeleton line. Result list contains all detected points not representing
        /// a long line section (""big part" of the line) as <see cref="DirectionsGraph"/> objects, so the line detector can compute
        /// deatiled information about them
        /// </summary>
        /// <returns><see cref="List{T}"/> of child graphs which should be left for the point detector; it means that child graph should
        /// be used to find "detailed line points" like endings or brunches, so it is not a part of any line (or, like, a line with not enough length)</returns>
        public List<DirectionsGraph> connectLongestChildRecursive() {
            // A leaf graph has nothing to join and gives back no leftover graphs.
            if (this.childrenGraphs.Count < 1) {
                return new List<DirectionsGraph>();
            }
            List<DirectionsGraph> result = new List<DirectionsGraph>(childrenGraphs.Count);
            List<DirectionsGraph> tempList = new List<DirectionsGraph>(childrenGraphs.Count);
            //Prepare the list for effective sort
            for (int i = 0; i < childrenGraphs.Count; ++i) {
                DirectionsGraph actual = childrenGraphs[i];
                // Children are resolved first, depth first, so each child's length already
                // includes its own joined descendants before sorting.
                result.AddRange(actual.connectLongestChildRecursive());
                tempList.Add(actual);
            }
            // Sorts by length, descending, so the longest child is tried first and gets attached
            // to this graph.
            tempList.Sort((g1, g2) => -1*g1.length.CompareTo(g2.length));
            this.childrenGraphs = tempList;

            //First element in the list is the longest one (with the biggest number of nodes)
            var toRemove = new List<int>(this.childrenGraphs.Count);
            for (int i = 0; i < childrenGraphs.Count;) {
                DirectionsGraph actualChild = childrenGraphs[i];
                // Short dead ends without children are left unjoined and passed on for point
                // detection. They are not removed from childrenGraphs.
                if (actualChild.childrenGraphs.Count < 1 && actualChild.length < Constants.SHORT_DEAD_END_LENGTH) {
                    result.Add(actualChild);
                    ++i;
                    continue;
                }
                // Four end-matching cases. Each one orients the two chains so that this tail meets
                // the child head before they are concatenated.
                if (actualChild.head.hasSameCoordsAs(this.head)) {
                    this.reverse();
                    this.concat(actualChild);
                } else if (actualChild.head.hasSameCoordsAs(this.tail)) {
                    this.concat(actualChild);
                } else if (actualChild.tail.hasSameCoordsAs(this.head)) {
                    // Here the child absorbs this graph. concat then copies the shared head, tail
                    // and length back into this graph as well.
                    actualChild.concat(this);
                } else if (actualChild.tail.hasSameCoordsAs(this.tail)) {
                    actualChild.reverse();
                    this.concat(actualChild);
                } else {
                    result.Add(actualChild);
                    ++i;
                    continue;
                }
                toRemove.Add(actualChild.ID);
                ++i;
            }
            // A single RemoveAll already removes every matched ID. Repeating it once per entry
            // changes nothing after the first pass.
            for (int i = 0; i < toRemove.Count; ++i) {
                this.childrenGraphs.RemoveAll(g => toRemove.Contains(g.ID));
            }

            return result;
        }
        /// <summary>
        /// Recomputes the vectors for the start node and the end node in this instance
        /// </summary>
        public void recomputeEndingsVectors() {
            // Each end vector is rebuilt by walking inwards, so the outer vector reflects the
            // chain's direction rather than only its last two pixels.
            head.recomputeEndingVector();
            tail.recomputeEndingVector();
        }
    }
}
