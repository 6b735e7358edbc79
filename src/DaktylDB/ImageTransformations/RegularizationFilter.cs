/*
 * Smooths a grayscale image by tracing lines of local gray-level maxima. Each trace starts at a
 * pixel not yet visited and steps along the block orientation. At each step it samples a
 * cross-section perpendicular to that orientation, averages it with the two sections beside it,
 * and smooths it with a 7-tap mask. It then writes the middle few values into a new image. The
 * trace moves to the nearest maximum of each smoothed section and records it in a skeleton grid.
 * The visited grid is shared by all traces, so pixels written by one trace never seed another.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using DaktylDB.Utils;

namespace DaktylDB.ImageTransformations
{
    class RegularizationFilter
    {
        /// <summary>
        /// Indexed [x, y], with the first dimension as the width. It is only read; results go to a
        /// separate array.
        /// </summary>
        private double [,] grayImage;
        /// <summary>
        /// True for start points, trace points and every pixel a section wrote. apply keeps
        /// starting traces until all entries are true.
        /// </summary>
        private bool[,] visited;
        /// <summary>
        /// Points chosen as section maxima while tracing. They are the output of getSkeletonImage
        /// and also the stop condition when a trace meets an earlier one.
        /// </summary>
        private bool[,] skeleton;
        /// <summary>
        /// One angle in radians per windowSize-by-windowSize block, read as [x / windowSize, y /
        /// windowSize]. For example, with windowSize 16, pixel (40, 70) reads block [2, 4].
        /// </summary>
        private double[,] localOrientations;
        /// <summary>
        /// Also the half-length of each section and, halved, the border margin where traces stop.
        /// </summary>
        private int windowSize;

        /// <summary>
        /// Scan cursor for findNextStartPoint. It is kept between calls so each search resumes
        /// where the last one stopped rather than rescanning from the origin.
        /// </summary>
        private int lastStartX = 0;
        private int lastStartY = 0;

        public RegularizationFilter(double[,] grayImage, double [,] localOrientations, int windowSize)
        {
            this.grayImage = grayImage;
            visited = new bool[grayImage.GetLength(0), grayImage.GetLength(1)];
            skeleton = new bool[grayImage.GetLength(0), grayImage.GetLength(1)]; 
            this.localOrientations = localOrientations;
            this.windowSize = windowSize;
        }

        /// <summary>
        /// Pixels that no section writes stay 0 in the result. The loop ends because each pass
        /// marks at least its start pixel as visited.
        /// </summary>
        public double[,] apply()
        {
            double[,] newGray = new double[grayImage.GetLength(0), grayImage.GetLength(1)];
            int xs, ys;

            while (true)
            {
                findNextStartPoint(out xs, out ys);

                // Both coordinates are -1 only when the scan has run past the last pixel.
                if(xs < 0 && ys < 0)
                {
                    break;
                }

                double direction = localOrientations[xs / windowSize, ys / windowSize];
                ridgeFollowingRegularization(ref newGray, xs, ys, direction);
            }

            return newGray;
        }

        /// <summary>
        /// Skeleton points become white and all others black. The bitmap is also saved as a PNG
        /// under a relative path, so it lands in the working directory.
        /// </summary>
        public Bitmap getSkeletonImage()
        {
            Bitmap skeletonImage = new Bitmap(skeleton.GetLength(0), skeleton.GetLength(1));
            LockBitmap lockbmp = new LockBitmap(skeletonImage);
            // Every SetPixel call sits between LockBits and UnlockBits.
            lockbmp.LockBits();

            for(int i = 0; i < lockbmp.Width; i++)
            {
                for(int j = 0; j < lockbmp.Height; j++)
                {
                    if(skeleton[i,j])
                    {
                        lockbmp.SetPixel(i, j, Color.White);
                    }
                    else
                    {
                        lockbmp.SetPixel(i, j, Color.Black);
                    }
                }
            }
            lockbmp.UnlockBits();

            skeletonImage.Save("skeleton_from_reg.png", System.Drawing.Imaging.ImageFormat.Png);

            return skeletonImage;
        }

        private void ridgeFollowingRegularization(ref double[,] newGray, int xc, int yc, double direction)
        {
            // The section at the start point is written out, but the start point itself is not
            // added to the skeleton.
            SectionSet set = new SectionSet(grayImage, xc, yc, direction, windowSize);
            
            set.averageLevels();
            set.regularize();
            set.useNewValues(ref newGray, ref visited);
            
            bool end = false;


            while (!end)
            {
                 // The step goes along the orientation from the current point. The stepped point
                 // may be off the line of maxima; the section maximum found there pulls the trace
                 // back onto it.
                 int xt = FilterUtils.round(xc + Constants.RIDGE_FOLLOWING_STEP * Math.Cos(direction));
                 int yt = FilterUtils.round(yc + Constants.RIDGE_FOLLOWING_STEP * Math.Sin(direction));

                 SectionSet newSet = new SectionSet(grayImage, xt, yt, direction, windowSize);
                 newSet.averageLevels();
                 newSet.regularize();
                 newSet.useNewValues(ref newGray, ref visited);

                 int xn, yn;
                 bool noMaxima;
                 // The maximum is searched along the section through the stepped point, so xn, yn
                 // lie on the perpendicular through (xt, yt).
                 newSet.getLocalMaximum(out xn, out yn, out noMaxima);

                 // The stop test is applied to the maximum, not to the stepped point.
                 end = noMaxima || checkEnd(xc, yc, xt, yt, xn, yn);

                 if(end)
                 {
                     return;
                 }


                 // Marking the point visited keeps apply from starting a new trace on it.
                 skeleton[xn, yn] = true;
                 visited[xn, yn] = true;

                 xc = xn;
                 yc = yn;

                 // The direction is re-read for the new point's block, so the trace bends as it
                 // crosses block boundaries.
                 direction = localOrientations[xc / windowSize, yc / windowSize]; 
            }
        }

        /// <summary>
        /// Stops within windowSize / 2 of any edge. For example, with windowSize 16 and width 300,
        /// x must lie in 8..291. It also stops when the point already belongs to the skeleton,
        /// which keeps traces from running over one another.
        /// </summary>
        private bool checkEnd(int xc, int yc, int xt, int yt, int xn, int yn)
        {
            if(xn < windowSize / 2 || yn < windowSize / 2 || xn >= grayImage.GetLength(0) - windowSize / 2 || yn >= grayImage.GetLength(1) - windowSize / 2)
            {
                return true;
            }

            if(skeleton[xn, yn])
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Raster scan, with x outer and y inner. The found pixel is marked visited before
        /// returning, so the next call skips past it.
        /// </summary>
        private void findNextStartPoint(out int x, out int y)
        {
            for (; lastStartX < visited.GetLength(0); lastStartX ++ )
            {
                for (; lastStartY < visited.GetLength(1); lastStartY ++ )
                {
                    if(!visited[lastStartX, lastStartY])
                    {
                        visited[lastStartX, lastStartY] = true;
                        x = lastStartX;
                        y = lastStartY;
                        return;
                    }
                }
                // y resets only once a whole column is exhausted.
                lastStartY = 0;
            }

            x = -1;
            y = -1;
        }

        /// <summary>
        /// One cross-section of 2 * length + 1 samples taken perpendicular to lineDirection. Two
        /// more sections, shifted one pixel each way along the line, are taken with it.
        /// </summary>
        private class SectionSet
        {
            private double[,] grayImg;
            private int centerI, centerJ;
            private double lineDirection;
            /// <summary>
            /// Perpendicular to lineDirection. Section samples lie along this angle.
            /// </summary>
            private double direction;
            private int length;

            /// <summary>
            /// Offset sigma is stored at index sigma + length, so the section centre is at index
            /// length.
            /// </summary>
            private double[] values;
            private double[] valuesPrev;
            private double[] valuesNext;

            
            /// <summary>
            /// Half the mask width: 3 for the 7-entry mask.
            /// </summary>
            int p;

            double directionSin, directionCos;
            double lineDirectionSin, lineDirectionCos;


            public SectionSet(double[,] grayImg, int centerI, int centerJ, double lineDirection, int length)
            {
                this.grayImg = grayImg;
                this.centerI = centerI;
                this.centerJ = centerJ;
                this.lineDirection = lineDirection;
                this.direction = lineDirection + Math.PI / 2;
                this.length = length;

                directionSin = Math.Sin(direction);
                directionCos = Math.Cos(direction);
                lineDirectionSin = Math.Sin(this.lineDirection);
                lineDirectionCos = Math.Cos(this.lineDirection);

                values = new double[length * 2 + 1];
                valuesPrev = new double[length * 2 + 1];
                valuesNext = new double[length * 2 + 1];

                p = FilterUtils.mask.Length / 2;
                
                fillValues();
            }

            /// <summary>
            /// Position-wise mean of the three parallel sections. For example, levels 90, 120 and
            /// 60 give 90.
            /// </summary>
            public void averageLevels()
            {
                for(int i = 0; i < values.Length; i++)
                {
                    values[i] = (values[i] + valuesNext[i] + valuesPrev[i]) / 3;
                }
            }

            /// <summary>
            /// Entries within p of either end keep their averaged values. Reading from values while
            /// writing newLevels keeps each result from feeding into later ones.
            /// </summary>
            public void regularize()
            {
                double[] newLevels = new double[values.Length];
                values.CopyTo(newLevels, 0);

                for(int i = p; i < newLevels.Length - p; i++)
                {
                    double val = 0;
                    for(int k = -p; k <= p; k++)
                    {
                        val += FilterUtils.mask[k + p] * values[i + k];
                    }
                    newLevels[i] = val;
                }

                values = newLevels;
            }

            public double getNewCenterValue()
            {
                return values[length];
            }

            private void fillValues()
            {
                int index = length;
                fillValue(index, 0);

                for (int sigma = 1; sigma <= length; sigma ++ )
                {
                    index = sigma + length;
                    fillValue(index, sigma);
                }

                for (int sigma = -1; sigma >= -length; sigma --)
                {
                    index = sigma + length;
                    fillValue(index, sigma);
                }
            }

            /// <summary>
            /// Samples that fall outside the image keep the array default of 0.
            /// </summary>
            private void fillValue(int index, int sigma)
            {
                double offsetI = (sigma) * directionCos;
                double offsetJ = sigma * directionSin;

                int i = FilterUtils.round(centerI + offsetI);
                int j = FilterUtils.round(centerJ + offsetJ);

                if (i >= 0 && i < grayImg.GetLength(0) && j >= 0 && j < grayImg.GetLength(1))
                {
                    values[index] = grayImg[i, j];
                }

                // The shifted centre is rounded before the offset is added, so the position is
                // rounded twice.
                int prevCenterI = FilterUtils.round(centerI + lineDirectionCos);
                int prevCenterJ = FilterUtils.round(centerJ + lineDirectionSin);

                int prevI = FilterUtils.round(prevCenterI + offsetI);
                int prevJ = FilterUtils.round(prevCenterJ + offsetJ);

                if (prevI >= 0 && prevI < grayImg.GetLength(0) && prevJ >= 0 && prevJ < grayImg.GetLength(1))
                {
                    valuesPrev[index] = grayImg[prevI, prevJ];

                } 

                int nextCenterI = FilterUtils.round(centerI - lineDirectionCos);
                int nextCenterJ = FilterUtils.round(centerJ - lineDirectionSin);

                int nextI = FilterUtils.round(nextCenterI + offsetI);
                int nextJ = FilterUtils.round(nextCenterJ + offsetJ);

                if (nextI >= 0 && nextI < grayImg.GetLength(0) && nextJ >= 0 && nextJ < grayImg.GetLength(1))
                {
                    valuesNext[index] = grayImg[nextI, nextJ];
                }
            }

            /// <summary>
            /// Only the centre and offsets up to ±p / 2 are written. With p = 3 that is ±1, so
            /// three pixels per section.
            /// </summary>
            public void useNewValues(ref double[,] grayImg, ref bool[,] visited)
            {
                int index = length;
                useNewValue(ref grayImg, ref visited, index, 0);

                for (int sigma = 1; sigma <= p / 2; sigma++)
                {
                    index = sigma + length;
                    useNewValue(ref grayImg, ref visited, index, sigma);
                }

                for (int sigma = -1; sigma >= -p / 2; sigma--)
                {
                    index = sigma + length;
                    useNewValue(ref grayImg, ref visited, index, sigma);
                }
            }

            /// <summary>
            /// Bounds come from the source image, which has the same size as the output array that
            /// apply creates.
            /// </summary>
            private void useNewValue(ref double[,] grayImg, ref bool[,] visited, int index, int sigma)
            {
                int i = FilterUtils.round(centerI + (sigma) * directionCos);
                int j = FilterUtils.round(centerJ + (sigma) * directionSin);

                if (i >= 0 && i < this.grayImg.GetLength(0) && j >= 0 && j < this.grayImg.GetLength(1))
                {
                    grayImg[i, j] = values[index];
                    // A written pixel is done, so it does not seed a trace of its own later.
                    visited[i, j] = true;
                }
            }

            /// <summary>
            /// The centre works out to index length. For example, with length 16: values.Length 33,
            /// s 3, e 29, centre 16. Ties count as maxima, so a flat section returns its centre.
            /// The search moves outward, nearer offsets first and the minus side first at equal
            /// distance. With length 16 it reaches sigma 13, so indices run from 3 to 29 and their
            /// neighbours stay inside the array.
            /// </summary>
            public void getLocalMaximum(out int xn, out int yn, out bool noMaxima)
            {
                int s = p;
                int e = values.Length - (p + 1);

                int center = (s + e) / 2;

                if(values[center-1] <= values[center] && values[center+1] <= values[center])
                {
                    xn = centerI;
                    yn = centerJ;

                    noMaxima = false;
                    return;
                }

                for(int sigma = 1; sigma <= center - s; sigma ++ )
                {
                    int index1 = center - sigma;

                    if(values[index1 - 1] <= values[index1] && values[index1 + 1] <= values[index1])
                    {
                        xn = FilterUtils.round(centerI + -sigma  * Math.Cos(direction));  
                        yn = FilterUtils.round(centerJ + -sigma  * Math.Sin(direction));

                        noMaxima = false;
                        return;
                    }

                    int index2 = center + sigma;

                    if (values[index2 - 1] <= values[index2] && values[index2 + 1] <= values[index2])
                    {
                        xn = FilterUtils.round(centerI + sigma * Math.Cos(direction));
                        yn = FilterUtils.round(centerJ + sigma * Math.Sin(direction));
                        noMaxima = false;
                        return;
                    }
                }

                // No maximum was found inside the searched range; the returned position is the
                // centre, with the flag set.
                xn = centerI;
                yn = centerJ;

                noMaxima = true;

                return;
            }
        }
    }

    class FilterUtils
    {
        /// <summary>
        /// The weights sum to 23 / 23 = 1, so a flat section is unchanged: constant 100 stays 100.
        /// </summary>
        public static double[] mask = { 1.0 / 23, 2.0 / 23, 5.0 / 23, 7.0 / 23, 5.0 / 23, 2.0 / 23, 1.0 / 23 };

        /// <summary>
        /// Rounds half away from zero: 2.5 gives 3 and -2.5 gives -3. -1.4 gives -1, because the
        /// cast truncates -1.9 toward zero.
        /// </summary>
        public static int round(double val)
        {
            if (val >= 0)
                return (int)(val + 0.5f);
            return (int)(val - 0.5f);
        }
    }
}
