// Stand-in for NBIS written for this project; it is not NIST's NBIS and shares no code with it.
namespace Nbis
{
    /// <summary>A ridge ending or bifurcation found in a fingerprint image.</summary>
    public class Minutia
    {
        /// <summary>Column in pixels.</summary>
        public int X { get; set; }

        /// <summary>Row in pixels.</summary>
        public int Y { get; set; }

        /// <summary>Degrees 0-359 in image coordinates: 0 = +x, 90 = +y (down).</summary>
        public int Direction { get; set; }

        /// <summary>0-100, from the local contrast of the grey image.</summary>
        public int Quality { get; set; }
    }
}
