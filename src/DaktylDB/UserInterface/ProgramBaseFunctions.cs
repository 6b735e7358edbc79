/*
 * Carries out each console menu action against the database and the container directory under the
 * current working directory. Most actions first read a JSON parameter file from that directory.
 * Image file names are turned into Fingerprint objects by loading a bitmap, detecting points,
 * grouping them into clusters and folding the clusters into an FPPointsCode, and the results go to
 * DatabaseService. The bulk insert and the search quality benchmark share a naming rule: files
 * ending in _1 are stored as references, and the other images with the same prefix are searched
 * against them. Progress and timings are reported through SimpleLogger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaktylDB.Utils;
using DaktylDB.Database;
using DaktylDB.FeatureDetection;
using DaktylDB.FeatureDetectionNBIS;
using DaktylDB.ImageTransformations;
using DaktylDB.PointsClusterization;
using System.Diagnostics;
using System.IO;
using System.Drawing.Imaging;
using DaktylDB.Exceptions;
using Newtonsoft.Json;
using AForge.Imaging;
using System.Drawing;

namespace DaktylDB.UserInterface
{
    /// <summary>
    /// Defines a user interface interaction for parameters reading and result output printing
    /// </summary>
    public static class ProgramBaseFunctions
    {
        /// <summary>
        /// Measures how often a fingerprint search finds the reference image of the same finger. It
        /// writes one semicolon-separated row per probe image to index_search_match_bench.out in
        /// the working directory and logs the time each search took. A row only reports found=1
        /// when the database already holds a person named after the reference file, as insertAuto
        /// creates them.
        /// </summary>
        internal static void indexSearchQBench()
        {
            string directoryName = Directory.GetCurrentDirectory() + "\\" + DaktylDB.Constants.PARAMS_CONTAINER_DIR_NAME;
            DirectoryInfo d = new DirectoryInfo(directoryName);
            FileInfo[] Files = d.GetFiles("*.*");
            // An empty container directory raises MissingParamFileException instead of producing a
            // report with only a header.
            if (Files == null || Files.Length < 1)
                throw new MissingParamFileException("No files in " + directoryName);

            Stopwatch stopwatch = new Stopwatch();

            int i = 0;
            using (StreamWriter sw = new StreamWriter("index_search_match_bench.out"))
            {
                sw.WriteLine("filename;tested count;found");
                // lastElapsed keeps the stopwatch reading from the end of the previous probe, so
                // each ELAPSED line shows the time for one probe, including any skipped files
                // before it.
                long lastElapsed = 0;
                stopwatch.Start();
                foreach (FileInfo file in Files)
                {
                    string fileExt = file.Extension;
                    // The check looks at the end of the extension and ignores case, so .JPG and
                    // .tif pass while .jpeg and .tiff are skipped.
                    if (!fileExt.EndsWith("png", StringComparison.OrdinalIgnoreCase) &&
                        !fileExt.EndsWith("jpg", StringComparison.OrdinalIgnoreCase) &&
                        !fileExt.EndsWith("bmp", StringComparison.OrdinalIgnoreCase) &&
                        !fileExt.EndsWith("tif", StringComparison.OrdinalIgnoreCase)
                       )
                        continue;

                    // Reference images, whose name ends in _1 before the extension, are the stored
                    // entries and not probes: 012_1.png is skipped while 012_3.png is tested.
                    if (file.Name.EndsWith("_1" + fileExt))
                        continue;

                    //1. Load image
                    Bitmap bitmap = loadBitmap(file.Name);

                    //2. create clusters
                    var foundPoints = NBISService.detectPoints(bitmap);
                    // This path calls NBIS detection directly and does not consult
                    // POINTS_DETECTION_USE_NBIS, which processBitmap uses.
                    IClusterizer clusterizer = new Clusterizer();
                    List<FPCluster> clusters = clusterizer.createClusters(foundPoints);

                    // let the clusters build the code
                    FPPointsCode pcode = new FPPointsCode();
                    foreach (FPCluster iter in clusters)
                    {
                        pcode.addCluster(iter);
                    }

                    // The fingerprint keeps the raw image bytes together with the code, and the
                    // bytes are taken here, before the bitmap is disposed further down.
                    Fingerprint newFP = new Fingerprint(LockBitmap.ImageToByte(bitmap), pcode);

                    //2. Searching
                    List<Person> resultSearch = DatabaseService.search(newFP);

                    //3. compare results

                    //fetch that index that's currently in the results (meaning, correct one as well)
                    int underscoreIndex = file.Name.LastIndexOf('_');
                    // The expected match is built from the probe name: everything before the last
                    // underscore, then _1, then the original extension. For example, 012_3.png
                    // maps to 012_1.png, which is the person name insertAuto gives that reference.
                    string referenceName = file.Name.Substring(0, underscoreIndex) + "_1" + file.Extension;

                    // found is a 0/1 flag that becomes 1 if any returned person carries the
                    // reference name, however many other persons were returned with it.
                    int found = 0;
                    foreach (var p in resultSearch)
                    {
                        if (p.name == referenceName)
                        {
                            found = 1;
                        }
                    }

                    bitmap.Dispose();
                    // Each row follows the header: probe name, number of persons returned, and the
                    // flag, for example 012_3.png;4;1.
                    sw.WriteLine(file.Name + ";" + resultSearch.Count + ";" + found);
                    SimpleLogger.print("ELAPSED: " + (stopwatch.ElapsedMilliseconds - lastElapsed), true);
                    lastElapsed = stopwatch.ElapsedMilliseconds;
                    ++i;
                }
            }

            SimpleLogger.print("", true);
            SimpleLogger.print("-> Batch search: OK (tested " + i + " fingerprints in " + stopwatch.ElapsedMilliseconds + "ms)", false);
            // i counts only probes, so the average is total milliseconds divided by tested files
            // using integer division: 1000 ms over 3 files prints 333. With no probes it prints 0
            // instead of dividing by zero.
            SimpleLogger.print("-> Average search time: " + (i > 0 ? stopwatch.ElapsedMilliseconds / i : 0) + "ms", false);
            SimpleLogger.print("", false);
        }


        /// <summary>
        /// This benchmark and the two below only open an output file in the working directory and
        /// leave all measuring to DatabaseService. The using block closes the writer, flushing what
        /// the service wrote, even if the service throws.
        /// </summary>
        internal static void indexRemoveBench()
        {
            using (StreamWriter sw = new StreamWriter("index_remove_bench.out"))
            {
                DatabaseService.removeBench(sw);
            }
        }

        internal static void indexSearchBench()
        {
            using (StreamWriter sw = new StreamWriter("index_search_bench.out"))
            {
                DatabaseService.searchBench(sw);
            }
        }

        internal static void indexInsertBench()
        {
            using (StreamWriter sw = new StreamWriter("index_insert_bench.out"))
            {
                DatabaseService.insertBench(sw);
            }
        }



        /// <summary>
        /// Inserts entries from _params.json
        /// </summary>
        internal static void insert()
        {
            // Only name and fingerprints are used here, and the ID from the file is ignored
            // because the database returns the one to use.
            PersonParam param = readPersonParam();

            SimpleLogger.print("-> DB: Saving person... ", true);
            Person p = new Person();
            p.name = param.name;
            // The person is inserted first so that p.ID is set before its fingerprints are stored
            // against it.
            p.ID = DatabaseService.insert(p);

            // Each listed name is looked up in the container directory. A missing file throws from
            // loadBitmap after the person and any earlier fingerprints have already been saved.
            foreach (String fingerPath in param.fingerprints)
            {
                Fingerprint np = parseFingerprint(fingerPath);

                SimpleLogger.print("-> DB: Saving person's fingerprint... ", true);
                DatabaseService.insert(np, p);
            }

            SimpleLogger.print("-> DB: OK (saved person ID=" + p.ID + "; name=" + p.name + ")", true);
            SimpleLogger.print("", false);
        }

        /// <summary>
        /// Look person with as for ID (specified in _params.json)
        /// </summary>
        internal static void searchByID()
        {
            PersonParam param = readPersonParam();

            List<Person> resultSearch = null;
            SimpleLogger.print("-> DB: Searching by ID...", true);
            // The single ID is wrapped in a one-element array because this search overload takes a
            // list of IDs.
            resultSearch = DatabaseService.search(new long[] { param.ID });

            if (resultSearch != null)
            {
                SimpleLogger.print(null, true);
                Console.WriteLine("Found '" + resultSearch.Count + "' persons:");
                foreach (Person p in resultSearch)
                    Console.WriteLine("\t" + p);
            }
        }

        /// <summary>
        /// Look person with as for name (specified in _params.json)
        /// </summary>
        internal static void searchByName()
        {
            PersonParam param = readPersonParam();

            List<Person> resultSearch = null;
            SimpleLogger.print("-> DB: Searching by name...", true);
            resultSearch = DatabaseService.search(param.name);

            if (resultSearch != null)
            {
                SimpleLogger.print(null, true);
                Console.WriteLine("Found '" + resultSearch.Count + "' persons:");
                foreach (Person p in resultSearch)
                    Console.WriteLine("\t" + p);
            }
        }

        /// <summary>
        /// Look person with as for fingerprint (specified in _params.json)
        /// </summary>
        internal static void searchByFingerprint()
        {
            PersonParam param = readPersonParam();

            List<Person> resultSearch = null;
            Fingerprint fp = null;
            // Only the first listed file is searched, and an empty list raises
            // MissingParamFingerprintException before any image is loaded.
            if (param.fingerprints.Length > 0)
                fp = parseFingerprint(param.fingerprints[0]);
            else
                throw new MissingParamFingerprintException("You must specify at least one person's fingerprint in param file");

            SimpleLogger.print("-> DB: Searching by image...", true);
            resultSearch = DatabaseService.search(fp);
            SimpleLogger.print(null, true);

            if (resultSearch != null)
            {
                SimpleLogger.print(null, true);
                Console.WriteLine("Found '" + resultSearch.Count + "' persons:");
                foreach (Person p in resultSearch)
                    Console.WriteLine("\t" + p);
            }
        }

        /// <summary>
        /// Update person with entries from _params.json (updated ID is ignored)
        /// </summary>
        internal static void update()
        {
            PersonParam param = readPersonParam();
            // The first person returned for the ID is the one changed. Only its name is taken from
            // the file, and its other fields keep their stored values.
            List<Person> results = DatabaseService.search(new long[] { param.ID });
            if (results.Count > 0)
            {
                Person p = results[0];
                p.name = param.name;
                DatabaseService.update(p);

                SimpleLogger.print("Successfully updated person with ID " + param.ID, false);
            }
            else
            {
                SimpleLogger.print("No person found with ID " + param.ID, false);

            }
        }

        /// <summary>
        /// Delete entry with ID from _params.json
        /// </summary>
        internal static void delete()
        {
            PersonParam param = readPersonParam();
            List<Person> results = DatabaseService.search(new long[] { param.ID });
            if (results.Count > 0)
            {
                Person p = results[0];
                // The person record and the fingerprints stored under its ID are removed by two
                // separate calls, person first.
                DatabaseService.delete(p);
                DatabaseService.deleteFingersByPersonID(p.ID);

                SimpleLogger.print("Successfully deleted person with ID " + param.ID, false);
            }
            else
            {
                SimpleLogger.print("No person found with ID " + param.ID, false);
            }
        }

        /// <summary>
        /// Inserts all entries from /container directory 
        /// (person's name is set to the picture filename)
        /// </summary>
        internal static void insertAuto()
        {
            string directoryName = Directory.GetCurrentDirectory() + "\\" + DaktylDB.Constants.PARAMS_CONTAINER_DIR_NAME;
            DirectoryInfo d = new DirectoryInfo(directoryName);
            // The *_1.* pattern picks only reference images, so the remaining images of each
            // finger are left as probes for indexSearchQBench.
            FileInfo[] Files = d.GetFiles("*_1.*");
            if (Files == null || Files.Length < 1)
                throw new MissingParamFileException("No files in " + directoryName);

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            int i = 0;
            foreach (FileInfo file in Files)
            {
                
                // The name pattern still admits other file types such as 012_1.txt, so extensions
                // are filtered the same way as in the benchmark.
                if (!file.Extension.EndsWith("png", StringComparison.OrdinalIgnoreCase) &&
                    !file.Extension.EndsWith("jpg", StringComparison.OrdinalIgnoreCase) &&
                    !file.Extension.EndsWith("bmp", StringComparison.OrdinalIgnoreCase) &&
                    !file.Extension.EndsWith("tif", StringComparison.OrdinalIgnoreCase)
                   )
                    continue;

                //insert into database
                Person p = new Person();
                // The person is named after the file, for example 012_1.png, which is the name
                // indexSearchQBench looks for among search results.
                p.name = file.Name;
                p.ID = DatabaseService.insert(p);

                Fingerprint np = parseFingerprint(file.Name);

                SimpleLogger.clean();
                SimpleLogger.print("-> DB: Saving person's fingerprint... ", true);
                DatabaseService.insert(np, p);


                SimpleLogger.print("-> DB: OK (saved person ID=" + p.ID + "; name=" + p.name + ")", true);
                SimpleLogger.print("", false);
                i++;
            }
            SimpleLogger.print("", true);
            SimpleLogger.print("-> Batch insertion: OK (saved " + i + " persons in " + stopwatch.ElapsedMilliseconds + "ms)", false);
            // Each inserted person carries exactly one fingerprint here, so the same
            // integer-division average is also the time per fingerprint.
            SimpleLogger.print("-> Average insertion time: " + (i > 0 ? stopwatch.ElapsedMilliseconds / i : 0) + "ms per person with one fingerprint", false);
            SimpleLogger.print("", false);
        }

        /// <summary>
        /// Compares two fingerprints using FPPointsCode::matchRate (fingerprints are specified in _params.json)
        /// </summary>
        internal static void oneToOneCompare()
        {
            PersonParam param = readPersonParam();
            // With fewer than two listed files the method only logs an error and returns, without
            // throwing.
            if (param.fingerprints.Length < 2)
            {
                SimpleLogger.print("ERROR: Please specify two fingerprints in the parameter file", true);
                return;
            }

            Fingerprint np1 = parseFingerprint(param.fingerprints[0]);
            Fingerprint np2 = parseFingerprint(param.fingerprints[1]);
            SimpleLogger.print("Comparing processed fingerprints... ", true);

            // Only the two codes are compared, and the stored image bytes play no part in the
            // rate.
            float matchRate = FPPointsCode.matchRate(np1.code, np2.code);

            SimpleLogger.print("Result: the match rate is " + matchRate, true);
        }

        /// <summary>
        /// Compares two fingerprints using NBIS Bozorth3 algorithm (fingerprints are specified in _params.json)
        /// </summary>
        internal static void oneToOneNBISCompare()
        {
            PersonParam param = readPersonParam();
            if (param.fingerprints.Length < 2)
            {
                SimpleLogger.print("ERROR: Please specify two fingerprints in the parameter file", true);
                return;
            }

            Bitmap bitmap1 = loadBitmap(param.fingerprints[0]);
            Bitmap bitmap2 = loadBitmap(param.fingerprints[1]);
            SimpleLogger.print("Comparing processed fingerprints... ", true);

            // NBIS compares the two bitmaps directly, without building clusters or codes, and
            // returns an integer score.
            int matchRate = NBISService.compareImages(bitmap1, bitmap2);

            SimpleLogger.print("Result: the match rate is " + matchRate, true);
        }

        /// <summary>
        /// Uses the name as a search pattern in the container directory and takes the first match,
        /// so a name containing wildcards can pick any matching file. The image is redrawn onto a
        /// new 32bpp ARGB bitmap of the same size, which gives later steps one pixel format
        /// whatever the file held. The loaded image is then disposed, and the caller disposes the
        /// returned copy.
        /// </summary>
        private static Bitmap loadBitmap(string imageFilename)
        {
            SimpleLogger.print("-> INIT: Loading image... ", true);
            string directoryName = Directory.GetCurrentDirectory() + "\\" + DaktylDB.Constants.PARAMS_CONTAINER_DIR_NAME;
            DirectoryInfo d = new DirectoryInfo(directoryName);
            FileInfo[] Files = d.GetFiles(imageFilename);
            if (Files == null || Files.Length < 1)
                throw new MissingParamFileException("File " + imageFilename + " does not exist in " + directoryName);

            Bitmap image = AForge.Imaging.Image.FromFile(Files[0].FullName);
            Bitmap result = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.DrawImage(image, new Rectangle(0, 0, result.Width, result.Height));
            }
            image.Dispose();

            return result;
        }

        /// <summary>
        /// Turns one image file into a Fingerprint: the bitmap is loaded and reduced to clusters,
        /// and the clusters are added one by one to a fresh FPPointsCode. The bitmap is converted
        /// to bytes before it is disposed, since the Fingerprint keeps those bytes and not the
        /// bitmap.
        /// </summary>
        private static Fingerprint parseFingerprint(string imageFilename)
        {
            SimpleLogger.clean();
            SimpleLogger.print("-> Parsing person's fingerprint... ", false);

            //1. Load image
            Bitmap bitmap = loadBitmap(imageFilename);

            //2. Processing image and extract points
            List<FPCluster> clusters = processBitmap(bitmap);

            // Let the clusters build the code
            FPPointsCode pcode = new FPPointsCode();
            foreach(FPCluster iter in clusters)
            {
                pcode.addCluster(iter);
            }
            

            Fingerprint newFP = new Fingerprint(LockBitmap.ImageToByte(bitmap), pcode);
            bitmap.Dispose();

            return newFP;
        }

        /// <summary>
        /// POINTS_DETECTION_USE_NBIS selects the detector. The custom path first builds a skeleton
        /// and passes it, together with the original image, to the feature detector. Both paths end
        /// in the same clusterizer.
        /// </summary>
        private static List<FPCluster> processBitmap(System.Drawing.Bitmap image)
        {
            List<FPPoint> foundPoints = null;
            if (Constants.POINTS_DETECTION_USE_NBIS)
            {
                foundPoints = NBISService.detectPoints(image);
            }
            else
            {
                SimpleLogger.print("-> Transforming image... ", true);
                IImageTransformator transformator = new ImageTransformator();
                Bitmap skel = transformator.getSkeleton(image);

                SimpleLogger.print("-> Searching for line endings... ", true);
                IFeatureDetector featureDetector = new FeatureDetector();
                foundPoints = featureDetector.detectPoints(image, skel);
            }

            SimpleLogger.print("-> Building clusters... ", true);
            IClusterizer clusterizer = new Clusterizer();
            return clusterizer.createClusters(foundPoints);
        }

        /// <summary>
        /// Reads container/_params.json under the working directory and maps it onto PersonParam
        /// with Json.NET. Fields missing from the JSON keep their defaults: ID 0, and null for name
        /// and fingerprints.
        /// </summary>
        private static PersonParam readPersonParam()
        {
            SimpleLogger.print("-> INIT: Reading params... ", true);
            string directoryName = Directory.GetCurrentDirectory() + "\\" + DaktylDB.Constants.PARAMS_CONTAINER_DIR_NAME;
            DirectoryInfo d = new DirectoryInfo(directoryName);
            FileInfo[] Files = d.GetFiles(DaktylDB.Constants.PARAMS_CONTAINER_FILE_NAME);
            if (Files == null || Files.Length < 1)
                throw new MissingParamFileException("File " + DaktylDB.Constants.PARAMS_CONTAINER_FILE_NAME + " does not exist in " + directoryName);

            string json = "";
            using (StreamReader sr = Files[0].OpenText())
            {
                json = sr.ReadToEnd();
            }

            PersonParam param = JsonConvert.DeserializeObject<PersonParam>(json);
            return param;
        }
    }
}
