using DaktylDB.Utils;

namespace DaktylDB.Database
{
    /// <summary>
    /// A stored fingerprint scan: the image as PNG bytes and its point code.
    /// </summary>
    public class Fingerprint
    {
        public long ID;
        public long personID;
        public byte[] image;
        public FPPointsCode code;

        public Fingerprint(byte[] image, FPPointsCode code)
        {
            this.image = image;
            this.code = code;
        }
    }
}
