using System.Collections.Generic;

namespace Simple.OCREdit.LLM
{
    /// <summary>
    /// The recognised lines of a document with their page and position, written as JSON.
    /// </summary>
    public class PdfGeometryDocument
    {
        public List<PdfLineBlock> Blocks { get; set; } = new List<PdfLineBlock>();
    }

    public class PdfLineBlock
    {
        public string Text { get; set; }
        public int Page { get; set; }
        public PdfLineGeometry Geometry { get; set; }
    }

    public class PdfLineGeometry
    {
        public PdfBoundingBox BoundingBox { get; set; }
    }

    /// <summary>
    /// Left, Top, Width and Height as fractions (0 to 1) of the page.
    /// </summary>
    public class PdfBoundingBox
    {
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
    }
}
