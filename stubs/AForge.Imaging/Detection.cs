// Stand-in for the AForge.NET imaging library, written for this project (not the real library).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace AForge.Imaging.Filters
{
    /// <summary>
    /// Local thresholding of an 8 bpp image: a pixel becomes 0 when it is below 85% of the mean of
    /// the 41x41 window around it (clipped at the edges), otherwise 255.
    /// </summary>
    public class BradleyLocalThresholding : IFilter
    {
        private const int WindowSize = 41;
        private const double Limit = 0.85;

        public Bitmap Apply(Bitmap image)
        {
            PixelData src = PixelData.Read(image);
            src.RequireGray();
            int w = src.Width, h = src.Height, s = w + 1, r = WindowSize / 2;

            // Integral image: sum[(y + 1) * s + x + 1] is the sum of all pixels up to (x, y).
            var sum = new long[s * (h + 1)];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    sum[(y + 1) * s + x + 1] = src.Data[y * w + x] + sum[y * s + x + 1] + sum[(y + 1) * s + x] - sum[y * s + x];
                }
            }

            var dst = new PixelData(w, h, PixelFormat.Format8bppIndexed);
            for (int y = 0; y < h; y++)
            {
                int y1 = Math.Max(0, y - r), y2 = Math.Min(h, y + r + 1);
                for (int x = 0; x < w; x++)
                {
                    int x1 = Math.Max(0, x - r), x2 = Math.Min(w, x + r + 1);
                    long total = sum[y2 * s + x2] - sum[y1 * s + x2] - sum[y2 * s + x1] + sum[y1 * s + x1];
                    double mean = (double)total / ((x2 - x1) * (y2 - y1));
                    dst.Data[y * w + x] = src.Data[y * w + x] < Limit * mean ? (byte)0 : (byte)255;
                }
            }
            return dst.ToBitmap();
        }
    }

    /// <summary>
    /// Canny edge detector for 8 bpp images: Gaussian smoothing, Sobel gradient, non-maximum
    /// suppression and hysteresis (thresholds 20 and 100). Edges are 255, the rest 0.
    /// </summary>
    public class CannyEdgeDetector : IFilter
    {
        private const double LowThreshold = 20;
        private const double HighThreshold = 100;

        public Bitmap Apply(Bitmap image)
        {
            PixelData src = PixelData.Read(image);
            src.RequireGray();
            int w = src.Width, h = src.Height;
            double[] g = Array.ConvertAll(src.Data, v => (double)v);
            g = Smooth(Smooth(g, w, h, 1, 0), w, h, 0, 1);

            // Sobel magnitude and gradient direction quantized to an index offset (border stays 0).
            var mag = new double[w * h];
            var step = new int[w * h];
            for (int y = 1; y < h - 1; y++)
            {
                for (int x = 1; x < w - 1; x++)
                {
                    int i = y * w + x;
                    double gx = g[i - w + 1] + 2 * g[i + 1] + g[i + w + 1] - g[i - w - 1] - 2 * g[i - 1] - g[i + w - 1];
                    double gy = g[i + w - 1] + 2 * g[i + w] + g[i + w + 1] - g[i - w - 1] - 2 * g[i - w] - g[i - w + 1];
                    mag[i] = Math.Sqrt(gx * gx + gy * gy);
                    double a = Math.Atan2(gy, gx) * 180 / Math.PI;
                    if (a < 0)
                    {
                        a += 180;
                    }
                    step[i] = a < 22.5 || a >= 157.5 ? 1 : a < 67.5 ? w + 1 : a < 112.5 ? w : w - 1;
                }
            }

            // Non-maximum suppression along the gradient direction.
            var thin = new double[w * h];
            for (int y = 1; y < h - 1; y++)
            {
                for (int x = 1; x < w - 1; x++)
                {
                    int i = y * w + x;
                    if (mag[i] > mag[i - step[i]] && mag[i] >= mag[i + step[i]])
                    {
                        thin[i] = mag[i];
                    }
                }
            }

            // Hysteresis: grow from strong pixels through 8-connected weak pixels.
            var dst = new PixelData(w, h, PixelFormat.Format8bppIndexed);
            var stack = new Stack<int>();
            int[] around = { -w - 1, -w, -w + 1, -1, 1, w - 1, w, w + 1 };
            for (int i = 0; i < thin.Length; i++)
            {
                if (thin[i] < HighThreshold || dst.Data[i] != 0)
                {
                    continue;
                }
                dst.Data[i] = 255;
                stack.Push(i);
                while (stack.Count > 0)
                {
                    int p = stack.Pop();
                    foreach (int d in around)
                    {
                        // Border pixels have thin == 0, so growth never reaches past them.
                        int q = p + d;
                        if (dst.Data[q] == 0 && thin[q] >= LowThreshold)
                        {
                            dst.Data[q] = 255;
                            stack.Push(q);
                        }
                    }
                }
            }
            return dst.ToBitmap();
        }

        /// <summary>One pass of the 1-4-6-4-1 Gaussian along (dx, dy), normalized over in-bounds taps.</summary>
        private static double[] Smooth(double[] src, int w, int h, int dx, int dy)
        {
            double[] k = { 1, 4, 6, 4, 1 };
            var dst = new double[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    double sum = 0, weight = 0;
                    for (int t = -2; t <= 2; t++)
                    {
                        int nx = x + t * dx, ny = y + t * dy;
                        if (nx >= 0 && nx < w && ny >= 0 && ny < h)
                        {
                            sum += k[t + 2] * src[ny * w + nx];
                            weight += k[t + 2];
                        }
                    }
                    dst[y * w + x] = sum / weight;
                }
            }
            return dst;
        }
    }

    /// <summary>
    /// Convolution with an integer kernel indexed [row, column] and centred on the pixel. The sum
    /// is divided by the divisor (by default the kernel sum, or 1 when it is 0), Threshold is
    /// added and the result clamped to 0-255. Grey or B, G, R channels are filtered, alpha is
    /// copied; edge pixels use in-bounds neighbours only.
    /// </summary>
    public class Convolution : IFilter
    {
        private readonly int[,] kernel;
        private readonly int divisor;

        public int Threshold { get; set; }

        public Convolution(int[,] kernel)
        {
            this.kernel = kernel;
            int total = 0;
            foreach (int k in kernel)
            {
                total += k;
            }
            divisor = total == 0 ? 1 : total;
        }

        public Convolution(int[,] kernel, int divisor)
        {
            this.kernel = kernel;
            this.divisor = divisor;
        }

        public Bitmap Apply(Bitmap image)
        {
            PixelData src = PixelData.Read(image);
            int w = src.Width, h = src.Height, ps = src.PixelSize, channels = Math.Min(ps, 3);
            int kh = kernel.GetLength(0), kw = kernel.GetLength(1), ry = kh / 2, rx = kw / 2;
            var dst = new PixelData(w, h, src.Format);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int p = (y * w + x) * ps;
                    for (int c = 0; c < channels; c++)
                    {
                        long sum = 0;
                        for (int i = 0; i < kh; i++)
                        {
                            int ny = y + i - ry;
                            for (int j = 0; j < kw; j++)
                            {
                                int nx = x + j - rx;
                                if (ny >= 0 && ny < h && nx >= 0 && nx < w)
                                {
                                    sum += kernel[i, j] * src.Data[(ny * w + nx) * ps + c];
                                }
                            }
                        }
                        dst.Data[p + c] = PixelData.ToByte((double)sum / divisor + Threshold);
                    }
                    if (ps == 4)
                    {
                        dst.Data[p + 3] = src.Data[p + 3];
                    }
                }
            }
            return dst.ToBitmap();
        }
    }
}
