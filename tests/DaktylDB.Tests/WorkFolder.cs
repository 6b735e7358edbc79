using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using Newtonsoft.Json;
using Xunit;

// The program keeps its database and indexes per process and per working folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DaktylDB.Tests
{
    /// <summary>
    /// One temporary working folder for the whole run, with container/ holding prints drawn here:
    /// anna_1/anna_2 and bert_1/bert_2 (the second of each shifted by two pixels).
    /// </summary>
    static class WorkFolder
    {
        public static readonly string path = Path.Combine(Path.GetTempPath(), "DaktylDB.Tests-" + Guid.NewGuid());
        public static readonly string container = Path.Combine(path, "container");

        static WorkFolder()
        {
            Directory.CreateDirectory(container);
            Directory.SetCurrentDirectory(path);
            drawPrint("anna_1.png", 1, 0);
            drawPrint("anna_2.png", 1, 2);
            drawPrint("bert_1.png", 2, 0);
            drawPrint("bert_2.png", 2, 2);
        }

        public static void enter()
        {
            Directory.SetCurrentDirectory(path);
        }

        /// <summary>Dark elliptic ridges with one break each on white, different per seed.</summary>
        static void drawPrint(string name, int seed, int shift)
        {
            Random random = new Random(seed);
            using (Bitmap bitmap = new Bitmap(150, 150))
            using (Graphics g = Graphics.FromImage(bitmap))
            using (Pen pen = new Pen(Color.FromArgb(40, 40, 40), 3.5f))
            {
                g.Clear(Color.White);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                int cx = 60 + random.Next(30) + shift, cy = 50 + random.Next(40) + shift, step = 8 + random.Next(3);
                for (int r = step; r < 140; r += step)
                {
                    g.DrawArc(pen, cx - r, cy - (int)(r * 0.8), 2 * r, (int)(1.6 * r), random.Next(360), 345 - random.Next(40));
                }
                bitmap.Save(Path.Combine(container, name), ImageFormat.Png);
            }
        }

        public static void writeParams(long id, string name, params string[] fingerprints)
        {
            File.WriteAllText(Path.Combine(container, DaktylDB.Constants.PARAMS_CONTAINER_FILE_NAME),
                JsonConvert.SerializeObject(new { ID = id, name = name, fingerprints = fingerprints }));
        }

        /// <summary>Runs the job and returns what it printed.</summary>
        public static string run(Action job)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                job();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}
