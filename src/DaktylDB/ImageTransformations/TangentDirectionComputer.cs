/*
 * Estimates one ridge direction per square window of a darkness image, where higher values mean
 * darker. a and b are diagonal differences over each pixel's four corner neighbours, computed
 * lazily for the whole image on first use. getTangentDirections sums aa, bb and ab per window and
 * converts each window's sums into an angle in (−π/2, π/2]. The outermost rows and columns of
 * windows are left at 0.
 */
using System;

namespace DaktylDB.ImageTransformations
{
    class TangentDirectionComputer
    {
        private int windowSize;
        private double[,] grayImage;
        private double[,] aValues = null;
        private double[,] bValues = null;
        public TangentDirectionComputer(double[,] grayImage, int windowSize)
        {
            this.windowSize = windowSize;
            this.grayImage = grayImage;
        }

        public double[,] getTangentDirections()
        {
            // Always adds one window. For example, 297 / 9 = 33 plus 1 gives 34 windows, even when
            // the width divides evenly.
            int width = grayImage.GetLength(0) / windowSize + 1;
            int height = grayImage.GetLength(1) / windowSize + 1;
            double[,] result = new double[width, height];
            double[,] sumAA = new double[width, height];
            double[,] sumBB = new double[width, height];
            double[,] sumAB = new double[width, height];
            // Skips the one-pixel image border, where the diagonal neighbours would fall outside
            // the array.
            for (int i = 1; i < grayImage.GetLength(0) -1; i++)
            {
                for (int j = 1; j < grayImage.GetLength(1) - 1; j++)
                {
                    int ii = i / windowSize;
                    int jj = j / windowSize;

                    sumAA[ii, jj] +=  a(i, j) * a(i, j);
                    sumBB[ii, jj] += b(i,j) * b(i,j);
                    sumAB[ii, jj] += a(i,j) * b(i,j);
                }
            }

            // Windows in the first and last row and column keep the default angle 0.
            for (int i = 1; i < result.GetLength(0) - 1; i++)
            {
                for (int j = 1; j < result.GetLength(1) - 1; j++)
                {
                    double aaSum = sumAA[i, j];
                    double bbSum = sumBB[i, j];
                    double abSum = sumAB[i, j];

                    // With ab = 0 and aa > bb, the angle is set directly to π/2 below. Otherwise
                    // the divisor is 1.
                    double isYZero = abSum == 0 && aaSum > bbSum ? 0 : 1;
                    double topTerm = 0;
                    if (abSum != 0)
                    {
                        // topTerm is a root of ab·t² + (aa − bb)·t − ab = 0. For example, aa = bb
                        // with ab = 1 gives k = 0 and t = −1, so the angle is −π/4. A flat window
                        // with all three sums at 0 gives t = 0 and angle 0.
                        topTerm = (bbSum - aaSum) / (2 * abSum) - Math.Sign(abSum) * Math.Sqrt(Math.Pow(((bbSum - aaSum) / (2 * abSum)), 2) + 1);
                    }
                    else if (abSum == 0 && aaSum > bbSum)
                    {
                        topTerm = 1;
                    }

                    if (isYZero == 0)
                    {
                        result[i, j] = Math.PI / 2;
                    }
                    else
                    {
                        result[i, j] = Math.Atan(topTerm / isYZero);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The first call fills aValues for the whole image, and later calls only read it. Border
        /// entries stay 0, but getTangentDirections never requests them.
        /// </summary>
        private double a(int i, int j)
        {
            if (aValues != null)
            {
                return aValues[i, j];
            }
            aValues = new double[grayImage.GetLength(0), grayImage.GetLength(1)];
            for (int m = 1; m < aValues.GetLength(0) - 1; m++)
            {
                for (int n = 1; n < aValues.GetLength(1) - 1; n++)
                {
                    // Adds the two i − 1 corners and subtracts the two i + 1 corners, divided by
                    // 4: a difference along x.
                    aValues[m, n] = ((-a1(m, n) + a2(m, n) + a3(m, n) - a4(m, n)) / 4.0);
                }
            }
            return aValues[i, j];
        }

        private double b(int i, int j)
        {
            if (bValues != null)
            {
                return bValues[i, j];
            }
            bValues = new double[grayImage.GetLength(0), grayImage.GetLength(1)];
            for (int m = 1; m < bValues.GetLength(0) - 1; m++)
            {
                for (int n = 1; n < bValues.GetLength(1) - 1; n++)
                {
                    // Adds the two j − 1 corners and subtracts the two j + 1 corners, divided by
                    // 4: a difference along y.
                    bValues[m, n] = ((-a1(m, n) - a2(m, n) + a3(m, n) + a4(m, n)) / 4.0);
                }
            }
            return bValues[i, j];
        }

        /// <summary>
        /// a1 to a4 read the four diagonal neighbours, so i and j must lie between 1 and the array
        /// length minus 2.
        /// </summary>
        private double a1(int i, int j)
        {
            return grayImage[i + 1, j + 1];
        }

        private double a2(int i, int j)
        {
            return grayImage[i - 1, j + 1];
        }

        private double a3(int i, int j)
        {
            return grayImage[i - 1, j - 1];
        }

        private double a4(int i, int j)
        {
            return grayImage[i + 1, j - 1];
        }
    }
}
