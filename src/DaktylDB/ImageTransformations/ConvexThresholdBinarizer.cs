/*
 * Turns a grey ridge image into black and white by comparing each pixel with its two neighbours
 * taken across the local ridge direction. The constructor copies the input to 32bpp ARGB and
 * caches its brightness as bytes in [x, y] order. binarize then estimates one orientation per 9×9
 * window, using either the tangent method or the Sobel mean-square method as chosen by Constants.
 * It optionally smooths the brightness and snaps each window angle to one of four codes before
 * classifying every interior pixel with decideRidgeLine. The methods share state through the
 * source, sourceInBytes and localOrientations fields, so orientations must be computed before
 * quantization and before the pixel loop reads them. As a side effect, window centres are marked
 * in lime on source and PNG files are written to the working directory.
 */
using AForge.Imaging.Filters;
using DaktylDB.Exceptions;
using DaktylDB.Utils;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DaktylDB.ImageTransformations
{
    class ConvexThresholdBinarizer
    {

        /// <summary>
        /// In decideRidgeLine, a centre darker than this still becomes white when it is not below
        /// its neighbours' mean.
        /// </summary>
        private const int GRAY_LIMIT = 30;
        private Bitmap source;
        /// <summary>
        /// Brightness per pixel, 0 for black to 255 for white, indexed [x, y]. The regularization
        /// step replaces it before binarize reads it.
        /// </summary>
        private byte[,] sourceInBytes;

        /// <summary>
        /// Holds one angle per window. After quantifyLocalOrientations it holds only zero, piTwo,
        /// piFour or piFourMinus, which binarize matches by exact equality.
        /// </summary>
        private double[,] localOrientations;

        /// <summary>
        /// Pixel (x, y) belongs to window (x / 9, y / 9); for example, pixel (20, 5) falls in
        /// window (2, 0).
        /// </summary>
        private int windowSize = 9;

        /// <summary>
        /// zero, piTwo, piFour and piFourMinus are the four quantized direction codes. The ±π/8 and
        /// ±3π/8 values are only bin edges for quantifyLocalOrientations.
        /// </summary>
        private double zero = 0;
        private double piTwo = Math.PI / 2;
        private double piFourMinus = -(Math.PI / 4);
        private double piFour = (Math.PI / 4);
        private double piEightMinus = -(Math.PI / 8);
        private double piEight = (Math.PI / 8);
        private double threePiEightMinus = -(3 * Math.PI / 8);
        private double threePiEight = (3 * Math.PI / 8);

        private int gaussianMaskW = 5;
        private int gaussianMaskH = 3;
        /// <summary>
        /// Three rows by five columns, read as [b + H, a + W]. Every row is 1,2,5,2,1, so the
        /// weights total 33.
        /// </summary>
        private Byte[,] gaussianMask = 
            {{1, 2, 5, 2, 1},
            {1, 2, 5, 2, 1},
            {1, 2, 5, 2, 1}};

        public ConvexThresholdBinarizer(Bitmap input)
        {
            // Redrawing into a new non-indexed 32bpp ARGB bitmap gives later reads and the lime
            // marks a fixed format and leaves the caller's bitmap untouched.
            source = new Bitmap(input.Width, input.Height, PixelFormat.Format32bppArgb);
            using (Graphics gr = Graphics.FromImage(source))
            {
                gr.DrawImage(input, new Rectangle(0, 0, source.Width, source.Height));
            }

            LockBitmap sLock = new LockBitmap(source);
            sLock.LockBits();
            sourceInBytes = new byte[source.Width, source.Height];
            for (int i = 0; i < sourceInBytes.GetLength(0); i++)
            {
                for (int j=0; j<sourceInBytes.GetLength(1); j++)
                {
                    // GetBrightness lies in [0, 1], and the cast truncates, so 0.5 becomes 127.
                    sourceInBytes[i,j] = (byte) (sLock.GetPixel(i, j).GetBrightness() * 255);
                }
            }
            sLock.UnlockBits();

            // Ceiling division: a width of 300 gives 33 full windows plus one for the 3 leftover
            // pixels, 34 in all. The tangent path later replaces this array with its own.
            int width = source.Width / windowSize;
            int height = source.Height / windowSize;

            if (source.Width % windowSize > 0)
            {
                width++;
            }
            if (source.Height % windowSize > 0)
            {
                height++;
            }
            this.localOrientations = new double[width, height];
        }

        public Bitmap binarize()
        {
            if (Constants.USE_TANGENT_LOCAL_DIRECTION_COMPUTATION)
            {
                computeLocalOrientationsTangent();
            }
            else
            {
                computeLocalOrientations();
            }
            

            // In the Maltoni path, smoothing sees the raw angles and quantization follows. In the
            // other path, smoothing runs with the snapped angles. Either way the loop below reads
            // only quantized codes.
            if (Constants.USE_MALTONI_REGULARIZATION)
            {
                regularizationFilteringMaltoni();
                quantifyLocalOrientations();
            }
            else
            {
                quantifyLocalOrientations();
                regularizationFiltering();
            }
            

            LockBitmap sLock = new LockBitmap(source);
            sLock.LockBits();

            // The loops skip the outer one-pixel frame, so the i ± 1 and j ± 1 reads stay in range
            // and border entries of raw stay 0, which becomes black.
            byte[,] raw = new byte[sourceInBytes.GetLength(0), sourceInBytes.GetLength(1)];
            for (int i = 1; i < raw.GetLength(0)-1; i++)
            {
                for (int j = 1; j < raw.GetLength(1)-1; j++)
                {
                    int windowIndexX = i / windowSize;
                    int windowIndexY = j / windowSize;
                    byte center = sourceInBytes[i, j];
                    byte left = 0x00;
                    byte right = 0x00;
                    // Marks each window centre in lime on source, at offset 9/2 + 1 = 5 within the
                    // window. Only the directions.png output shows it, since pixel values come
                    // from sourceInBytes.
                    if (i % windowSize == windowSize/2 + 1 && j % windowSize == windowSize / 2 + 1)
                    sLock.SetPixel(i, j, Color.Lime);
                    double localDirection = localOrientations[windowIndexX, windowIndexY];
                    // Neighbours are read across the quantized direction, while the lime marks are
                    // drawn along it. For π/2, the reads are (i ± 1, j) and the marks are (i, j ±
                    // 1).
                    if (localDirection == piTwo)
                    {
                        left = sourceInBytes[i - 1, j];
                        right = sourceInBytes[i + 1, j];
                        if (i % windowSize == windowSize / 2 + 1 && j % windowSize == windowSize / 2 + 1)
                        {
                            sLock.SetPixel(i, j - 1, Color.Lime);
                            sLock.SetPixel(i, j + 1, Color.Lime);
                        }
                    }
                    else if (localDirection == piFourMinus)
                    {
                        left = sourceInBytes[i - 1, j + 1];
                        right = sourceInBytes[i + 1, j - 1];
                        if (i % windowSize == windowSize / 2 + 1 && j % windowSize == windowSize / 2 + 1)
                        {
                            sLock.SetPixel(i - 1, j - 1, Color.Lime);
                            sLock.SetPixel(i + 1, j + 1, Color.Lime);
                        }
                    }
                    else if (localDirection == piFour)
                    {
                        left = sourceInBytes[i - 1, j - 1];
                        right = sourceInBytes[i + 1, j + 1];
                        if (i % windowSize == windowSize / 2 + 1 && j % windowSize == windowSize / 2 + 1)
                        {
                            sLock.SetPixel(i - 1, j + 1, Color.Lime);
                            sLock.SetPixel(i + 1, j - 1, Color.Lime);
                        }
                    }
                    else if (localDirection == zero)
                    {
                        left = sourceInBytes[i, j - 1];
                        right = sourceInBytes[i, j + 1];
                        if (i % windowSize == windowSize / 2 + 1 && j % windowSize == windowSize / 2 + 1)
                        {
                            sLock.SetPixel(i - 1, j, Color.Lime);
                            sLock.SetPixel(i + 1, j , Color.Lime);
                        }
                    }
                    else
                    {
                        // Any orientation that is not one of the four codes throws here.
                        throw new OperationNotSupportedException("Unknown value for the orientation");
                    }
      
                    raw[i, j] = decideRidgeLine(center, left, right);
                }
            }

            sLock.UnlockBits();

            // Writes the lime-marked copy of the input to the working directory.
            source.Save("directions.png", ImageFormat.Png);
            // Any non-zero decision, that is 255, becomes a white pixel and 0 becomes black.
            Bitmap binarized = new Bitmap(raw.GetLength(0), raw.GetLength(1), PixelFormat.Format8bppIndexed);
            LockBitmap bLock = new LockBitmap(binarized);
            bLock.LockBits();
            for (int i = 1; i < raw.GetLength(0) -1; i++)
            {
                for (int j = 1; j < raw.GetLength(1) - 1; j++)
                {
                     bLock.SetPixel(i, j, raw[i, j] > 0 ? Color.White : Color.Black);
                }
            }
            bLock.UnlockBits();
            return binarized;
        }

        /// <summary>
        /// Returns only 0 or 255. A centre no brighter than the mean of its across-ridge neighbours
        /// becomes white, unless it is above 225. A brighter centre becomes black, unless it is
        /// below GRAY_LIMIT. For example, centre 100 with neighbours 120 and 140 gives a mean of
        /// 130, so the result is white.
        /// </summary>
        private byte decideRidgeLine(byte center, byte left, byte right)
        {
            byte blackPixel = 0x00;
            byte whitePixel = 0xFF;

            // The bytes promote to int, so the sum cannot overflow. The division truncates, so 120
            // and 141 give 130.
            if (center <= ((left + right) / 2))
            {
                if (center > 225) //to delete inner noise
                {
                    return blackPixel;
                }
                else
                {
                    return whitePixel;
                }
            }
            else
            {
                if (center < GRAY_LIMIT)
                {
                    return whitePixel;
                }
                else
                {
                    return blackPixel;
                }
            }
        }

        /// <summary>
        /// Sobel path: computes full-image x and y gradients once, then derives each window's angle
        /// from the mean-square sums.
        /// </summary>
        private void computeLocalOrientations()
        {
            double[,] gradX = computeGradientX();
            double[,] gradY = computeGradientY();
            for (int i = 0; i < localOrientations.GetLength(0); i++)
            {
                for (int j = 0; j < localOrientations.GetLength(1); j++)
                {
                    double sumX;
                    double sumY;
                    computeMeanSquareOrientation(gradX, gradY, i, j, out sumX, out sumY);
                    // Math.Atan returns values in [−π/2, π/2], including ±π/2 for infinite ratios,
                    // so halving gives [−π/4, π/4]. A flat window gives 0/0 = NaN, which fails
                    // every comparison in quantifyLocalOrientations and becomes piTwo.
                    localOrientations[i, j] = Math.Atan(sumX / sumY) / 2;
                }
            }
        }

        /// <summary>
        /// Passes darkness, 1 − brightness, so dark ridges carry high values. The result replaces
        /// localOrientations with an array of width/9 + 1 by height/9 + 1.
        /// </summary>
        private void computeLocalOrientationsTangent()
        {
            double[,] gray = new double[source.Width, source.Height];

            LockBitmap sLock = new LockBitmap(source);
            sLock.LockBits();

            for (int i = 0; i < gray.GetLength(0); i++)
            {
                for (int j = 0; j < gray.GetLength(1); j++)
                {
                    gray[i, j] = 1 - sLock.GetPixel(i, j).GetBrightness();
                }
            }

            sLock.UnlockBits();

            TangentDirectionComputer tdc = new TangentDirectionComputer(gray, windowSize);
            this.localOrientations = tdc.getTangentDirections();
        }

        private double[,] computeGradientX()
        {
            // Rows run along y and columns along x, so this kernel responds to change along x.
            int[,] convolutionKernel =
            {{ -1, 0, 1},
            { -2, 0, 2},
            { -1, 0, 1}};
            return computeGradient(convolutionKernel);
        }

        private double[,] computeGradientY()
        {
            int[,] convolutionKernel =
            {{-1, -2, -1},
            {0, 0, 0},
            {1, 2, 1}};
            return computeGradient(convolutionKernel);
        }

        /// <summary>
        /// Applies the kernel with AForge Convolution and reads back the first channel of each
        /// pixel. It then maps each byte back to a signed value, so the result is indexed [x, y]
        /// like sourceInBytes.
        /// </summary>
        private double[,] computeGradient(int[,] kernel)
        {
            // The Sobel sums run from -1020 to 1020. Divided by 8 and raised by 128 they fit a
            // byte with their sign kept, so negative gradients are not cut to 0.
            Convolution convFilter = new Convolution(kernel, 8);
            convFilter.Threshold = 128;
            Bitmap gradient = convFilter.Apply(source);
            // Writes to the working directory; the y-gradient call overwrites the x-gradient file.
            gradient.Save("covolution.png", ImageFormat.Png);

            BitmapData srcData = gradient.LockBits(new Rectangle(0, 0, gradient.Width, gradient.Height), ImageLockMode.ReadWrite, gradient.PixelFormat);

            int srcWidth = gradient.Width;
            int srcHeight = gradient.Height;
            int stride = srcData.Stride;

            // The loop below reads the first channel of each pixel, which is the grey value for
            // all three supported formats.
            int pixelFormatSize = Image.GetPixelFormatSize(gradient.PixelFormat);
            if (pixelFormatSize != 8 && pixelFormatSize != 24 && pixelFormatSize != 32)
            {
                throw new ArgumentException("Only 8, 24 and 32 bpp images are supported.");
            }
            int pixelSize = pixelFormatSize / 8;

            // Copies the whole locked buffer, including any stride padding, so the bitmap can be
            // unlocked and disposed before the loop.
            byte[] src = new byte[stride * srcHeight];

            Marshal.Copy(srcData.Scan0, src, 0, src.Length);

            gradient.UnlockBits(srcData);
            gradient.Dispose();

            double[,] result = new double[srcWidth, srcHeight];
            for (int i = 0; i < result.GetLength(0); i++)
            {
                for (int j = 0; j < result.GetLength(1); j++)
                {
                    // Undoes the offset: (v − 128) · 8 / 255. So 128 gives 0, 255 gives about 3.98
                    // and 0 gives about −4.02. The address i·pixelSize + j·stride selects column i
                    // of row j.
                    result[i, j] = ((src[i * pixelSize + j * stride] - 128) * 8 / 255.0);
                }
            }
            return result;
        }

        /// <summary>
        /// Sums over the window's cells. The extra bounds in both loop conditions clip the last
        /// windows at the image edge. sumX accumulates 2·Gx·Gy and sumY accumulates Gx² − Gy².
        /// </summary>
        private void computeMeanSquareOrientation(double[,] gradientX, double[,] gradientY, int i, int j, out double sumX, out double sumY)
        {
            sumX = 0;
            sumY = 0;
            for (int k = (windowSize * i); k < (windowSize * i) + windowSize && k < gradientX.GetLength(0); k++)
            {
                for (int l = (windowSize * j); l < (windowSize * j) + windowSize && l < gradientX.GetLength(1); l++)
                {
                    sumX += 2 * gradientX[k, l] * gradientY[k, l];
                    sumY += gradientX[k, l] * gradientX[k, l] - gradientY[k, l] * gradientY[k, l];
                }
            }
        }

        /// <summary>
        /// Snaps each angle to a code: up to −3π/8 gives π/2; up to −π/8 gives π/4; up to π/8 gives
        /// 0; up to 3π/8 gives −π/4; above that gives π/2. For example, 0.3 rad is below π/8 (about
        /// 0.393) and becomes 0, while 0.5 rad becomes −π/4.
        /// </summary>
        private void quantifyLocalOrientations()
        {
            for (int i = 0; i < localOrientations.GetLength(0); i++)
            {
                for (int j = 0; j < localOrientations.GetLength(1); j++)
                {
                    double initialOrientation = localOrientations[i, j];
                    if (initialOrientation <= threePiEightMinus)
                    {
                        localOrientations[i, j] = piTwo;
                    }
                    else if (initialOrientation <= piEightMinus)
                    {
                        localOrientations[i, j] = piFour;
                    }
                    else if (initialOrientation <= piEight)
                    {
                        localOrientations[i, j] = zero;
                    }
                    else if (initialOrientation <= threePiEight)
                    {
                        localOrientations[i, j] = piFourMinus;
                    }
                    else
                    {
                        localOrientations[i, j] = piTwo;
                    }
                }
            }
        }

        private void regularizationFiltering()
        {
            // Half sizes of the mask: W = 2 across its five columns and H = 1 across its three
            // rows.
            int W = gaussianMaskW / 2;
            int H = gaussianMaskH / 2;

            // Starts as a copy, so the border pixels that the loop below skips keep their values.
            Byte[,] filtered = (Byte[,])sourceInBytes.Clone();
            
            // The result goes into a separate buffer, so every regularizedPixel call reads the
            // unsmoothed sourceInBytes.
            for (int i = W + 1; i <= filtered.GetLength(0) - W; i++)
            {
                for (int j = H + 1; j <= filtered.GetLength(1) - H; j++)
                {
                    filtered[i, j] = regularizedPixel(i, j);
                }
            }

            sourceInBytes = filtered;
        }

        /// <summary>
        /// Reads darkness from source again and hands it, with the unquantized orientations, to
        /// RegularizationFilter. It then writes the returned values back as brightness bytes.
        /// </summary>
        private void regularizationFilteringMaltoni()
        {
            double[,] gray = new double[source.Width, source.Height];

            LockBitmap sLock = new LockBitmap(source);
            sLock.LockBits();

            for (int i = 0; i < gray.GetLength(0); i++)
            {
                for (int j = 0; j < gray.GetLength(1); j++)
                {
                    gray[i, j] = 1 - sLock.GetPixel(i, j).GetBrightness();
                }
            }

            sLock.UnlockBits();

            RegularizationFilter rf = new RegularizationFilter(gray, this.localOrientations, windowSize);
            gray = rf.apply();

            rf.getSkeletonImage();

            for (int i = 0; i < gray.GetLength(0); i++)
            {
                for (int j = 0; j < gray.GetLength(1); j++)
                {
                    // Converts back from darkness to brightness; the cast truncates, so 0.2
                    // becomes 204. gray matches the source size, so every pixel is overwritten.
                    sourceInBytes[i, j] = (Byte)((1 - gray[i, j]) * 255);
                }
            }
        }

        /// <summary>
        /// Rotates (i, j) by its window's angle and walks the mask offsets. Positions outside the
        /// image are skipped and add nothing to the normalization factor.
        /// </summary>
        private Byte regularizedPixel(int i , int j)
        {
            double sum = 0;
            int normalizationFactor = 0;

            int w = i / windowSize;
            int h = j / windowSize;
            double localDirection = localOrientations[w, h];

            int W = gaussianMaskW / 2;
            int H = gaussianMaskH / 2;

            for (int a = -W; a <= W; a++)
            {
                for (int b = -H; b <= H; b++)
                {
                    // x and y depend only on (i, j) and the window angle, not on a or b.
                    double x = i * Math.Sin(localDirection) + j * Math.Cos(localDirection);
                    double y = i * Math.Cos(localDirection) - j * Math.Sin(localDirection);

                    // Offsets b in −1..1 and a in −2..2 map to mask row 0..2 and column 0..4.
                    Byte maskReading = gaussianMask[b + H, a + W];

                    int u = (int) Math.Round(b + H - x, 0);
                    int v = (int) Math.Round(a + W - y, 0);
                    if (u < 0 || u >= sourceInBytes.GetLength(0)) //if out of bounds 
                    {
                        continue;
                    }
                    if ( v < 0 || v >= sourceInBytes.GetLength(1)) //if out of bounds 
                    {
                        continue;
                    }
                    Byte arrayValue = sourceInBytes[u, v];

                    sum = sum + (maskReading * arrayValue);
                    normalizationFactor += maskReading;
                }
            }
            return sourceInBytes[i, j];
        }
    }
}
