/*
 * Checks the report formats. Three tests run the form, invoice and queries commands through
 * Program.Main on a drawn InvoicePage scan. Two more build Block graphs by hand to test
 * GenerateTableCsv and Get_kv_relationship directly. Reports are read line by line. As the
 * expected strings show, a key or row is separated from its value by '~', and table cells by '|'.
 */
using Amazon.Textract;
using Amazon.Textract.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Simple.OCRProcess.Tests
{
    public class ReportTests : JobTests
    {
        /// <summary>
        /// Shared with AsyncJobTests: three plain lines, then a tab-separated header and two item
        /// rows, which Pages draws as a four-column table.
        /// </summary>
        internal static readonly string[] InvoicePage =
        {
            "Invoice Number: INV-2041",
            "Date: 2026-12-01",
            "Customer: Acme Stores",
            "Item\tQuantity\tUnit Price\tPrice",
            "Blue pens\t10\t1.25\t12.50",
            "Red folders\t4\t2.00\t8.00"
        };

        private string[] Run(params string[] args)
        {
            var scan = Pages.Tiff(Folder, "scan.tif", InvoicePage);
            var dest = Path.Combine(Folder, "report.txt");
            // args[0] is the command and the rest follow source and destination: Run("form",
            // "--tables") calls Main with form, scan, report.txt, --tables.
            Assert.Equal(0, Program.Main(new[] { args[0], scan, dest }.Concat(args.Skip(1)).ToArray()));
            return File.ReadAllLines(dest);
        }

        [Fact]
        public void FormReportHasThePairsTheTableThePageTextAndTheJson()
        {
            var report = Run("form", "--tables");

            Assert.Contains("Invoice Number:~INV-2041", report);
            Assert.Contains("Customer:~Acme Stores", report);
            // The theory below expects headers ending in the number of columns kept; here the last
            // number matches the four drawn columns.
            Assert.Contains("TABLE_1_4", report);
            Assert.Contains("Item|Quantity|Unit Price|Price~", report);
            Assert.Contains("Red folders|4|2.00|8.00~", report);
            // PAGE TEXT must come before JSON DATA, and the last non-empty line must be the blocks
            // as JSON.
            Assert.True(Array.IndexOf(report, "PAGE TEXT") < Array.IndexOf(report, "JSON DATA"));
            Assert.StartsWith("{\"Blocks\":[", report.Last(l => l.Length > 0));
        }

        [Fact]
        public void InvoiceReportHasTheSummaryTheLinePairsAndTheLineTable()
        {
            var report = Run("invoice");

            Assert.Contains("INVOICE_NUMBER~INV-2041", report);
            Assert.Contains("LINE1ITEM~Blue pens", report);
            Assert.Contains("LINE2UNIT_PRICE~2.00", report);
            Assert.Contains("LINETABLE~1|10||Blue pens|1.25|12.50~2|4||Red folders|2.00|8.00", report);
            // LineItems is static and still holds the last run's items after Main returns: one per
            // item row.
            Assert.Equal(2, SimpleTextract.LineItems.Count);
        }

        [Fact]
        public void QueriesReportAnswersUnderAliasAndQuestion()
        {
            var report = Run("queries", "INVNO=What is the invoice number?", "TAX=What is the tax?");

            Assert.Contains("INVNO~INV-2041", report);
            Assert.Contains("What is the invoice number?~INV-2041", report);
            // A query with no answer still gets a line, with nothing after '~'.
            Assert.Contains("TAX~", report);
        }

        /// <summary>
        /// Builds a CELL with a child WORD only when text is non-empty. It appends the cell's id to
        /// the table's first relationship, so the table's CHILD list holds the cells in the order
        /// they are made.
        /// </summary>
        private static Block Cell(List<Block> blocks, Block table, int row, int column, string text)
        {
            var cell = new Block { Id = Guid.NewGuid().ToString(), BlockType = BlockType.CELL, RowIndex = row, ColumnIndex = column, Confidence = 90 };
            if (text.Length > 0)
            {
                var word = new Block { Id = Guid.NewGuid().ToString(), BlockType = BlockType.WORD, Text = text };
                cell.Relationships.Add(new Relationship { Type = RelationshipType.CHILD, Ids = { word.Id } });
                blocks.Add(word);
            }
            table.Relationships[0].Ids.Add(cell.Id);
            blocks.Add(cell);
            return cell;
        }

        [Theory]
        [InlineData("", "", "TABLE_1_1\na~\nb~\n")]
        [InlineData("", "x", "TABLE_1_2\na|x~\nb|~\n")]
        public void TableCsvDropsEmptyEdgeColumnsAndBlankRows(string first, string last, string expected)
        {
            // One CHILD relationship, empty until Cell fills it.
            var table = new Block { Id = "table", BlockType = BlockType.TABLE, Relationships = { new Relationship { Type = RelationshipType.CHILD } } };
            var blocks = new List<Block> { table };
            // A 3 by 3 grid whose middle row is all blank; only the first and last columns vary
            // between cases.
            var rows = new[] { new[] { first, "a", last }, new[] { "", "", "" }, new[] { "", "b", "" } };
            for (var row = 0; row < rows.Length; row++)
                for (var column = 0; column < 3; column++)
                    Cell(blocks, table, row + 1, column + 1, rows[row][column]);

            // In the first case, columns 1 and 3 are empty in every row and row 2 is blank,
            // leaving a and b in one column. In the second case, x keeps column 3, so b's row ends
            // in an empty cell.
            Assert.Equal(expected, SimpleTextract.GenerateTableCsv(table, SimpleTextract.GetBlocksMap(blocks), 1));
        }

        [Fact]
        public void KeyValuePairsNumberARepeatedKey()
        {
            var blocks = new List<Block>();
            var keys = new List<Block>();
            var values = new List<Block>();
            foreach (var date in new[] { "2026-12-01", "2027-01-15" })
            {
                var keyWord = new Block { Id = Guid.NewGuid().ToString(), BlockType = BlockType.WORD, Text = "Date" };
                var valueWord = new Block { Id = Guid.NewGuid().ToString(), BlockType = BlockType.WORD, Text = date };
                var value = new Block { Id = Guid.NewGuid().ToString(), BlockType = BlockType.KEY_VALUE_SET, Relationships = { new Relationship { Type = RelationshipType.CHILD, Ids = { valueWord.Id } } } };
                var key = new Block
                {
                    Id = Guid.NewGuid().ToString(),
                    BlockType = BlockType.KEY_VALUE_SET,
                    Relationships =
                    {
                        new Relationship { Type = RelationshipType.CHILD, Ids = { keyWord.Id } },
                        new Relationship { Type = RelationshipType.VALUE, Ids = { value.Id } }
                    }
                };
                keys.Add(key);
                values.Add(value);
                blocks.AddRange(new[] { keyWord, valueWord, key, value });
            }

            // Both keys read "Date". The expected result numbers the second as Date1, keeps the
            // order the keys were given, and ends each value with a space after its word.
            var pairs = SimpleTextract.Get_kv_relationship(keys, values, blocks);

            Assert.Equal(new[] { "Date", "Date1" }, pairs.Keys);
            Assert.Equal(new[] { "2026-12-01 ", "2027-01-15 " }, pairs.Values);
        }
    }
}
