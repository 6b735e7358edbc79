/*
 * Builds a thinned ridge skeleton from a colour or grey image. It converts to grayscale with the
 * weights in Constants, then binarizes, either with ConvexThresholdBinarizer or with an AForge
 * filter chain. The result is thinned with eight Hit-and-Miss elements, closed morphologically and
 * thinned again. Each intermediate bitmap is disposed once the next exists, and the caller owns
 * the returned RGB bitmap. Several stages also save PNG files to the working directory.
 */
using AForge.Imaging.Filters;
using DaktylDB.Exceptions;
using DaktylDB.Utils;
using System.Drawing;
using System.Drawing.Imaging;

namespace DaktylDB.ImageTransformations
{
    public class ImageTransformator : IImageTransformator
    {
        public Bitmap getSkeleton(Bitmap originalImage)
        {
            Bitmap result;

            Bitmap grayOrig = imageInGrayScale(originalImage);

            if (Constants.USE_CONVEX_THRESHOLD)
            {
                ConvexThresholdBinarizer binarizer = new ConvexThresholdBinarizer(grayOrig);
                result = binarizer.binarize();
            }
            else
            {
                Bitmap grayUnsharpened = unsharpImage(grayOrig);
                grayUnsharpened.Save("unsharpened.png", ImageFormat.Png);

                result = binarizeImage(grayOrig, grayUnsharpened);
            }

            grayOrig.Dispose();
            result.Save("binarized.png", ImageFormat.Png);

            Bitmap skeletonized = skeletonizeImage(result);
            result.Dispose();

            // Closing reconnects small breaks left by the first thinning, and the second thinning
            // reduces the thickened lines again.
            Closing closingFilter = new Closing();
            closingFilter.ApplyInPlace(skeletonized);

            Bitmap firstSkeleton = skeletonized;
            skeletonized = skeletonizeImage(skeletonized);
            firstSkeleton.Dispose();
            
            skeletonized.Save("skeleton_raw.png", ImageFormat.Png);

            // Converts the 8bpp skeleton to RGB before returning it.
            Bitmap colorSkeleton = new GrayscaleToRGB().Apply(skeletonized); 
            skeletonized.Dispose();

            return colorSkeleton;
        }


        private Bitmap imageInGrayScale(Bitmap source)
        {
            // Redrawing into 32bpp ARGB gives the Grayscale filter an RGB input whatever the
            // source format is.
            Bitmap bit32rgb = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
            using (Graphics gr = Graphics.FromImage(bit32rgb))
            {
                gr.DrawImage(source, new Rectangle(0, 0, bit32rgb.Width, bit32rgb.Height));
            }

            Grayscale grayFilter = new Grayscale(Constants.GRAYSCALE_FILTER_RED_COEFF, Constants.GRAYSCALE_FILTER_GREEN_COEFF, Constants.GRAYSCALE_FILTER_BLUE_COEFF);
            Bitmap gray = grayFilter.Apply(bit32rgb);
            bit32rgb.Dispose();
            return gray;
        }

        private Bitmap unsharpImage(Bitmap source)
        {
            // The copy serves as Merge's overlay, which keeps the per-pixel maximum of the closed
            // image and the original.
            Bitmap sourceCloned = (Bitmap)source.Clone();

            FiltersSequence unsharpFilter = new FiltersSequence();
            unsharpFilter.Add(new Closing());
            unsharpFilter.Add(new Merge(sourceCloned));

            return unsharpFilter.Apply(source);
        }

        /// <summary>
        /// Detects edges with Canny and thresholds them with Bradley, then inverts. Intersect keeps
        /// the per-pixel minimum with the unsharpened image, and a second threshold and invert
        /// produce the binary result.
        /// </summary>
        private Bitmap binarizeImage(Bitmap grayOrig, Bitmap grayUnsharpened)
        {
            FiltersSequence binarizationFilters = new FiltersSequence();
            binarizationFilters.Add(new CannyEdgeDetector());
            binarizationFilters.Add(new BradleyLocalThresholding());
            binarizationFilters.Add(new Invert());
            binarizationFilters.Add(new Intersect(grayUnsharpened));
            binarizationFilters.Add(new BradleyLocalThresholding());
            binarizationFilters.Add(new Invert());

            return binarizationFilters.Apply(grayOrig);
        }

        private Bitmap skeletonizeImage(Bitmap source)
        {
            FiltersSequence skeletonizationFilters = new FiltersSequence();
            // In these masks, 1 is foreground, 0 is background and −1 is ignored. The eight
            // elements are rotations of two patterns, so thinning acts from every side.
            skeletonizationFilters.Add(new HitAndMiss(new short[,] { {0,0,0},{-1,1,-1}, {1,1,1} }, HitAndMiss.Modes.Thinning) );
            skeletonizationFilters.Add(new HitAndMiss(new short[,] { {-1,0,0},{1,1,0}, {-1,1,-1} }, HitAndMiss.Modes.Thinning) );
            skeletonizationFilters.Add(new HitAndMiss(new short[,] { {1,-1,0},{1,1,0}, {1,-1,0} }, HitAndMiss.Modes.Thinning));
            skeletonizationFilters.Add(new HitAndMiss(new short[,] { {-1,1,-1},{1,1,0}, {-1,0,0} }, HitAndMiss.Modes.Thinning));
            skeletonizationFilters.Add(new HitAndMiss(new short[,] { {1,1,1},{-1,1,-1},{0,0,0} }, HitAndMiss.Modes.Thinning));
            skeletonizationFilters.Add(new HitAndMiss(new short[,] { {-1,1,-1},{0,1,1},{0,0,-1} }, HitAndMiss.Modes.Thinning));
            skeletonizationFilters.Add(new HitAndMiss(new short[,] { {0,-1,1}, {0,1,1}, {0,-1,1} }, HitAndMiss.Modes.Thinning));
            skeletonizationFilters.Add(new HitAndMiss(new short[,] { {0,0,-1},{0,1,1},{-1,1,-1} }, HitAndMiss.Modes.Thinning));

            // Repeats the whole eight-element sequence 10 times.
            FilterIterator iterator = new FilterIterator(skeletonizationFilters, 10);

            return iterator.Apply(source);
        }
    }
}
