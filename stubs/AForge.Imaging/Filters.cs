// Stand-in for the AForge.NET imaging library, written for this project (not the real library).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace AForge.Imaging.Filters
{
    /// <summary>
    /// A filter that produces a new bitmap from a source bitmap.
    /// </summary>
    public interface IFilter
    {
        Bitmap Apply(Bitmap image);
    }

    /// <summary>
    /// Runs filters in order, each on the previous result.
    /// </summary>
    public class FiltersSequence : IFilter
    {
        private readonly List<IFilter> filters = new List<IFilter>();

        public void Add(IFilter filter)
        {
            filters.Add(filter);
        }

        public Bitmap Apply(Bitmap image)
        {
            return Run(image, filters);
        }

        /// <summary>Applies the filters in turn, disposing intermediate results.</summary>
        internal static Bitmap Run(Bitmap image, IEnumerable<IFilter> filters)
        {
            Bitmap current = image;
            foreach (IFilter filter in filters)
            {
                Bitmap next = filter.Apply(current);
                if (current != image)
                {
                    current.Dispose();
                }
                current = next;
            }
            return current == image ? (Bitmap)image.Clone() : current;
        }
    }

    /// <summary>
    /// Runs one filter a fixed number of times, each time on the previous result.
    /// </summary>
    public class FilterIterator : IFilter
    {
        private readonly IFilter filter;
        private readonly int iterations;

        public FilterIterator(IFilter filter, int iterations)
        {
            this.filter = filter;
            this.iterations = iterations;
        }

        public Bitmap Apply(Bitmap image)
        {
            return FiltersSequence.Run(image, Enumerable.Repeat(filter, Math.Max(0, iterations)));
        }
    }

    /// <summary>
    /// 24/32 bpp colour to 8 bpp grey: value = cr*R + cg*G + cb*B.
    /// </summary>
    public class Grayscale : IFilter
    {
        private readonly double cr;
        private readonly double cg;
        private readonly double cb;

        public Grayscale(double cr, double cg, double cb)
        {
            this.cr = cr;
            this.cg = cg;
            this.cb = cb;
        }

        public Bitmap Apply(Bitmap image)
        {
            PixelData src = PixelData.Read(image);
            if (src.PixelSize < 3)
            {
                throw new ArgumentException("A 24 or 32 bpp colour image is required.");
            }
            var dst = new PixelData(src.Width, src.Height, PixelFormat.Format8bppIndexed);
            for (int i = 0, p = 0; i < dst.Data.Length; i++, p += src.PixelSize)
            {
                dst.Data[i] = PixelData.ToByte(cr * src.Data[p + 2] + cg * src.Data[p + 1] + cb * src.Data[p]);
            }
            return dst.ToBitmap();
        }
    }

    /// <summary>
    /// 8 bpp grey to 24 bpp RGB with R = G = B = grey value.
    /// </summary>
    public class GrayscaleToRGB : IFilter
    {
        public Bitmap Apply(Bitmap image)
        {
            PixelData src = PixelData.Read(image);
            src.RequireGray();
            var dst = new PixelData(src.Width, src.Height, PixelFormat.Format24bppRgb);
            for (int i = 0; i < src.Data.Length; i++)
            {
                dst.Data[3 * i] = dst.Data[3 * i + 1] = dst.Data[3 * i + 2] = src.Data[i];
            }
            return dst.ToBitmap();
        }
    }

    /// <summary>
    /// Replaces every value v by 255 - v (alpha of 32 bpp images is kept).
    /// </summary>
    public class Invert : IFilter
    {
        public Bitmap Apply(Bitmap image)
        {
            PixelData data = PixelData.Read(image);
            for (int i = 0; i < data.Data.Length; i++)
            {
                if (data.PixelSize != 4 || i % 4 != 3)
                {
                    data.Data[i] = (byte)(255 - data.Data[i]);
                }
            }
            return data.ToBitmap();
        }
    }

    /// <summary>
    /// Per-pixel maximum of the image and an overlay image of the same size and format.
    /// </summary>
    public class Merge : IFilter
    {
        private readonly Bitmap overlayImage;

        public Merge(Bitmap overlayImage)
        {
            this.overlayImage = overlayImage;
        }

        public Bitmap Apply(Bitmap image)
        {
            return PixelData.Combine(image, overlayImage, true);
        }
    }

    /// <summary>
    /// Per-pixel minimum of the image and an overlay image of the same size and format.
    /// </summary>
    public class Intersect : IFilter
    {
        private readonly Bitmap overlayImage;

        public Intersect(Bitmap overlayImage)
        {
            this.overlayImage = overlayImage;
        }

        public Bitmap Apply(Bitmap image)
        {
            return PixelData.Combine(image, overlayImage, false);
        }
    }
}
