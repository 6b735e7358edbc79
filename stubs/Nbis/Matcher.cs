// Stand-in for NBIS written for this project; it is not NIST's NBIS and shares no code with it.
using System;

namespace Nbis
{
    /// <summary>Compares two minutiae sets by plain position and direction, without alignment.</summary>
    public static class Matcher
    {
        private const double MaxDistance = 12.0;
        private const int MaxAngle = 30;

        /// <summary>
        /// Counts the probe minutiae that find an unused gallery minutia within the distance and
        /// direction tolerances; each takes its nearest such one.
        /// </summary>
        public static int Compare(Minutia[] probe, Minutia[] gallery)
        {
            bool[] used = new bool[gallery.Length];
            int score = 0;
            foreach (Minutia p in probe)
            {
                int best = -1;
                double bestDist = double.MaxValue;
                for (int i = 0; i < gallery.Length; i++)
                {
                    Minutia g = gallery[i];
                    if (used[i])
                    {
                        continue;
                    }
                    double dist = Math.Sqrt((double)(p.X - g.X) * (p.X - g.X) + (double)(p.Y - g.Y) * (p.Y - g.Y));
                    int angle = Math.Abs(p.Direction - g.Direction) % 360;
                    if (angle > 180)
                    {
                        angle = 360 - angle;
                    }
                    if (dist <= MaxDistance && angle <= MaxAngle && dist < bestDist)
                    {
                        best = i;
                        bestDist = dist;
                    }
                }
                if (best >= 0)
                {
                    used[best] = true;
                    score++;
                }
            }
            return score;
        }
    }
}
