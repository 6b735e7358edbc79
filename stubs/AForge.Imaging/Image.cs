// Stand-in for the AForge.NET imaging library, written for this project (not the real library).
using System.Drawing;
using System.IO;

namespace AForge.Imaging
{
    /// <summary>
    /// Image loading helpers.
    /// </summary>
    public static class Image
    {
        /// <summary>
        /// Loads an image file into a new bitmap that does not keep the file (or any stream) open.
        /// </summary>
        public static Bitmap FromFile(string fileName)
        {
            using (var stream = new MemoryStream(File.ReadAllBytes(fileName)))
            using (var loaded = new Bitmap(stream))
            {
                return new Bitmap(loaded);
            }
        }
    }
}
