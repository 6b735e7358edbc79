// Stand-in for the AForge.NET imaging library, written for this project (not the real library).
using System;
using System.Drawing;

namespace AForge.Imaging.Filters
{
    /// <summary>
    /// Morphological closing: 3x3 dilation (max) then 3x3 erosion (min), using in-bounds
    /// neighbours only. Each byte channel is processed separately.
    /// </summary>
    public class Closing : IFilter
    {
        public Bitmap Apply(Bitmap image)
        {
            return Close(PixelData.Read(image)).ToBitmap();
        }

        public void ApplyInPlace(Bitmap image)
        {
            Close(PixelData.Read(image)).Write(image);
        }

        private static PixelData Close(PixelData src)
        {
            return Extreme(Extreme(src, true), false);
        }

        private static PixelData Extreme(PixelData src, bool max)
        {
            int w = src.Width, h = src.Height, ps = src.PixelSize;
            var dst = new PixelData(w, h, src.Format);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    for (int c = 0; c < ps; c++)
                    {
                        int best = max ? 0 : 255;
                        for (int ny = Math.Max(0, y - 1); ny <= Math.Min(h - 1, y + 1); ny++)
                        {
                            for (int nx = Math.Max(0, x - 1); nx <= Math.Min(w - 1, x + 1); nx++)
                            {
                                int v = src.Data[(ny * w + nx) * ps + c];
                                best = max ? Math.Max(best, v) : Math.Min(best, v);
                            }
                        }
                        dst.Data[(y * w + x) * ps + c] = (byte)best;
                    }
                }
            }
            return dst;
        }
    }

    /// <summary>
    /// Hit-and-miss operation on 8 bpp binary images. Element values: 1 = foreground (255),
    /// 0 = background (0), -1 = don't care; indexed [row, column] around the centre.
    /// Thinning is the only mode.
    /// </summary>
    public class HitAndMiss : IFilter
    {
        public enum Modes
        {
            Thinning
        }

        private readonly short[,] se;

        public HitAndMiss(short[,] structuringElement, Modes mode)
        {
            se = structuringElement;
        }

        /// <summary>
        /// Thinning: pixels where the element matches the input are set to 0, others are copied.
        /// Pixels closer to the edge than the element radius are copied unchanged.
        /// </summary>
        public Bitmap Apply(Bitmap image)
        {
            PixelData src = PixelData.Read(image);
            src.RequireGray();
            int w = src.Width, h = src.Height;
            int ry = se.GetLength(0) / 2, rx = se.GetLength(1) / 2;
            var dst = new PixelData(w, h, src.Format);
            Buffer.BlockCopy(src.Data, 0, dst.Data, 0, src.Data.Length);
            for (int y = ry; y < h - ry; y++)
            {
                for (int x = rx; x < w - rx; x++)
                {
                    if (Matches(src.Data, w, x - rx, y - ry))
                    {
                        dst.Data[y * w + x] = 0;
                    }
                }
            }
            return dst.ToBitmap();
        }

        private bool Matches(byte[] data, int w, int left, int top)
        {
            for (int i = 0; i < se.GetLength(0); i++)
            {
                for (int j = 0; j < se.GetLength(1); j++)
                {
                    int e = se[i, j];
                    if (e != -1 && data[(top + i) * w + left + j] != (e == 1 ? 255 : 0))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
