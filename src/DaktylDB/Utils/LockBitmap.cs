using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace DaktylDB.Utils
{
    /// <summary>
    /// Fast pixel access: LockBits copies the whole bitmap into a managed buffer and UnlockBits
    /// writes it back. 8 bpp indexed bitmaps are read and written as grey (with a grey palette),
    /// 24 bpp as RGB and 32 bpp as ARGB.
    /// </summary>
    public class LockBitmap
    {
        private Bitmap source;
        private BitmapData data;
        private byte[] pixels;
        private int bytesPerPixel;
        private float? brightnessAverage;

        public int Width { get; private set; }
        public int Height { get; private set; }

        public LockBitmap(Bitmap source)
        {
            this.source = source;
            Width = source.Width;
            Height = source.Height;
        }

        public void LockBits()
        {
            data = source.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadWrite, source.PixelFormat);
            bytesPerPixel = Image.GetPixelFormatSize(source.PixelFormat) / 8;
            pixels = new byte[data.Stride * Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
        }

        public void UnlockBits()
        {
            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            source.UnlockBits(data);
            if (source.PixelFormat == PixelFormat.Format8bppIndexed)
            {
                ColorPalette palette = source.Palette;
                for (int i = 0; i < palette.Entries.Length; i++)
                {
                    palette.Entries[i] = Color.FromArgb(i, i, i);
                }
                source.Palette = palette;
            }
        }

        public bool isInBounds(int x, int y)
        {
            return x >= 0 && y >= 0 && x < Width && y < Height;
        }

        public Color GetPixel(int x, int y)
        {
            int i = y * data.Stride + x * bytesPerPixel;
            switch (bytesPerPixel)
            {
                case 1: return Color.FromArgb(pixels[i], pixels[i], pixels[i]);
                case 3: return Color.FromArgb(pixels[i + 2], pixels[i + 1], pixels[i]);
                default: return Color.FromArgb(pixels[i + 3], pixels[i + 2], pixels[i + 1], pixels[i]);
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            int i = y * data.Stride + x * bytesPerPixel;
            if (bytesPerPixel == 1)
            {
                pixels[i] = (byte)Math.Round(perceivedBrightness(color));
                return;
            }
            pixels[i] = color.B;
            pixels[i + 1] = color.G;
            pixels[i + 2] = color.R;
            if (bytesPerPixel == 4)
            {
                pixels[i + 3] = color.A;
            }
        }

        /// <summary>
        /// Mean perceived brightness (0-255) of the image, computed on the first call and kept.
        /// </summary>
        public float computeBrightnessAverage()
        {
            if (brightnessAverage == null)
            {
                double sum = 0;
                for (int y = 0; y < Height; y++)
                {
                    for (int x = 0; x < Width; x++)
                    {
                        sum += perceivedBrightness(GetPixel(x, y));
                    }
                }
                brightnessAverage = (float)(sum / ((double)Width * Height));
            }
            return brightnessAverage.Value;
        }

        public float getPixelPerceivedDarkness(int x, int y)
        {
            return 255 - perceivedBrightness(GetPixel(x, y));
        }

        /// <summary>
        /// True when (x, y) lies inside, the skeleton pixel has the line colour and the original
        /// pixel is not brighter than the limit (a ridge is darker than the average).
        /// </summary>
        public static bool testLinePoint(LockBitmap skeleton, LockBitmap original, int x, int y, Color lineColor, float brightnessLimit)
        {
            return skeleton.isInBounds(x, y) && skeleton.GetPixel(x, y) == lineColor
                && perceivedBrightness(original.GetPixel(x, y)) <= brightnessLimit;
        }

        /// <summary>
        /// The image encoded as PNG.
        /// </summary>
        public static byte[] ImageToByte(Image image)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        private static float perceivedBrightness(Color color)
        {
            return 0.299f * color.R + 0.587f * color.G + 0.114f * color.B;
        }
    }
}
