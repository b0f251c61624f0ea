/*
 * Exercises local mode, where AWSBucket stays empty as JobTests leaves it. It runs the text
 * command of Program.Main and GetLineGeometryJson, then checks the output and that the source scan
 * is still present afterward.
 */
using Simple.ImageEdit;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace Simple.OCRProcess.Tests
{
    public class LocalJobTests : JobTests
    {
        private string TwoPageScan()
        {
            return Pages.Tiff(Folder, "scan.tif", new[] { "Alpha first page" }, new[] { "Bravo second page" });
        }

        [Fact]
        public void TextJoinsThePagesWithAFormFeedAndKeepsTheSource()
        {
            var scan = TwoPageScan();

            // Main gets the command, the source and the destination, and returns 0 when it
            // succeeds.
            Assert.Equal(0, Program.Main(new[] { "text", scan, Path.Combine(Folder, "scan.txt") }));

            var text = File.ReadAllText(Path.Combine(Folder, "scan.txt"));
            Assert.Matches(@"^Alpha first page\s*\fBravo second page$", text);
            Assert.True(File.Exists(scan));
        }

        [Fact]
        public void TextOfAOnePageScanWrittenBesideItKeepsTheSource()
        {
            var scan = Pages.Tiff(Folder, "scan.tif", new[] { "Alpha first page" });

            Assert.Equal(0, Program.Main(new[] { "text", scan, Path.Combine(Folder, "scan.txt") }));

            // Trim strips trailing whitespace, form feeds included, so the one-page result must be
            // exactly the drawn line.
            Assert.Equal("Alpha first page", File.ReadAllText(Path.Combine(Folder, "scan.txt")).Trim());
            Assert.True(File.Exists(scan));
        }

        [Fact]
        public void SearchablePdfHoldsBothPagesAndLeavesNoPageFiles()
        {
            var scan = TwoPageScan();
            var dest = Path.Combine(Folder, "out.pdf");

            Assert.Equal(0, Program.Main(new[] { "text", scan, dest }));

            Assert.Equal(2, new FileClient().GetPageCount(dest));
            Assert.Matches(@"(?s)Alpha first page.*Bravo second page", Pages.PdfText(dest));
            // A .pdf destination is expected to leave an out.txt beside it. Sorting makes the
            // comparison independent of the order GetFiles returns.
            Assert.Equal(new[] { "out.pdf", "out.txt", "scan.tif" }, Directory.GetFiles(Folder).Select(Path.GetFileName).OrderBy(f => f));
        }

        [Fact]
        public void GeometryGivesEachLineOnPageOneAndKeepsTheSource()
        {
            var scan = Pages.Tiff(Folder, "scan.tif", new[] { "Alpha first line", "Bravo second line" });

            // The JSON is expected to hold only the two LINE blocks, since their texts must match
            // the drawn lines exactly and in order.
            var blocks = JsonDocument.Parse(SimpleTextract.GetLineGeometryJson(scan)).RootElement.GetProperty("Blocks").EnumerateArray().ToList();

            Assert.Equal(new[] { "Alpha first line", "Bravo second line" }, blocks.Select(b => b.GetProperty("Text").GetString()));
            Assert.All(blocks, b => Assert.Equal(1, b.GetProperty("Page").GetInt32()));
            var box = blocks.SelectMany(b => b.GetProperty("Geometry").GetProperty("BoundingBox").EnumerateObject()).ToList();
            // Every BoundingBox property (Left, Top, Width and Height) must be a fraction of the
            // page between 0 and 1.
            Assert.All(box, v => Assert.InRange(v.Value.GetSingle(), 0f, 1f));
            Assert.True(File.Exists(scan));
        }
    }
}
