using DaktylDB.Database;
using DaktylDB.Exceptions;
using AForge.Imaging;
using Newtonsoft.Json;
using DaktylDB.UserInterface;
using DaktylDB.FeatureDetection;
using DaktylDB.Utils;
using DaktylDB.FeatureDetectionNBIS;

namespace DaktylDB
{    
    /// <summary>
    /// Names and switches shared by the whole program; the folder and file names are resolved
    /// against the current working directory.
    /// </summary>
    public static class Constants
    {
        public static readonly string PARAMS_CONTAINER_DIR_NAME = "container";
        public static readonly string PARAMS_CONTAINER_FILE_NAME = "_params.json";

        /// <summary>Decides whether to use NBIS or custom implemented points detection algorithm</summary>
        public static readonly bool POINTS_DETECTION_USE_NBIS = false;

        /// <summary>Points per mille in two codes needed to treat them as equal</summary>
        public static int CODE_SIMILARITY_LIMIT = 60;

        /// <summary>The ID of the index that DatabaseService keeps the codes in</summary>
        public static readonly int INDEXER_ID = DatabaseIndex.ArrayIndexer.INDEXER_ID;
    }

    /// <summary>
    /// Holds only the entry point; all interaction is delegated to the console menu loop.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Entry point
        /// </summary>
        /// <param name="args">Program's input</param>
        static void Main(string[] args)
        {
            UserInterface.UserInterface ui = new UserInterface.UserInterface();
            ui.run();
        }
    }

    /// <summary>
    /// Shape of the JSON parameter file; field names must match the JSON keys for Newtonsoft.Json
    /// to fill them.
    /// </summary>
    class PersonParam
    {
        public long ID;
        public string name;

        /// <summary>
        /// Image file names looked up inside the container folder, not full paths.
        /// </summary>
        public string[] fingerprints;
    }
}
