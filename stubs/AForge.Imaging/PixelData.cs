// Stand-in for the AForge.NET imaging library, written for this project (not the real library).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace AForge.Imaging
{
    /// <summary>
    /// Pixel bytes of a bitmap copied into a managed array with rows packed (no stride padding).
    /// Supports 8 bpp indexed (grey), 24 bpp and 32 bpp formats; colour bytes are in B, G, R(, A) order.
    /// </summary>
    internal sealed class PixelData
    {
        public readonly int Width;
        public readonly int Height;
        public readonly int PixelSize;
        public readonly PixelFormat Format;
        public readonly byte[] Data;

        public PixelData(int width, int height, PixelFormat format)
        {
            PixelSize = System.Drawing.Image.GetPixelFormatSize(format) / 8;
            if (PixelSize != 1 && PixelSize != 3 && PixelSize != 4)
            {
                throw new ArgumentException("Unsupported pixel format " + format + ".");
            }
            Width = width;
            Height = height;
            Format = format;
            Data = new byte[width * height * PixelSize];
        }

        /// <summary>Copies the pixels of a bitmap into a new managed buffer.</summary>
        public static PixelData Read(Bitmap image)
        {
            var pixels = new PixelData(image.Width, image.Height, image.PixelFormat);
            BitmapData data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, image.PixelFormat);
            try
            {
                int row = pixels.Width * pixels.PixelSize;
                for (int y = 0; y < pixels.Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, pixels.Data, y * row, row);
                }
            }
            finally
            {
                image.UnlockBits(data);
            }
            return pixels;
        }

        /// <summary>Copies the buffer into an existing bitmap of the same size and format.</summary>
        public void Write(Bitmap image)
        {
            BitmapData data = image.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, Format);
            try
            {
                int row = Width * PixelSize;
                for (int y = 0; y < Height; y++)
                {
                    Marshal.Copy(Data, y * row, data.Scan0 + y * data.Stride, row);
                }
            }
            finally
            {
                image.UnlockBits(data);
            }
        }

        /// <summary>Creates a new bitmap from the buffer; 8 bpp output gets a grey palette.</summary>
        public Bitmap ToBitmap()
        {
            var image = new Bitmap(Width, Height, Format);
            if (PixelSize == 1)
            {
                ColorPalette palette = image.Palette;
                for (int i = 0; i < palette.Entries.Length && i < 256; i++)
                {
                    palette.Entries[i] = Color.FromArgb(i, i, i);
                }
                image.Palette = palette;
            }
            Write(image);
            return image;
        }

        /// <summary>Throws unless the image is 8 bpp grey.</summary>
        public void RequireGray()
        {
            if (PixelSize != 1)
            {
                throw new ArgumentException("An 8 bpp greyscale image is required.");
            }
        }

        /// <summary>Rounds and clamps a value to 0-255.</summary>
        public static byte ToByte(double value)
        {
            return value <= 0 ? (byte)0 : value >= 255 ? (byte)255 : (byte)(value + 0.5);
        }

        /// <summary>Per-byte maximum (or minimum) of two images of the same size and format.</summary>
        public static Bitmap Combine(Bitmap image, Bitmap overlay, bool max)
        {
            PixelData a = Read(image);
            PixelData b = Read(overlay);
            if (a.Width != b.Width || a.Height != b.Height || a.PixelSize != b.PixelSize)
            {
                throw new ArgumentException("The overlay must have the same size and pixel format as the image.");
            }
            for (int i = 0; i < a.Data.Length; i++)
            {
                a.Data[i] = max ? Math.Max(a.Data[i], b.Data[i]) : Math.Min(a.Data[i], b.Data[i]);
            }
            return a.ToBitmap();
        }
    }
}
