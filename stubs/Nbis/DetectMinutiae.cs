// Stand-in for NBIS written for this project; it is not NIST's NBIS and shares no code with it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Nbis
{
    /// <summary>Finds ridge endings and bifurcations on a thinned, thresholded grey image.</summary>
    public static class DetectMinutiae
    {
        private const int Margin = 8;
        private const int BackSteps = 5;
        private const int QualityRadius = 4;
        private static readonly int[] Dx = { 0, 1, 1, 1, 0, -1, -1, -1 };
        private static readonly int[] Dy = { -1, -1, 0, 1, 1, 1, 0, -1 };

        /// <summary>
        /// Returns the minutiae of an 8 bpp grey image (palette index = grey level; 24/32 bpp
        /// images are averaged over their channels). The dpi is not used.
        /// </summary>
        public static Minutia[] FromBitmap(Bitmap image, int dpi)
        {
            int w = image.Width, h = image.Height;
            byte[,] grey = ReadGrey(image);
            long sum = 0;
            foreach (byte g in grey)
            {
                sum += g;
            }
            double mean = (double)sum / (w * h);
            bool[,] ridge = new bool[w, h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    ridge[x, y] = grey[x, y] < mean;
                }
            }
            Thin(ridge, w, h);

            var found = new List<Minutia>();
            for (int y = Margin; y < h - Margin; y++)
            {
                for (int x = Margin; x < w - Margin; x++)
                {
                    if (!ridge[x, y])
                    {
                        continue;
                    }
                    int cn = Transitions(ridge, x, y);
                    if (cn != 1 && cn != 3)
                    {
                        continue;
                    }
                    double angle = cn == 1 ? EndingAngle(ridge, x, y) : ForkAngle(ridge, x, y);
                    int dir = ((int)Math.Round(angle * 180 / Math.PI) % 360 + 360) % 360;
                    found.Add(new Minutia { X = x, Y = y, Direction = dir, Quality = Contrast(grey, x, y) });
                }
            }
            return found.ToArray();
        }

        private static byte[,] ReadGrey(Bitmap image)
        {
            int w = image.Width, h = image.Height;
            bool indexed = image.PixelFormat == PixelFormat.Format8bppIndexed;
            PixelFormat format = indexed ? PixelFormat.Format8bppIndexed : PixelFormat.Format32bppArgb;
            BitmapData data = image.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, format);
            int stride = Math.Abs(data.Stride);
            byte[] raw = new byte[stride * h];
            try
            {
                Marshal.Copy(data.Scan0, raw, 0, raw.Length);
            }
            finally
            {
                image.UnlockBits(data);
            }
            byte[,] grey = new byte[w, h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = y * stride + (indexed ? x : 4 * x);
                    grey[x, y] = indexed ? raw[i] : (byte)((raw[i] + raw[i + 1] + raw[i + 2]) / 3);
                }
            }
            return grey;
        }

        private static bool At(bool[,] img, int x, int y)
        {
            return x >= 0 && y >= 0 && x < img.GetLength(0) && y < img.GetLength(1) && img[x, y];
        }

        /// <summary>Number of background-to-ridge steps around the 8 neighbours (the crossing number).</summary>
        private static int Transitions(bool[,] img, int x, int y)
        {
            int n = 0;
            for (int k = 0; k < 8; k++)
            {
                if (!At(img, x + Dx[k], y + Dy[k]) && At(img, x + Dx[(k + 1) % 8], y + Dy[(k + 1) % 8]))
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>Zhang-Suen thinning to one-pixel-wide lines, in place.</summary>
        private static void Thin(bool[,] img, int w, int h)
        {
            var remove = new List<Point>();
            bool changed = true;
            while (changed)
            {
                changed = false;
                for (int pass = 0; pass < 2; pass++)
                {
                    remove.Clear();
                    for (int y = 0; y < h; y++)
                    {
                        for (int x = 0; x < w; x++)
                        {
                            if (!img[x, y])
                            {
                                continue;
                            }
                            bool[] p = new bool[8];
                            int b = 0;
                            for (int k = 0; k < 8; k++)
                            {
                                p[k] = At(img, x + Dx[k], y + Dy[k]);
                                b += p[k] ? 1 : 0;
                            }
                            // p[0] = north, p[2] = east, p[4] = south, p[6] = west.
                            bool keep = pass == 0
                                ? (p[0] && p[2] && p[4]) || (p[2] && p[4] && p[6])
                                : (p[0] && p[2] && p[6]) || (p[0] && p[4] && p[6]);
                            if (b >= 2 && b <= 6 && Transitions(img, x, y) == 1 && !keep)
                            {
                                remove.Add(new Point(x, y));
                            }
                        }
                    }
                    foreach (Point q in remove)
                    {
                        img[q.X, q.Y] = false;
                    }
                    changed |= remove.Count > 0;
                }
            }
        }

        /// <summary>Angle from a point a few steps back along the ridge toward the ending.</summary>
        private static double EndingAngle(bool[,] img, int x, int y)
        {
            var seen = new List<Point> { new Point(x, y) };
            Point cur = seen[0];
            for (int step = 0; step < BackSteps; step++)
            {
                bool moved = false;
                for (int k = 0; k < 8 && !moved; k++)
                {
                    var next = new Point(cur.X + Dx[k], cur.Y + Dy[k]);
                    if (At(img, next.X, next.Y) && !seen.Contains(next))
                    {
                        seen.Add(next);
                        cur = next;
                        moved = true;
                    }
                }
                if (!moved)
                {
                    break;
                }
            }
            return Math.Atan2(y - cur.Y, x - cur.X);
        }

        /// <summary>Angle of the mean offset of the ridge pixels near a bifurcation.</summary>
        private static double ForkAngle(bool[,] img, int x, int y)
        {
            int sx = 0, sy = 0;
            for (int dy = -3; dy <= 3; dy++)
            {
                for (int dx = -3; dx <= 3; dx++)
                {
                    if (At(img, x + dx, y + dy))
                    {
                        sx += dx;
                        sy += dy;
                    }
                }
            }
            return Math.Atan2(sy, sx);
        }

        /// <summary>(max - min) of the grey levels around the point, scaled to 0-100.</summary>
        private static int Contrast(byte[,] grey, int x, int y)
        {
            int min = 255, max = 0;
            for (int dy = -QualityRadius; dy <= QualityRadius; dy++)
            {
                for (int dx = -QualityRadius; dx <= QualityRadius; dx++)
                {
                    int g = grey[x + dx, y + dy];
                    min = Math.Min(min, g);
                    max = Math.Max(max, g);
                }
            }
            return (max - min) * 100 / 255;
        }
    }
}
