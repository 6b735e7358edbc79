using System;
using System.Linq;
using DaktylDB.Utils;

namespace DaktylDB.FeatureDetection {
    /// <summary>
    /// A graph node: represents X and Y coordinates of a detected point; carries links to nodes succeeding/preceeding this node.
    /// Stores smoothed vector - average vector composed from vectors from the previous four nodes.
    /// Provides quick and easy access to the X and Y coordinates.
    /// </summary>
    public class DirectionsGraphNode {
        /// <summary>
        /// X coordinate of the node
        /// </summary>
        public int x { get; private set; }
        /// <summary>
        /// Y coordinate of the node
        /// </summary>
        public int y { get; private set; }
        /// <summary>
        /// Indicates whether the graph has branches in the node we are at. Used as mapping for debug, nor required by the algorithm
        /// </summary>
        public bool isCross;
        /// <summary>
        /// Previous node in the graph, mostly not <see cref="null"/> because DirectionGraphNode represents only a pixel inside a graph
        /// </summary>
        public DirectionsGraphNode prev { get; private set; }
        /// <summary>
        /// Next node in the graph, mostly not <see cref="null"/> because DirectionGraphNode represents only a pixel inside a graph
        /// </summary>
        public DirectionsGraphNode next { get; private set; }
        /// <summary>
        /// Normal vector of this node, computed by <see cref="computeDirectionVector"/> method
        /// and recomputed by <see cref="connectPrev(DirectionGraphNode)"/> and <see cref="connectNext(DirectionsGraphNode)"/>
        /// node connection methods. 
        /// </summary>
        public DirectionVector vector { get; private set; }
        /// <summary>
        /// Average of node's normal vector, previous node vector and vectors represented by two nodes on from this node.
        /// Should work just like moving average, but it is much faster, requires less code etc.
        /// </summary>
        public DirectionVector vectorAVG {
            get {
                if (_vectorAVG == null) {
                    fillAverageValue();
                }
                // The average is computed lazily, the first time it is read, and then cached.
                // Relinking clears the cache; moveTo does not, so after it the value can go stale
                // unless the recompute methods overwrite it.
                return _vectorAVG.Value;
            } private set { }
        }

        private DirectionVector? _vectorAVG = null;

