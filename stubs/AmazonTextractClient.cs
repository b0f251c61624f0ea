// Stand-in for the Textract service client of AWSSDK.Textract (not served here). It does the
// service's work on this machine: tesseract reads the words (pdftoppm rasterises PDF pages first)
// and the FORMS, TABLES, QUERIES and expense results are built from the lines it finds. The
// Start calls read the document from S3 with AWSSDK.S3 and keep the result for the Get calls.
using Amazon.S3;
using Amazon.Textract.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Amazon.Textract
{
    public class AmazonTextractClient : IDisposable
    {
        private static readonly Dictionary<string, object> Jobs = new Dictionary<string, object>();

        /// <summary>
        /// Nothing to release: the jobs' results stay for later Get calls.
        /// </summary>
        public void Dispose()
        {
        }

        private class OcrLine
        {
            public Block Line;
            public List<Block> Words = new List<Block>();
        }

        private class OcrPage
        {
            public Block Page;
            public int Width;
            public int Height;
            public List<OcrLine> Lines = new List<OcrLine>();
        }

        public DetectDocumentTextResponse DetectDocumentText(DetectDocumentTextRequest request)
        {
            return new DetectDocumentTextResponse { Blocks = Analyze(request.Document.Bytes.ToArray(), null, null) };
        }

        public AnalyzeDocumentResponse AnalyzeDocument(AnalyzeDocumentRequest request)
        {
            return new AnalyzeDocumentResponse { Blocks = Analyze(request.Document.Bytes.ToArray(), request.FeatureTypes, request.QueriesConfig) };
        }

        public AnalyzeExpenseResponse AnalyzeExpense(AnalyzeExpenseRequest request)
        {
            return new AnalyzeExpenseResponse { ExpenseDocuments = AnalyzeExpense(request.Document.Bytes.ToArray()) };
        }

        /// <summary>
        /// The whole analysis runs before this returns, whereas the service's Start calls return at
        /// once and leave the job running. ClientRequestToken, NotificationChannel and OutputConfig
        /// are ignored here, so the same token gives a new JobId each time.
        /// </summary>
        public StartJobResponse StartDocumentTextDetection(StartDocumentTextDetectionRequest request)
        {
            return StartJob(Analyze(ReadObject(request.DocumentLocation), null, null));
        }

        public StartJobResponse StartDocumentAnalysis(StartDocumentAnalysisRequest request)
        {
            return StartJob(Analyze(ReadObject(request.DocumentLocation), request.FeatureTypes, request.QueriesConfig));
        }

        public StartJobResponse StartExpenseAnalysis(StartExpenseAnalysisRequest request)
        {
            return StartJob(AnalyzeExpense(ReadObject(request.DocumentLocation)));
        }

        public GetDocumentTextDetectionResponse GetDocumentTextDetection(GetDocumentTextDetectionRequest request)
        {
            // All blocks come back in one response, with no NextToken and no JobStatus. The
            // service pages its blocks by MaxResults and NextToken and reports JobStatus,
            // IN_PROGRESS until it is SUCCEEDED.
            return new GetDocumentTextDetectionResponse { Blocks = (List<Block>)GetJob(request) };
        }

        public GetDocumentAnalysisResponse GetDocumentAnalysis(GetDocumentAnalysisRequest request)
        {
            return new GetDocumentAnalysisResponse { Blocks = (List<Block>)GetJob(request) };
        }

        /// <summary>
        /// One expense document a result page; NextToken names the next one.
        /// </summary>
        public GetExpenseAnalysisResponse GetExpenseAnalysis(GetExpenseAnalysisRequest request)
        {
            var documents = (List<ExpenseDocument>)GetJob(request);
            // NextToken here is the plain index of the next document: with three documents it goes
            // none, "1", "2", then null. The service's token is opaque, and MaxResults is ignored
            // here.
            var index = string.IsNullOrEmpty(request.NextToken) ? 0 : int.Parse(request.NextToken);
            return new GetExpenseAnalysisResponse
            {
                ExpenseDocuments = documents.Skip(index).Take(1).ToList(),
                NextToken = index + 1 < documents.Count ? (index + 1).ToString() : null
            };
        }

        /// <summary>
        /// S3Object.Version is ignored, so the latest version is read where the service reads the
        /// named one. The S3 client uses this process's default credentials and region.
        /// </summary>
        private static byte[] ReadObject(DocumentLocation location)
        {
            using (var s3 = new AmazonS3Client())
            using (var response = s3.GetObjectAsync(location.S3Object.Bucket, location.S3Object.Name).Result)
            using (var bytes = new MemoryStream())
            {
                response.ResponseStream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }

        private static StartJobResponse StartJob(object result)
        {
            var jobId = Guid.NewGuid().ToString();
            lock (Jobs)
                Jobs[jobId] = result;
            return new StartJobResponse { JobId = jobId };
        }

        private static object GetJob(GetJobRequest request)
        {
            lock (Jobs)
            {
                // The service answers an unknown job with InvalidJobIdException; this throws
                // ArgumentException.
                if (!Jobs.TryGetValue(request.JobId ?? string.Empty, out var result))
                    throw new ArgumentException("Unknown JobId " + request.JobId);
                return result;
            }
        }

        /// <summary>
        /// The blocks of every page, with those that the features ask for.
        /// </summary>
        private static List<Block> Analyze(byte[] document, List<string> features, QueriesConfig queries)
        {
            // A null FeatureTypes counts as none here, while the service rejects AnalyzeDocument
            // without it. SIGNATURES and LAYOUT produce no blocks.
            features = features ?? new List<string>();
            var pages = Ocr(document);
            var blocks = new List<Block>();
            foreach (var page in pages)
            {
                blocks.AddRange(PageBlocks(page));
                if (features.Contains(FeatureType.FORMS))
                    blocks.AddRange(FormBlocks(page));
                if (features.Contains(FeatureType.TABLES))
                    blocks.AddRange(TableBlocks(page));
            }
            if (features.Contains(FeatureType.QUERIES))
                blocks.AddRange(QueryBlocks(pages, queries));
            return blocks;
        }

        /// <summary>
        /// One expense document a page: its form pairs as summary fields, and each table as a
        /// group of line items whose first row names the types.
        /// </summary>
        private static List<ExpenseDocument> AnalyzeExpense(byte[] document)
        {
            return Ocr(document).Select(page => new ExpenseDocument
            {
                SummaryFields = Pairs(page).Select(pair => Field(pair.Key, pair.Value)).ToList(),
                LineItemGroups = Tables(page).Select(table => new LineItemGroup
                {
                    LineItems = table.Skip(1).Select(row => new LineItemFields
                    {
                        LineItemExpenseFields = row.Select((cell, column) => Field(table[0][column], cell)).ToList()
                    }).ToList()
                }).ToList(),
                Blocks = PageBlocks(page).ToList()
            }).ToList();
        }

        /// <summary>
        /// The type is the label without ':', upper case, spaces as '_' (Unit Price: gives UNIT_PRICE).
        /// </summary>
        private static ExpenseField Field(List<Block> label, List<Block> value)
        {
            // The service takes Type from its own fixed set, OTHER for labels it does not know,
            // and puts the label in LabelDetection. Here Type is built from the label, and
            // LabelDetection, confidences and page numbers stay unset.
            return new ExpenseField
            {
                Type = new ExpenseType { Text = Text(label).Replace(":", "").Trim().ToUpperInvariant().Replace(' ', '_') },
                ValueDetection = new ExpenseDetection { Text = Text(value) }
            };
        }

        private static string Text(List<Block> words)
        {
            return string.Join(" ", words.Select(w => w.Text));
        }

        private static float Confidence(List<Block> words)
        {
            return words.Select(w => w.Confidence ?? 0).DefaultIfEmpty(0).Average();
        }

        /// <summary>
        /// A line with a word ending in ':' is a pair: the words up to that one are the key, the
        /// rest the value.
        /// </summary>
        private static IEnumerable<(List<Block> Key, List<Block> Value)> Pairs(OcrPage page)
        {
            foreach (var line in page.Lines)
            {
                var end = line.Words.FindIndex(w => w.Text.EndsWith(":"));
                if (end >= 0)
                    yield return (line.Words.Take(end + 1).ToList(), line.Words.Skip(end + 1).ToList());
            }
        }

        private static IEnumerable<Block> FormBlocks(OcrPage page)
        {
            foreach (var pair in Pairs(page))
            {
                // KEY_VALUE_SET blocks carry no Geometry here, unlike the service's.
                var key = NewBlock(BlockType.KEY_VALUE_SET, page.Page.Page, null, Confidence(pair.Key));
                var value = NewBlock(BlockType.KEY_VALUE_SET, page.Page.Page, null, Confidence(pair.Value));
                key.EntityTypes.Add("KEY");
                value.EntityTypes.Add("VALUE");
                pair.Key.ForEach(w => AddChild(key, w));
                pair.Value.ForEach(w => AddChild(value, w));
                AddRelationship(key, RelationshipType.VALUE, value);
                yield return key;
                yield return value;
            }
        }

        /// <summary>
        /// A line's words split into cells where the gap between two words is wider than twice the
        /// line's height; two or more consecutive lines with the same number (two or more) of
        /// cells make a table. Each table is a list of rows, each row a list of cells' words.
        /// </summary>
        private static List<List<List<List<Block>>>> Tables(OcrPage page)
        {
            var tables = new List<List<List<List<Block>>>>();
            List<List<List<Block>>> rows = null;
            foreach (var line in page.Lines)
            {
                var cells = new List<List<Block>>();
                var height = line.Line.Geometry.BoundingBox.Height.Value * page.Height;
                float right = 0;
                foreach (var word in line.Words)
                {
                    var box = word.Geometry.BoundingBox;
                    if (cells.Count == 0 || (box.Left.Value - right) * page.Width > 2 * height)
                        cells.Add(new List<Block>());
                    cells.Last().Add(word);
                    right = box.Left.Value + box.Width.Value;
                }
                if (rows != null && cells.Count == rows[0].Count)
                {
                    rows.Add(cells);
                    continue;
                }
                if (rows != null && rows.Count >= 2)
                    tables.Add(rows);
                rows = cells.Count >= 2 ? new List<List<List<Block>>> { cells } : null;
            }
            if (rows != null && rows.Count >= 2)
                tables.Add(rows);
            return tables;
        }

        private static IEnumerable<Block> TableBlocks(OcrPage page)
        {
            foreach (var rows in Tables(page))
            {
                var table = NewBlock(BlockType.TABLE, page.Page.Page, null, null);
                var cells = new List<Block>();
                for (var row = 0; row < rows.Count; row++)
                {
                    for (var column = 0; column < rows[row].Count; column++)
                    {
                        // CELL blocks get no RowSpan, ColumnSpan or Geometry, and TABLE blocks no
                        // Confidence, all of which the service sets.
                        var cell = NewBlock(BlockType.CELL, page.Page.Page, null, Confidence(rows[row][column]));
                        cell.RowIndex = row + 1;
                        cell.ColumnIndex = column + 1;
                        rows[row][column].ForEach(w => AddChild(cell, w));
                        AddChild(table, cell);
                        cells.Add(cell);
                    }
                }
                yield return table;
                foreach (var cell in cells)
                    yield return cell;
            }
        }

        /// <summary>
        /// A QUERY block a query. Its answer is the value of the form pair whose key words (case
        /// ignored, ':' dropped) all occur in the question, the one with most key words winning.
        /// </summary>
        private static IEnumerable<Block> QueryBlocks(List<OcrPage> pages, QueriesConfig queries)
        {
            var pairs = pages.SelectMany(Pairs).ToList();
            foreach (var query in queries.Queries)
            {
                var question = Regex.Split(query.Text.ToLowerInvariant(), @"\W+");
                var best = pairs
                    .Select(pair => new { pair.Value, Words = pair.Key.Select(w => w.Text.Replace(":", "").ToLowerInvariant()).Where(w => w.Length > 0).ToList() })
                    .Where(pair => pair.Words.Count > 0 && pair.Words.All(question.Contains))
                    .OrderByDescending(pair => pair.Words.Count)
                    .FirstOrDefault();
                var block = NewBlock(BlockType.QUERY, 1, null, null);
                block.Query = query;
                yield return block;
                if (best == null)
                    continue;
                var answer = NewBlock(BlockType.QUERY_RESULT, 1, Text(best.Value), Confidence(best.Value));
                AddRelationship(block, RelationshipType.ANSWER, answer);
                yield return answer;
            }
        }

        private static IEnumerable<Block> PageBlocks(OcrPage page)
        {
            yield return page.Page;
            foreach (var line in page.Lines)
            {
                yield return line.Line;
                foreach (var word in line.Words)
                    yield return word;
            }
        }

        /// <summary>
        /// Reads the pages of a PDF or image document with tesseract.
        /// </summary>
        private static List<OcrPage> Ocr(byte[] document)
        {
            var folder = Path.Combine(Path.GetTempPath(), "textract-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var source = Path.Combine(folder, "document");
                File.WriteAllBytes(source, document);
                var images = new[] { source };
                if (document.Length > 4 && document[0] == '%' && document[1] == 'P' && document[2] == 'D' && document[3] == 'F')
                {
                    Run("pdftoppm", $"-r 300 -tiff \"{source}\" \"{Path.Combine(folder, "page")}\"");
                    images = Directory.GetFiles(folder, "page-*.tif").OrderBy(f => f, StringComparer.Ordinal).ToArray();
                }
                var pages = new List<OcrPage>();
                foreach (var image in images)
                    pages.AddRange(ReadTsv(Run("tesseract", $"\"{image}\" stdout --psm 6 tsv"), pages.Count));
                return pages;
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Turns tesseract's TSV (level, page, block, paragraph, line, word, left, top, width,
        /// height, confidence, text) into PAGE, LINE and WORD blocks, boxes as page fractions.
        /// </summary>
        private static List<OcrPage> ReadTsv(string tsv, int pagesBefore)
        {
            var pages = new List<OcrPage>();
            OcrPage page = null;
            var lineKey = string.Empty;
            foreach (var row in tsv.Split('\n').Skip(1).Select(r => r.TrimEnd('\r').Split('\t')).Where(r => r.Length >= 12))
            {
                var box = row.Skip(6).Take(4).Select(v => int.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                if (row[0] == "1")
                {
                    page = new OcrPage { Width = box[2], Height = box[3] };
                    page.Page = NewBlock(BlockType.PAGE, pagesBefore + pages.Count + 1, null, null);
                    page.Page.Geometry = new Geometry { BoundingBox = new BoundingBox { Left = 0, Top = 0, Width = 1, Height = 1 } };
                    pages.Add(page);
                }
                if (row[0] != "5" || page == null || string.IsNullOrWhiteSpace(row[11]))
                    continue;
                // Words get no TextType, and their Geometry has no Polygon; the service sets both.
                var word = NewBlock(BlockType.WORD, page.Page.Page, row[11].Trim(),
                    float.Parse(row[10], CultureInfo.InvariantCulture));
                word.Geometry = new Geometry
                {
                    BoundingBox = new BoundingBox
                    {
                        Left = (float)box[0] / page.Width,
                        Top = (float)box[1] / page.Height,
                        Width = (float)box[2] / page.Width,
                        Height = (float)box[3] / page.Height
                    }
                };
                var key = string.Join(".", row.Skip(2).Take(3));
                if (key != lineKey || page.Lines.Count == 0)
                {
                    page.Lines.Add(new OcrLine { Line = NewBlock(BlockType.LINE, page.Page.Page, null, null) });
                    AddChild(page.Page, page.Lines.Last().Line);
                    lineKey = key;
                }
                var line = page.Lines.Last();
                line.Words.Add(word);
                AddChild(line.Line, word);
                line.Line.Text = Text(line.Words);
                line.Line.Confidence = Confidence(line.Words);
                line.Line.Geometry = Union(line.Words);
            }
            return pages;
        }

        private static Block NewBlock(BlockType type, int? page, string text, float? confidence)
        {
            return new Block { Id = Guid.NewGuid().ToString(), BlockType = type, Page = page, Text = text, Confidence = confidence };
        }

        private static void AddChild(Block parent, Block child)
        {
            AddRelationship(parent, RelationshipType.CHILD, child);
        }

        private static void AddRelationship(Block parent, RelationshipType type, Block child)
        {
            var relationship = parent.Relationships.FirstOrDefault(r => r.Type == type);
            if (relationship == null)
            {
                relationship = new Relationship { Type = type };
                parent.Relationships.Add(relationship);
            }
            relationship.Ids.Add(child.Id);
        }

        /// <summary>
        /// The box around all the blocks' boxes.
        /// </summary>
        private static Geometry Union(IEnumerable<Block> blocks)
        {
            var boxes = blocks.Select(b => b.Geometry.BoundingBox).ToList();
            var left = boxes.Min(b => b.Left.Value);
            var top = boxes.Min(b => b.Top.Value);
            return new Geometry
            {
                BoundingBox = new BoundingBox
                {
                    Left = left,
                    Top = top,
                    Width = boxes.Max(b => b.Left.Value + b.Width.Value) - left,
                    Height = boxes.Max(b => b.Top.Value + b.Height.Value) - top
                }
            };
        }

        private static string Run(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(program + " failed: " + error.Result);
                return output;
            }
        }
    }
}
