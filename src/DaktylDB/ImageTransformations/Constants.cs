/*
 * Fixed settings for the ridge-image pipeline: grayscale channel weights that sum to exactly 1.0,
 * a threshold multiplier, switches that pick between alternative binarization, regularization and
 * orientation methods, and a ridge-following step size.
 */
using System;

namespace DaktylDB.ImageTransformations
{
    public static class Constants
    {
        public static readonly double GRAYSCALE_FILTER_RED_COEFF = 0.2125;
        public static readonly double GRAYSCALE_FILTER_GREEN_COEFF = 0.7154;
        public static readonly double GRAYSCALE_FILTER_BLUE_COEFF = 0.0721;

        public static readonly int THRESHOLD_FILTER_MULTIPLIER = 200;

        public static readonly Boolean USE_CONVEX_THRESHOLD = true;

        public static readonly Boolean USE_MALTONI_REGULARIZATION = true;
        public static readonly Boolean USE_TANGENT_LOCAL_DIRECTION_COMPUTATION = true;

        public static readonly int RIDGE_FOLLOWING_STEP = 1;
    }
}
