namespace DaktylDB.PointsClusterization
{
    /// <summary>
    /// Direction classes of <see cref="DaktylDB.Utils.FPCluster"/> that mark two endings facing
    /// each other (a broken ridge).
    /// </summary>
    public static class Constants
    {
        /// <summary>The first point points toward the second one.</summary>
        public static readonly int DIRECTION_INDEX_LR = 0;
        /// <summary>The second point points toward the first one.</summary>
        public static readonly int DIRECTION_INDEX_RL = 8;
    }
}
