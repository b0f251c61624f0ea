/*
 * Counts, splits, merges and converts page files. PDFs are handled with PDFsharp by copying pages
 * between documents, or rasterised one page at a time by the external pdftoppm program. Other
 * image files are read through System.Drawing into detached Bitmap copies by ReadFrames and
 * written out by WriteTiff as RGB LZW TIFFs through LibTiff.NET. Each method that reads frames
 * owns those bitmaps and disposes them in a finally block. The format path is chosen by extension,
 * and MergeFile and ExportFile refuse an existing destination through CheckDest unless overwrite
 * is set.
 */
using BitMiracle.LibTiff.Classic;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Simple.FileFunctions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Simple.ImageEdit
{
    /// <summary>
    /// Page work on PDF files (PDFsharp, pdftoppm) and TIFF or other image files (System.Drawing,
    /// LibTiff.NET for the TIFFs written).
    /// </summary>
    public class FileClient
    {
        // Resolution counted for images that carry none, such as TIFFs written by System.Drawing.
        private const float DefaultDpi = 300;

        public int GetPageCount(string fileName)
        {
            // The format is chosen from the extension alone, so a PDF with another extension goes
            // down the image path.
            if (FileTypes.IsPDF(fileName))
            {
                using (var doc = PdfReader.Open(fileName, PdfDocumentOpenMode.Import))
                    return doc.PageCount;
            }
            using (var image = Image.FromFile(fileName))
                return image.GetFrameCount(FrameDimension.Page);
        }

        /// <summary>
        /// Saves page (1-based) of source as a one-page TIFF.
        /// </summary>
        public void SaveTiffPage(string source, string dest, int page = 1)
        {
            if (FileTypes.IsPDF(source))
            {
                // pdftoppm appends .tif to the base name it is given.
                var baseName = Path.ChangeExtension(dest, null);
                // Giving the same page to -f and -l renders just that page at 300 dpi, and
                // -singlefile drops the page-number suffix. For dest scan.tiff the base is scan,
                // pdftoppm writes scan.tif, and that file is then renamed to scan.tiff.
                Run("pdftoppm", $"-f {page} -l {page} -r 300 -tiff -singlefile \"{source}\" \"{baseName}\"");
                if (baseName + ".tif" != dest)
                    File.Move(baseName + ".tif", dest);
                return;
            }
            // The caller's 1-based page becomes the 0-based frame index, so ReadFrames returns
            // that one frame only.
            var frames = ReadFrames(source, page - 1);
            try
            {
                WriteTiff(dest, frames);
            }
            finally
            {
                frames.ForEach(f => f.Dispose());
            }
        }

        /// <summary>
        /// One file a page, named after destTemplate with the page number before the extension
        /// (out.tif gives out_1.tif, out_2.tif); a one-page source is copied to destTemplate itself.
        /// </summary>
        public string[] SplitFile(string source, string destTemplate)
        {
            var count = GetPageCount(source);
            // A one-page source is copied byte for byte, not re-encoded, so it keeps its own
            // format whatever destTemplate's extension is. Full paths are compared so that a file
            // is never copied onto itself.
            if (count == 1)
            {
                if (Path.GetFullPath(source) != Path.GetFullPath(destTemplate))
                    File.Copy(source, destTemplate, true);
                return new[] { destTemplate };
            }

            // For destTemplate C:\o\out.tif and page index 1 this gives C:\o\out_2.tif.
            var pages = new string[count];
            for (var x = 0; x < count; x++)
                pages[x] = Path.ChangeExtension(destTemplate, null) + "_" + (x + 1) + Path.GetExtension(destTemplate);
            // The output format follows the source, so a PDF source writes PDF bytes under each
            // page name even if destTemplate says .tif.
            if (FileTypes.IsPDF(source))
            {
                using (var doc = PdfReader.Open(source, PdfDocumentOpenMode.Import))
                {
                    for (var x = 0; x < count; x++)
                    {
                        using (var page = new PdfDocument())
                        {
                            // The page comes from a document opened in Import mode, which is what
                            // lets it be added to a new document.
                            page.AddPage(doc.Pages[x]);
                            page.Save(pages[x]);
                        }
                    }
                }
                return pages;
            }
            // All frames are loaded at once and indexed by the same count that GetPageCount gave.
            var frames = ReadFrames(source, null);
            try
            {
                for (var x = 0; x < count; x++)
                    WriteTiff(pages[x], new[] { frames[x] });
            }
            finally
            {
                frames.ForEach(f => f.Dispose());
            }
            return pages;
        }

        /// <summary>
        /// Joins the pages of files, in order, into dest: a PDF when the files are PDFs, else a TIFF,
        /// whatever dest's extension.
        /// </summary>
        public void MergeFile(string[] files, string dest, bool overwrite, bool deleteSources)
        {
            // The check runs before any work, so an existing dest is never partly overwritten.
            CheckDest(dest, overwrite);
            // Only the first file's extension picks the path, and on the PDF path every file is
            // then opened as a PDF.
            if (FileTypes.IsPDF(files[0]))
            {
                using (var doc = new PdfDocument())
                {
                    foreach (var file in files)
                    {
                        using (var input = PdfReader.Open(file, PdfDocumentOpenMode.Import))
                        {
                            foreach (var page in input.Pages)
                                doc.AddPage(page);
                        }
                    }
                    doc.Save(dest);
                }
            }
            else
            {
                // Frames from every file are appended in file order and all stay in memory until
                // WriteTiff has written them.
                var frames = new List<Bitmap>();
                try
                {
                    foreach (var file in files)
                        frames.AddRange(ReadFrames(file, null));
                    WriteTiff(dest, frames);
                }
                finally
                {
                    frames.ForEach(f => f.Dispose());
                }
            }

            // Sources are removed only after dest has been saved, since an earlier exception skips
            // this. A source whose path string equals dest is kept, and delete failures are
            // ignored.
            if (deleteSources)
            {
                foreach (var file in files)
                {
                    if (file != dest)
                        Files.Delete(file, true);
                }
            }
        }

        /// <summary>
        /// Writes an image file as a PDF, one page a frame (or the first only), each page the
        /// image's size at its resolution.
        /// </summary>
        public void ExportFile(string source, string dest, bool overwrite, bool firstPageOnly)
        {
            CheckDest(dest, overwrite);
            // With firstPageOnly, ReadFrames gets page 0 and returns just the first frame.
            var frames = ReadFrames(source, firstPageOnly ? 0 : (int?)null);
            try
            {
                using (var doc = new PdfDocument())
                {
                    foreach (var frame in frames)
                    {
                        var page = doc.AddPage();
                        // Pixels become points at 72 per inch: 2550 px at 300 dpi gives 612 pt.
                        // The resolution is the one ReadFrames set, so frames without one get
                        // DefaultDpi.
                        page.Width = XUnit.FromPoint(frame.Width * 72.0 / frame.HorizontalResolution);
                        page.Height = XUnit.FromPoint(frame.Height * 72.0 / frame.VerticalResolution);
                        // XImage does not read TIFF, so each frame is handed on as PNG.
                        using (var png = new MemoryStream())
                        {
                            frame.Save(png, ImageFormat.Png);
                            // The stream is rewound so that XImage reads the PNG from its start.
                            png.Position = 0;
                            using (var image = XImage.FromStream(png))
                            using (var gfx = XGraphics.FromPdfPage(page))
                                gfx.DrawImage(image, 0, 0, page.Width.Point, page.Height.Point);
                        }
                    }
                    doc.Save(dest);
                }
            }
            finally
            {
                frames.ForEach(f => f.Dispose());
            }
        }

        private static void CheckDest(string dest, bool overwrite)
        {
            if (!overwrite && File.Exists(dest))
                throw new IOException(dest + " already exists.");
        }

        /// <summary>
        /// Copies of the frames of an image file, or of the one frame page (0-based), each with its
        /// resolution (DefaultDpi where none is recorded).
        /// </summary>
        private static List<Bitmap> ReadFrames(string fileName, int? page)
        {
            var frames = new List<Bitmap>();
            using (var image = Image.FromFile(fileName))
            {
                // A given page makes the loop run from page to page, one frame; null makes it run
                // from 0 to the last frame.
                var last = page ?? image.GetFrameCount(FrameDimension.Page) - 1;
                // The image's horizontal resolution is used only when property id 0x011A is
                // present and the value is positive; otherwise DefaultDpi is used. Either way the
                // same value is applied to both axes.
                var dpi = Array.IndexOf(image.PropertyIdList, 0x011A) >= 0 && image.HorizontalResolution > 0
                    ? image.HorizontalResolution : DefaultDpi;
                for (var x = page ?? 0; x <= last; x++)
                {
                    image.SelectActiveFrame(FrameDimension.Page, x);
                    // The copy holds the active frame's pixels, so it outlives the disposal of
                    // image at the end of the using block.
                    var frame = new Bitmap(image);
                    frame.SetResolution(dpi, dpi);
                    frames.Add(frame);
                }
            }
            return frames;
        }

        /// <summary>
        /// Writes the frames as the pages of one RGB, LZW-compressed TIFF.
        /// </summary>
        private static void WriteTiff(string dest, IList<Bitmap> frames)
        {
            using (var tif = Tiff.Open(dest, "w"))
            {
                for (var x = 0; x < frames.Count; x++)
                {
                    var frame = frames[x];
                    tif.SetField(TiffTag.IMAGEWIDTH, frame.Width);
                    tif.SetField(TiffTag.IMAGELENGTH, frame.Height);
                    tif.SetField(TiffTag.SAMPLESPERPIXEL, 3);
                    tif.SetField(TiffTag.BITSPERSAMPLE, 8);
                    tif.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
                    tif.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                    tif.SetField(TiffTag.COMPRESSION, Compression.LZW);
                    tif.SetField(TiffTag.ROWSPERSTRIP, 64);
                    tif.SetField(TiffTag.XRESOLUTION, frame.HorizontalResolution);
                    tif.SetField(TiffTag.YRESOLUTION, frame.VerticalResolution);
                    tif.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
                    tif.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
                    // The page number is written 0-based, together with the total page count.
                    tif.SetField(TiffTag.PAGENUMBER, x, frames.Count);

                    // Locking as Format24bppRgb gives 3 bytes per pixel in blue-green-red order.
                    // Stride can exceed Width*3 because of row padding, so only the first Width*3
                    // bytes of each row are swapped.
                    var data = frame.LockBits(new Rectangle(0, 0, frame.Width, frame.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                    try
                    {
                        var row = new byte[data.Stride];
                        for (var y = 0; y < frame.Height; y++)
                        {
                            System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, data.Stride);
                            // System.Drawing keeps blue first; TIFF RGB wants red first.
                            for (var p = 0; p < frame.Width * 3; p += 3)
                            {
                                var blue = row[p];
                                row[p] = row[p + 2];
                                row[p + 2] = blue;
                            }
                            tif.WriteScanline(row, y);
                        }
                    }
                    finally
                    {
                        frame.UnlockBits(data);
                    }
                    // Closing the directory ends this page, so the next frame's tags begin a new
                    // page.
                    tif.WriteDirectory();
                }
            }
        }

        private static void Run(string program, string arguments)
        {
            // Only standard error is redirected, so that its text can go into the exception.
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                // Standard error is read to its end before waiting, because a full pipe could
                // otherwise block the child while this code waits for it to exit.
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A nonzero exit code becomes an InvalidOperationException that carries pdftoppm's
                // error output.
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(program + " failed: " + error);
            }
        }
    }
}
