// Stand-in for the Atalasoft PdfDoc SDK (commercial, not served here), written on PDFsharp 6:
// only what SimpleTextract calls. Save writes each text line into its page's content stream
// with a Helvetica font resource.
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating.ResourceHandling.Fonts;
using Atalasoft.PdfDoc.Generating.Shapes;

namespace Atalasoft.PdfDoc.Geometry
{
    public class PdfPoint
    {
        public PdfPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    public class PdfBounds
    {
        public double Width { get; set; }
        public double Height { get; set; }
    }
}

namespace Atalasoft.PdfDoc.Generating
{
    public interface IPdfColor
    {
        System.Drawing.Color Color { get; }
    }

    public static class PdfColorFactory
    {
        private class PdfColor : IPdfColor
        {
            public System.Drawing.Color Color { get; set; }
        }

        public static IPdfColor FromColor(System.Drawing.Color color)
        {
            return new PdfColor { Color = color };
        }
    }

    public class PdfResources
    {
        public PdfFontCollection Fonts { get; } = new PdfFontCollection();
    }

    public class PdfGeneratedPage
    {
        internal PdfGeneratedPage(PdfPage page)
        {
            Page = page;
            MediaBox = new PdfBounds { Width = page.Width.Point, Height = page.Height.Point };
        }

        internal PdfPage Page { get; }
        public PdfBounds MediaBox { get; }
        public List<PdfTextLine> DrawingList { get; } = new List<PdfTextLine>();
    }

    public class PdfGeneratedDocument : IDisposable
    {
        private readonly PdfDocument _document;

        public PdfGeneratedDocument(Stream stream)
        {
            _document = PdfReader.Open(stream, PdfDocumentOpenMode.Modify);
            foreach (var page in _document.Pages)
                Pages.Add(new PdfGeneratedPage(page));
        }

        public bool AutomaticValidateAndRepairBeforeSave { get; set; }
        public List<PdfGeneratedPage> Pages { get; } = new List<PdfGeneratedPage>();
        public PdfResources Resources { get; } = new PdfResources();

        public void Save(string fileName)
        {
            foreach (var page in Pages)
            {
                if (page.DrawingList.Count == 0)
                    continue;
                var resources = page.Page.Resources.Elements;
                var fonts = resources.GetDictionary("/Font");
                if (fonts == null)
                {
                    fonts = new PdfDictionary(_document);
                    resources["/Font"] = fonts;
                }
                var content = new StringBuilder();
                foreach (var line in page.DrawingList)
                {
                    if (!fonts.Elements.ContainsKey("/" + line.Font))
                    {
                        var font = new PdfDictionary(_document);
                        font.Elements.SetName("/Type", "/Font");
                        font.Elements.SetName("/Subtype", "/Type1");
                        // Every font resource is written as Helvetica whatever name
                        // AddFromFontName was given, while MeasureText measures with the named
                        // font. The SDK uses the font that was added.
                        font.Elements.SetName("/BaseFont", "/Helvetica");
                        font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
                        fonts.Elements["/" + line.Font] = font;
                    }
                    content.AppendLine(string.Format(CultureInfo.InvariantCulture, "BT /{0} {1} Tf {2} Tr {3:0.##} Tz {4:0.##} {5:0.##} Td ({6}) Tj ET",
                        line.Font, line.Size, (int)line.RenderMode, line.HorizontalScaling, line.Location.X, line.Location.Y,
                        line.Text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")));
                }
                page.Page.Contents.AppendContent().CreateStream(Encoding.GetEncoding(28591).GetBytes(content.ToString()));
            }
            _document.Save(fileName);
        }

        public void Dispose()
        {
            _document.Dispose();
        }
    }
}

namespace Atalasoft.PdfDoc.Generating.ResourceHandling.Fonts
{
    public class PdfFontMetrics
    {
        private readonly string _fontName;

        internal PdfFontMetrics(string fontName)
        {
            _fontName = fontName;
        }

        /// <summary>
        /// Width and height of text in points at size.
        /// </summary>
        public PdfPoint MeasureText(double size, string text)
        {
            using (var bitmap = new System.Drawing.Bitmap(1, 1))
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            using (var font = new System.Drawing.Font(_fontName, (float)size, System.Drawing.GraphicsUnit.Point))
            {
                graphics.PageUnit = System.Drawing.GraphicsUnit.Point;
                var measured = graphics.MeasureString(text, font);
                return new PdfPoint(measured.Width, measured.Height);
            }
        }
    }

    public class PdfFontResource
    {
        internal PdfFontResource(string fontName)
        {
            Metrics = new PdfFontMetrics(fontName);
        }

        public PdfFontMetrics Metrics { get; }
    }

    public class PdfFontCollection
    {
        private readonly Dictionary<string, PdfFontResource> _fonts = new Dictionary<string, PdfFontResource>();

        /// <summary>
        /// Adds the font and returns its resource name.
        /// </summary>
        public string AddFromFontName(string fontName)
        {
            var name = "OCR" + _fonts.Count;
            _fonts[name] = new PdfFontResource(fontName);
            return name;
        }

        public PdfFontResource Get(string name)
        {
            return _fonts[name];
        }
    }
}

namespace Atalasoft.PdfDoc.Generating.Shapes
{
    public enum PdfTextRenderMode { Fill = 0, Invisible = 3 }

    public class PdfTextLine
    {
        /// <summary>
        /// fill, stroke and width are dropped here, so text is drawn in the content stream's
        /// current colours. The SDK's text line keeps them for drawing.
        /// </summary>
        public PdfTextLine(string font, double size, string text, PdfPoint location, Generating.IPdfColor fill, Generating.IPdfColor stroke, double width)
        {
            Font = font;
            Size = size;
            Text = text;
            Location = location;
        }

        public string Font { get; }
        public double Size { get; }
        public string Text { get; }
        public PdfPoint Location { get; }
        public PdfTextRenderMode RenderMode { get; set; }
        public double HorizontalScaling { get; set; } = 100;
    }
}