        public DirectionsGraphNode(int x, int y, bool isCross = false, DirectionsGraphNode prev = null, DirectionsGraphNode next = null) {
            this.x = x;
            this.y = y;
            this.isCross = isCross;
            this.prev = prev;
            this.next = next;
            // A node created without neighbours gets no vector here. computeDirectionVector
            // returns early and vector keeps its default value.
            this.computeDirectionVector();
        }
        /// <summary>
        /// Gets the next node in the graph, extremely simple overloading of "++" operator
        /// to support instance-to-next iteration just like normal graphs do
        /// </summary>
        public static DirectionsGraphNode operator ++(DirectionsGraphNode node) {
            return node.next;
        }
        /// <summary>
        /// Gets the prev node in the graph, extremely simple overloading of "--" operator
        /// to support instance-to-prev iteration just like normal graphs do
        /// </summary>
        public static DirectionsGraphNode operator --(DirectionsGraphNode node) {
            return node.prev;
        }
        /// <summary>
        /// Makes prev node the prev node of this instance. Recomputes vectors substituting this instance, calculating vector changes between this instance and prev node.
        /// </summary>
        public void connectPrev(DirectionsGraphNode prev) {
            this.prev = prev;
            this._vectorAVG = null;
            this.computeDirectionVector();
        }
        /// <summary>
        /// Makes next node the next node of this instance. Recomputes vectors substituting this instance, calculating vector changes between this instance and next node.
        /// </summary>
        public void connectNext(DirectionsGraphNode next) {
            this.next = next;
            this._vectorAVG = null;
            this.computeDirectionVector();
        }
        /// <summary>
        /// Computes difference between the previous and next nodes. If prev node or next node is <see cref="null"/>, the vector is computed between these two nodes
        /// only in the valid exisistng way.
        /// <example>If rpev == null, direction is computed next->this</example>
        /// </summary>
        public void computeDirectionVector() {
            if (prev == null && next == null) {
                return; //Cannot do anything - isolated node
            }

            // A missing neighbour is replaced by the node itself, so an end node's vector spans
            // only this node and its one neighbour.
            DirectionsGraphNode tempPrev = (prev == null) ? this : prev;
            DirectionsGraphNode tempNext = (next == null) ? this : next;

            vector = new DirectionVector(tempPrev.x, tempPrev.y, tempNext.x, tempNext.y);
        }
        /// <summary>
        /// Returns <see cref="true"/> if the give node has the same X and Y as specified in this instance
        /// </summary>
        public bool hasSameCoordsAs(DirectionsGraphNode node) {
            return (x == node.x && y == node.y);
        }
        /// <summary>
        /// Determines whether the point represented by this node and point represented by the givent node,
        /// placed by parameter, are so close that they can be considered the same point. Current implementation
        /// works only with points with the maximum distance specified by const in 
        /// <see cref="Constants.CLOSE_POINTS_MAX_DISTANCE"/> in the arbitrary axis of a bitmap.
        /// </summary>
        public bool isCloseTo(DirectionsGraphNode node) {
            // This is a square test per axis, not a Euclidean distance. With a limit of 3, (0,0)
            // and (3,3) count as close, but (0,0) and (4,0) do not.
            int xDiff = Math.Abs(x - node.x);
            int yDiff = Math.Abs(y - node.y);
            if (xDiff > Constants.CLOSE_POINTS_MAX_DISTANCE) {
                return false;
            } else if (yDiff > Constants.CLOSE_POINTS_MAX_DISTANCE) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Moves this instance to the given position; if the position specified is not presizely the new instance (x, y) position,
        /// the graph is a bit less valid, because the vectors of the two nodes apart - the one from which we come and the one 
        /// where we ary - are not correct, the new position added to the vectors can be easily pointless.
        /// </summary>
        public void moveTo(int x, int y) {
            // Vectors are not recomputed here, for this node or for its neighbours.
            this.x = x;
            this.y = y;
        }
        /// <summary>
        /// Computes the average from the <see cref="vector"/>s (normal vectors) of two succeeding and two previous nodes of the current node.
        /// This should be in fact very similar to moving average, but much faster. Works best when the window size equals two (computes average from 
        /// four vectors).
        /// </summary>
        private void fillAverageValue() {
            // Each side averages up to two neighbour vectors, then the two sides are averaged. If
            // a side has no neighbours, this node's own vector stands in for it.
            DirectionVector avgNext = this.vector;
            DirectionVector avgPrev = this.vector;
            if (next != null) {
                avgNext = next.vector;
                if (next.next != null) {
                    avgNext = DirectionVector.avg(avgNext, next.next.vector);
                }
            }
            if (prev != null) {
                avgPrev = prev.vector;
                if (prev.prev != null) {
                    avgPrev = DirectionVector.avg(avgPrev, prev.prev.vector);
                }
            }
            _vectorAVG = DirectionVector.avg(avgNext, avgPrev);
        }
        /// <summary>
        /// Supporter method for "connectLongestChildRecursive()" in <see cref="DirectionsGraph"/>
        /// </summary>
        public DirectionVector recomputeEndingVector() {
            if (this.next != null) {
                // A head, which has a next, walks forward and a tail walks backward. An isolated
                // node keeps its current vector.
                return recomputeVectorByNext(Constants.VECTOR_RECOMPUTE_MAX_DEPTH);
            } else if (this.prev != null) {
                return recomputeVectorByPrev(Constants.VECTOR_RECOMPUTE_MAX_DEPTH);
            }
            return vector;
        }

        private DirectionVector recomputeVectorByNext(int maxDepth) {
            if (next == null) {
                throw new InvalidOperationException("Check if the current node has next node specified before calling");
            }
            if (prev != null) {
                // Vectors point from the inner side towards the outer side, for example from next
                // towards prev. The opposite walk builds them the other way round.
                vector = new DirectionVector(next.x, next.y, prev.x, prev.y);
            } else {
                vector = new DirectionVector(next.x, next.y, x, y);
            }
            DirectionVector avgVector = vector;
            // Recursion is capped at VECTOR_RECOMPUTE_MAX_DEPTH steps, so at most 11 nodes near
            // each end are rewritten, keeping the cost bounded on long chains.
            if (maxDepth > 0 && next.next != null) {
                avgVector = next.recomputeVectorByNext(maxDepth - 1);
            }
            if (Constants.RECOMPUTE_VECTOR_USE_MOVING_AVG) {
                // Each node blends its own vector with the already-smoothed value of the node
                // behind it. This also refreshes the cached vectorAVG of every visited node.
                _vectorAVG = DirectionVector.avgMovingExp(vector, avgVector);
            } else {
                _vectorAVG = DirectionVector.avg(vector, avgVector);
            }
            return vectorAVG;
        }

        private DirectionVector recomputeVectorByPrev(int maxDepth) {
            if (prev == null) {
                throw new InvalidOperationException("Check if the current node has prev node specified before calling");
            }
            if (next != null) {
                vector = new DirectionVector(prev.x, prev.y, next.x, next.y);
            } else {
                vector = new DirectionVector(prev.x, prev.y, x, y);
            }
            DirectionVector avgVector = vector;
            if (maxDepth > 0 && prev.prev != null) {
                avgVector = prev.recomputeVectorByPrev(maxDepth - 1);
            }
            if (Constants.RECOMPUTE_VECTOR_USE_MOVING_AVG) {
                _vectorAVG = DirectionVector.avgMovingExp(vector, avgVector);
            } else {
                _vectorAVG = DirectionVector.avg(vector, avgVector);
            }
            return vectorAVG;
        }
        
        public override string ToString() {
            return "<" + x + ", " + y + ">";
        }
    }
}
