/*
 * Holds one invoice line as string fields plus a numeric Id and renders it as a single delimited
 * row, the separator fixed per instance when it is built.
 */
namespace Simple.OCREdit
{
    /// <summary>
    /// One invoice line, written as a LINETABLE row.
    /// </summary>
    public class LineItem
    {
        private readonly string _colDelimiter;

        public LineItem(string colDelimiter)
        {
            _colDelimiter = colDelimiter;
        }

        public int Id { get; set; }
        public string Quantity { get; set; }
        public string ProductCode { get; set; }
        public string Description { get; set; }
        public string UnitPrice { get; set; }
        public string Price { get; set; }

        public override string ToString()
        {
            // Columns run Id, Quantity, ProductCode, Description, UnitPrice, Price, and a null
            // property gives an empty column.
            return string.Join(_colDelimiter, Id, Quantity, ProductCode, Description, UnitPrice, Price);
        }
    }
}
