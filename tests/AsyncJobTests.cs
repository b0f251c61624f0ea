/*
 * Runs SimpleTextract in bucket mode against the shared S3Server fixture. The constructor points
 * AWSBucket at the fixture's bucket with an incoming folder. Each test draws a scan with Pages,
 * hands it to one SimpleTextract entry point and reads the result back through Report. JobTests
 * supplies the per-test folder, and its constructor runs first and resets AWSBucket to empty, so
 * the value set here wins; Dispose resets it again. The first test also checks the bucket,
 * expecting the upload to have passed through incoming and then been removed.
 */
using Amazon.Textract;
using Simple.ImageEdit;
using Simple.OCRLlm;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Simple.OCRProcess.Tests
{
    public class AsyncJobTests : JobTests, IClassFixture<S3Server>
    {
        private readonly S3Server _s3;

        public AsyncJobTests(S3Server s3)
        {
            _s3 = s3;
            // The folder comes after the bucket name; the first test expects SimpleTextract to
            // report it as AWSSubfolder "/incoming" and to upload under the incoming/ key prefix.
            SimpleTextract.AWSBucket = S3Server.Bucket + "/incoming";
        }

        private string TwoPagePdf()
        {
            return Pages.Pdf(Folder, "scan.pdf", new[] { "Alpha first page" }, new[] { "Bravo second page" });
        }

        private string[] Report(string dest)
        {
            return File.ReadAllLines(Path.Combine(Folder, dest));
        }

        [Fact]
        public void TextOfATwoPagePdfGoesThroughTheBucketFolderAndLeavesItEmpty()
        {
            SimpleTextract.TextractFile(TwoPagePdf(), Path.Combine(Folder, "out.txt"));

            // \f is the form feed expected between pages, and \s* lets any trailing whitespace of
            // page one pass.
            Assert.Matches(@"^Alpha first page\s*\fBravo second page$", File.ReadAllText(Path.Combine(Folder, "out.txt")));
            Assert.Equal("/incoming", SimpleTextract.AWSSubfolder);
            // ObjectCount sees only current objects, while KeysEverStored lists every version in
            // the versioned bucket. Together they show the file was uploaded as incoming/scan.pdf
            // and deleted afterward.
            Assert.Equal(0, _s3.ObjectCount());
            Assert.Contains("incoming/scan.pdf", _s3.KeysEverStored());
        }

        [Fact]
        public void SearchablePdfOfATwoPagePdfHoldsBothPages()
        {
            var dest = Path.Combine(Folder, "out.pdf");

            SimpleTextract.TextractFile(TwoPagePdf(), dest);

            Assert.Equal(2, new FileClient().GetPageCount(dest));
            Assert.Matches(@"(?s)Alpha first page.*Bravo second page", Pages.PdfText(dest));
        }

        [Fact]
        public void TextWithTablesToAPdfKeepsTheReportBesideIt()
        {
            var dest = Path.Combine(Folder, "out.pdf");

            SimpleTextract.TextractFile(Pages.Pdf(Folder, "scan.pdf", ReportTests.InvoicePage), dest, "", true);

            Assert.Equal(1, new FileClient().GetPageCount(dest));
            // The report is expected beside the PDF, under the same name with .txt. A table row is
            // its cells joined by '|' and closed by '~'.
            Assert.Contains("Blue pens|10|1.25|12.50~", Report("out.txt"));
        }

        [Fact]
        public void FormReportWithTables()
        {
            SimpleTextract.TextractForm(Pages.Pdf(Folder, "scan.pdf", ReportTests.InvoicePage), Path.Combine(Folder, "form.txt"), true);

            var report = Report("form.txt");
            Assert.Contains("Invoice Number:~INV-2041", report);
            Assert.Contains("Blue pens|10|1.25|12.50~", report);
        }

        [Fact]
        public void InvoiceReportOfTwoPages()
        {
            // Two pages: InvoicePage, then a page holding only the due date, so DUE_DATE must come
            // from page two.
            SimpleTextract.TextractInvoice(Pages.Tiff(Folder, "scan.tif", ReportTests.InvoicePage, new[] { "Due Date: 2027-01-15" }), Path.Combine(Folder, "invoice.txt"));

            var report = Report("invoice.txt");
            Assert.Contains("INVOICE_NUMBER~INV-2041", report);
            Assert.Contains("DUE_DATE~2027-01-15", report);
            // Line items are separated by '~'; the empty field between quantity and item is kept
            // as an empty cell.
            Assert.Contains("LINETABLE~1|10||Blue pens|1.25|12.50~2|4||Red folders|2.00|8.00", report);
        }

        [Fact]
        public void QueriesReport()
        {
            var queries = new List<CloudOcrQuery> { new CloudOcrQuery { Alias = "INVNO", Question = "What is the invoice number?" } };

            SimpleTextract.TextractQueries(Pages.Pdf(Folder, "scan.pdf", ReportTests.InvoicePage), Path.Combine(Folder, "answers.txt"), queries);

            Assert.Contains("What is the invoice number?~INV-2041", Report("answers.txt"));
        }

        [Fact]
        public void AsyncCallsReturnThePageLines()
        {
            var scan = Pages.Tiff(Folder, "scan.tif", ReportTests.InvoicePage);

            // Here the bucket and folder are passed in directly, with slashes on both sides of the
            // folder name.
            foreach (var blocks in new[]
            {
                SimpleTextract.TextractAsyncText(scan, S3Server.Bucket, "/incoming/"),
                SimpleTextract.TextractAsyncFormsTables(scan, S3Server.Bucket, "/incoming/"),
                SimpleTextract.TextractAsyncExpense(scan, S3Server.Bucket, "/incoming/")
            })
            {
                var lines = blocks.Where(b => b.BlockType == BlockType.LINE).Select(b => b.Text).ToList();
                // Take(2) checks only the first two LINE blocks, which should be the first two
                // lines of InvoicePage.
                Assert.Equal(new[] { "Invoice Number: INV-2041", "Date: 2026-12-01" }, lines.Take(2));
            }
        }
    }
}
