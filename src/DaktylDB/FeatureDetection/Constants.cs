using DaktylDB.Utils;
using System.Drawing;

namespace DaktylDB.FeatureDetection {
    /// <summary>
    /// This class is a repository of constant data
    /// </summary>
    public static class Constants {
        /// <summary>
        /// Value of the simple Floodfill points detection mehod switch
        /// </summary>
        public const int SIMPLE_FLOODFILL_POINTS_DETECTION = 0;
        /// <summary>
        /// Value of the direction detector points detection mehod switch
        /// </summary>
        public const int DIRECTION_DETECTOR_POINTS_DETECTION = 1;

        /// <summary>
        /// Weight of the clock-hand moving average. With 2, each new direction counts half: (old*1
        /// + new)/2.
        /// </summary>
        public static readonly int MOVING_AVERAGE_STRENGTH = 2;
        /// <summary>
        /// Leaf child graphs shorter than this many nodes are not joined into their parent line.
        /// They are handed back as candidates for point detection.
        /// </summary>
        public static readonly int SHORT_DEAD_END_LENGTH = 5;
        /// <summary>
        /// BRIGHTNESS_AVERAGE_STEP is not read anywhere.
        /// </summary>
        public static readonly int BRIGHTNESS_AVERAGE_STEP = 3;
        public static readonly float BRIGHTNESS_LIMIT_MULTIPLIER = 1;
        public static readonly Color SKELETON_LINE_COLOR_PROCESSED = Color.FromArgb(255, 255, 0, 0);
        public static readonly Color SKELETON_LINE_COLOR_ORIG = Color.FromArgb(255, 255, 255, 255);
        public static readonly Color SKELETON_BACKGROUND_COLOR = Color.FromArgb(255, 0, 0, 0);
        /// <summary>
        /// The maximum distance (X and Y independently) on which the points are considered to be one
        /// </summary>
        public static readonly int CLOSE_POINTS_MAX_DISTANCE = 3;
        /// <summary>
        /// Indicates if the "Smooth line repairer" should be used
        /// </summary>
        public static readonly bool USE_LINE_REPAIRER = false;
        /// <summary>
        /// The ID of points detection method that should be used. <see cref="SIMPLE_FLOODFILL_POINTS_DETECTION"/>
        /// </summary>
        public static readonly int POINTS_DETECTION_METHOD = DIRECTION_DETECTOR_POINTS_DETECTION;
        /// <summary>
        /// The maximum depth of node-to-node vector recomputing while creating thousands of points
        /// </summary>
        public static readonly int VECTOR_RECOMPUTE_MAX_DEPTH = 10;
        /// <summary>
        /// Indicates if the weighted moving avg should be used while recomputing node-to-node vectors
        /// </summary>
        public static readonly bool RECOMPUTE_VECTOR_USE_MOVING_AVG = true;
    }
}
