/*
 * Shared test scaffolding. JobTests gives every test instance a fresh temporary folder and resets
 * the static SimpleTextract.AWSBucket before and after each test. Pages renders text lines into
 * TIFF or PDF scans in that folder and reads text back out of a PDF. Because AWSBucket is static
 * state seen by all tests, the assembly attribute turns off parallel test runs, so one test's
 * bucket setting cannot leak into another running at the same time.
 */
using Simple.ImageEdit;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Simple.OCRProcess.Tests
{
    /// <summary>
    /// A test's own folder, and local mode unless the test sets a bucket.
    /// </summary>
    public abstract class JobTests : IDisposable
    {
        /// <summary>
        /// Each instance gets a new GUID, and xUnit builds a new instance for each test, so no two
        /// tests share a folder.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "ocr-test-" + Guid.NewGuid().ToString("N"));

        protected JobTests()
        {
            Directory.CreateDirectory(Folder);
            SimpleTextract.AWSBucket = "";
        }

        public void Dispose()
        {
            // The recursive delete clears every output the test left, and AWSBucket is reset so a
            // later test starts in local mode.
            Directory.Delete(Folder, true);
            SimpleTextract.AWSBucket = "";
        }
    }

    /// <summary>
    /// Draws test pages: black 24 pt text on white at 300 dpi, a line each; tabs put the parts of
    /// a line in columns far enough apart to read as table cells.
    /// </summary>
    internal static class Pages
    {
        public static string Tiff(string folder, string name, params string[][] pages)
        {
            // Each page is drawn to its own drawnN.tif, where N is the page's index counting from
            // 0.
            var files = pages.Select((lines, x) => Draw(lines, Path.Combine(folder, "drawn" + x + ".tif"))).ToArray();
            var path = Path.Combine(folder, name);
            // A single page is simply renamed; several pages are merged by FileClient into one
            // multi-page TIFF at path.
            if (files.Length == 1)
                File.Move(files[0], path);
            else
                new FileClient().MergeFile(files, path, true, true);
            return path;
        }

        public static string Pdf(string folder, string name, params string[][] pages)
        {
            // The intermediate TIFF is named drawn.tif and deleted once exported, so only the PDF
            // remains under name.
            var tiff = Tiff(folder, "drawn.tif", pages);
            var path = Path.Combine(folder, name);
            new FileClient().ExportFile(tiff, path, true, false);
            File.Delete(tiff);
            return path;
        }

        private static string Draw(string[] lines, string path)
        {
            // Height grows 150 px per line plus a 250 px margin. The six-line InvoicePage gives
            // 3000 by 1150 px, which is 10 by about 3.8 inches at 300 dpi.
            using (var page = new Bitmap(3000, 250 + 150 * lines.Length))
            using (var graphics = Graphics.FromImage(page))
            using (var font = new Font(FontFamily.GenericSansSerif, 24))
            {
                page.SetResolution(300, 300);
                graphics.Clear(Color.White);
                for (var y = 0; y < lines.Length; y++)
                {
                    var columns = lines[y].Split('\t');
                    for (var x = 0; x < columns.Length; x++)
                        graphics.DrawString(columns[x], font, Brushes.Black, 100 + 800 * x, 100 + 150 * y);
                }
                page.Save(path, ImageFormat.Tiff);
            }
            return path;
        }

        public static string PdfText(string pdf)
        {
            // Runs pdftotext, which must be on the PATH; the "-" argument sends the text to
            // standard output, which is read to its end here.
            var info = new ProcessStartInfo("pdftotext", $"\"{pdf}\" -") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
                return process.StandardOutput.ReadToEnd();
        }
    }
}
