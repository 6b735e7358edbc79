/*
 * Converts fingerprint bitmaps to grayscale and runs NBIS minutia detection at each image's
 * horizontal resolution. It then either scores two prints against each other or returns the
 * detected minutiae as points with direction vectors. Both public methods share the same grayscale
 * conversion, so detection sees one pixel format and one set of channel weights.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using AForge.Imaging.Filters;
using Nbis;
using DaktylDB.Utils;

namespace DaktylDB.FeatureDetectionNBIS
{
    public static class NBISService
    {
        /// <summary>
        /// Returns the matcher's integer score; the match image's minutiae are passed first and the
        /// source image's minutiae second.
        /// </summary>
        public static int compareImages(Bitmap source, Bitmap match)
        {
            Bitmap srcImage = imageInGrayScale(source);
            Bitmap matchImage = imageInGrayScale(match);
            // The detector takes the scan resolution in dpi: a 500×500 dpi image passes 500.
            int srcDPI = (int)srcImage.HorizontalResolution;
            int matchDPI = (int)matchImage.HorizontalResolution;
            // Wyliczenie cech z obu obrazów
            Minutia[] srcMinutia = DetectMinutiae.FromBitmap(srcImage, srcDPI);
            Minutia[] matchMinutia = DetectMinutiae.FromBitmap(matchImage, matchDPI);
            // Porównanie cech naszego obrazu z wzorcami
            return Matcher.Compare(matchMinutia, srcMinutia);
        }

        public static List<FPPoint> detectPoints(Bitmap source)
        {
            Bitmap srcImage = imageInGrayScale(source);
            int srcDPI = (int)srcImage.HorizontalResolution;
            Minutia[] srcMinutia = DetectMinutiae.FromBitmap(srcImage, srcDPI);
            List<FPPoint> pts = new List<FPPoint>(srcMinutia.Length);
            foreach (var m in srcMinutia)
            {
                // Minutiae with quality below 10 are dropped, so the list can be shorter than the
                // detector output, or empty.
                if (m.Quality < MINIMAL_QUALITY_LEVEL) continue ;
                // Direction arrives in degrees; e.g. a minutia at (10, 20) pointing 90° gets an
                // end point of (10, 23).
                double mdir = m.Direction * Math.PI / 180d;
                int endX = specialRound(m.X + VECTOR_END_DIST * Math.Cos(mdir));
                int endY = specialRound(m.Y + VECTOR_END_DIST * Math.Sin(mdir));
                pts.Add(new FPPoint(m.X, m.Y, new DirectionVector(m.X, m.Y, endX, endY, true)));
            }
            return pts;
        }

        private static readonly double GRAYSCALE_FILTER_RED_COEFF = 0.2125;
        private static readonly double GRAYSCALE_FILTER_GREEN_COEFF = 0.7154;
        private static readonly double GRAYSCALE_FILTER_BLUE_COEFF = 0.0721;
        private static readonly double VECTOR_END_DIST = 3d;
        private static readonly int MINIMAL_QUALITY_LEVEL = 10;

        private static Bitmap imageInGrayScale(Bitmap source)
        {
            // Redrawing onto a new 32bpp ARGB bitmap hands the AForge filter one known input
            // format, whatever the source format was.
            Bitmap bitmap = new Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics G = Graphics.FromImage(bitmap))
            {
                G.DrawImage(source, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            }
            Grayscale gs = new Grayscale(GRAYSCALE_FILTER_RED_COEFF, GRAYSCALE_FILTER_GREEN_COEFF, GRAYSCALE_FILTER_BLUE_COEFF);
            return gs.Apply(bitmap);
        }

        private static int specialRound(double val)
        {
            // A plain int cast truncates toward zero, so the half is added or subtracted by sign:
            // 2.5 gives 3 and -2.5 gives -3.
            if (val >= 0) return (int)(val + 0.5);
            return (int)(val - 0.5);
        }
    }
}
