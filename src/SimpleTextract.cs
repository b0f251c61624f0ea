/*
 * Sends documents to Amazon Textract and turns the returned blocks into plain text, key-value
 * reports, query answers, invoice line items, delimited tables, line geometry JSON, or an
 * invisible text layer over a PDF. With no AWSBucket set, each page is converted to a TIFF and
 * sent as bytes to the synchronous APIs. With a bucket set, the whole file goes through an S3
 * upload, job start, polling and object delete cycle. The reading methods store their results in
 * the static fields _blocks, _expenses and ResponseJson, and WriteValues and the PDF builders read
 * those fields afterwards. A document must therefore be read before its report or PDF is written,
 * and each new read replaces what the previous document left there.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.Textract;
using Amazon.Textract.Model;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.ResourceHandling.Fonts;
using Atalasoft.PdfDoc.Generating.Shapes;
using Simple.FileFunctions;
using Simple.ImageEdit;
using Simple.OCREdit;
using Simple.OCREdit.LLM;
using Simple.OCRLlm;
using Simple.OCRProcess.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Threading;
using AWSConstants = Amazon.Runtime.ConstantClass;
using S3Object = Amazon.Textract.Model.S3Object;

namespace Simple.OCRProcess
{
	public static class SimpleTextract
    {
        #region "Public Properties"
        /// <summary>
        /// One shared FileClient handles page counts, page splitting, TIFF page export, PDF export
        /// and merging for every method here.
        /// </summary>
        private static ImageEdit.FileClient fc = new ImageEdit.FileClient();
        private const string _txt = "txt";
        private const string _pdf = "pdf";
        /// <summary>
        /// The Block list from the most recent read. Get_Blocks, ReadForm via Get_kv_map, PollJob
        /// and ReadInvoice set it; WriteValues, GetTableCsvResults and CreatePDFMulti read it
        /// afterwards.
        /// </summary>
        private static  List<Amazon.Textract.Model.Block> _blocks = null;
        /// <summary>
        /// Expense documents from the latest invoice read. The sync AnalyzeExpense call fills it in
        /// ReadInvoice, and PollJob fills it for Expense jobs; ReadInvoice then walks it.
        /// </summary>
        private static List<Amazon.Textract.Model.ExpenseDocument> _expenses = null;
        /// <summary>
        /// Raw service response text that WriteValues prints under JSON DATA when asked. Sync calls
        /// store response.ToString(), while async polling stores an indented System.Text.Json
        /// serialization of each result page.
        /// </summary>
        private static string ResponseJson = string.Empty;
        /// <summary>
        /// ReadInvoice clears and refills this list, so it only ever holds the line items of the
        /// last invoice read.
        /// </summary>
        public static List<LineItem> LineItems = new List<LineItem>();
        /// <summary>
        /// Separates rows in the invoice LINETABLE value and ends each row in table output.
        /// GenerateTableCsv adds its own newline only when this text has none.
        /// </summary>
        public static string rowDelimiter = "~";
        /// <summary>
        /// Separates cells in table output and is passed to each LineItem it builds.
        /// </summary>
        public static string colDelimiter = "|";
        /// <summary>
        /// The font name used both for System.Drawing measurement and for the PDF font resource.
        /// CreatePDF replaces it from settings when a font is configured, and the new value then
        /// stays in force for later calls.
        /// </summary>
        private static string PDFFont = "Arial";
        /// <summary>
        /// All added text uses the Invisible render mode, so this colour is stored in the PDF but
        /// never shown.
        /// </summary>
        private static Atalasoft.PdfDoc.Generating.IPdfColor color = PdfColorFactory.FromColor(Color.Black);
        private static string _AWSBucket;
        /// <summary>
        /// Setting a value with a '/' after its first character splits it. "mybucket/scans/in"
        /// gives bucket "mybucket" and AWSSubfolder "/scans/in". A value with no '/', or one
        /// starting with '/', is stored whole and leaves AWSSubfolder unchanged. A null value
        /// throws because IndexOf is called on it.
        /// </summary>
        public static string AWSBucket
        {
            get { return _AWSBucket; }
            set
            {
                var loc = value.IndexOf('/');
                if (loc > 0)
                {
                    // The subfolder keeps its leading '/', and RunAsyncJob trims only trailing
                    // slashes when it builds the object key.
                    AWSSubfolder = value.Substring(loc);
					_AWSBucket = value.Substring(0, loc);
                }
				else _AWSBucket = value;
            }
        }  
        /// <summary>
        /// The S3 key prefix used by every async job the class runs. It can be set directly or
        /// through the AWSBucket setter.
        /// </summary>
        public static string AWSSubfolder = "";  
        #endregion

        #region "Async API"
        /// <summary>
        /// Writes a key-value report for a form to dest. On the local path, a source with more than
        /// one page is read page by page, and the blocks from all pages are merged into one map.
        /// Because ReadForm sets ResponseJson on every call, the JSON section then shows only the
        /// last page's response.
        /// </summary>
        public static void TextractForm(string source, string dest, bool readTables = false)
        {
            Dictionary<string, string> keyValues;
            // With a bucket the page count is fixed at 1, which skips the per-page branch. The
            // whole file is then uploaded as a single async job.
            var pages = (string.IsNullOrEmpty(AWSBucket) ? fc.GetPageCount(source) : 1);
            if (string.IsNullOrEmpty(AWSBucket) && pages > 1)
            {
                var blocks = new List<Amazon.Textract.Model.Block>();
                for (int x = 1; x <= pages; x++)
                {
                    // Each page gets its own temporary TIFF, since the synchronous API reads a
                    // single image at a time.
                    var fileName = Simple.FileFunctions.Files.TempFileExt("tif", "Contoso Labs");
                    try
                    {
                        // Page numbers run from 1 to pages inclusive.
                        fc.SaveTiffPage(source, fileName, x);
                        var tBlocks = ReadForm(fileName, readTables);
                        if (tBlocks != null) 
                            blocks.AddRange(tBlocks);
                    }
                    finally
                    {
                        // Runs in finally, so the temporary page image is removed even when
                        // ReadForm throws.
                        Files.Delete(fileName, true);
                    }
                }
                 // Keeping the merged blocks lets WriteValues print page text and tables for every
                 // page, not just the last one ReadForm returned.
                 _blocks = blocks;
                // Keys that repeat across pages get numeric suffixes in Get_kv_relationship, so
                // nothing is overwritten.
                keyValues = BuildKvMap(blocks);
            }
            else
            {
                var textractSource = source;
                if (string.IsNullOrEmpty(AWSBucket)) //Local Textract, and single page source is not a TIFF. 
                    textractSource = GetTiff(source);
                // Forms are always requested here, and tables only when readTables is true.
                keyValues = Get_kv_map(textractSource, true, readTables);
                // Only a temporary TIFF made by GetTiff differs from source, so the caller's own
                // file is never deleted.
                if(textractSource != source)
                    Files.Delete(textractSource, true);
            }
            // JSON is always appended to the report, and the table section only when tables were
            // requested.
            WriteValues(dest, keyValues, true, readTables);
        }

        /// <summary>
        /// Runs expense analysis and writes its summary fields and line items to dest. No tables or
        /// JSON are added to the report.
        /// </summary>
        public static void TextractInvoice(string source, string dest)
        {
            var textractSource = source;
            if (string.IsNullOrEmpty(AWSBucket)) //Local Textract, and single page source is not a TIFF. 
                textractSource = GetTiff(source);
            // try/finally removes the temporary TIFF even when ReadInvoice or WriteValues throws.
            try
            {
                Dictionary<string, string> keyValues = ReadInvoice(textractSource);
                WriteValues(dest, keyValues);
            }
            finally
            {
                if (textractSource != source)
                    Files.Delete(textractSource, true);
            }
        }

        /// <summary>
        /// Answers the given questions about the document and writes them, together with page text
        /// and JSON, to dest. A temporary TIFF is made only on the local path.
        /// </summary>
        public static void TextractQueries(string source, string dest, IList<CloudOcrQuery> queries)
        {
            var textractSource = source;
            if (string.IsNullOrEmpty(AWSBucket))
                textractSource = GetTiff(source);

            try
            {
                var answers = Get_query_map(textractSource, queries);
                WriteValues(dest, answers, addJSON: true);
            }
            finally
            {
                if (textractSource != source)
                    Files.Delete(textractSource, true);
            }
        }

        /// <summary>
        /// Executes the supplied custom queries. The pipeline is sync (AnalyzeDocument with
        /// FeatureTypes = [QUERIES]) when no AWS bucket is configured, and async (S3 upload →
        /// StartDocumentAnalysis → poll → S3 delete) when AWSBucket is set.
        /// Queries are batched to <= 30 per request (15 for local, 30 for async). Each query is
        /// emitted under its Alias and, when distinct, its question text as the answer key.
        /// </summary>
        public static Dictionary<string, string> Get_query_map(string fileName, IList<CloudOcrQuery> queries)
        {
            var keyValues = new Dictionary<string, string>();
            if (queries == null || queries.Count == 0)
            {
                // No queries means no request at all; _blocks and ResponseJson are cleared so
                // WriteValues does not print text or JSON left from an earlier document.
                _blocks = new List<Amazon.Textract.Model.Block>();
                ResponseJson = string.Empty;
                return keyValues;
            }

            var isAsync = !string.IsNullOrEmpty(AWSBucket);
            // Batch splits the list into groups no larger than the given size, and each group
            // becomes one Textract request.
            var batches = CloudOcrQueries.Batch(queries.ToList(), isAsync ? 30 : 15);
            Diag.Verbose($"Textract Queries: {queries.Count} question(s) in {batches.Count} request(s), async: {isAsync}");

            // Only the first sync request captures JSON and sets _blocks, so page text is printed
            // once rather than once per batch. On the async path PollJob also sets _blocks for
            // every batch, so _blocks ends up holding the last batch's blocks.
            var first = true;
            foreach (var batch in batches)
            {
                var config = new QueriesConfig
                {
                    Queries = batch.Select(q => new Query { Text = q.Question, Alias = q.Alias }).ToList()
                };
                // Each batch is a separate service call. Async batches each upload the file again
                // and delete it afterwards.
                var blocks = isAsync
                    ? RunAsyncJob(fileName, AWSBucket, AWSSubfolder, JobType.Queries, config)
                    : ReadQueries(fileName, config, first);
                if (first)
                {
                    _blocks = blocks;
                    first = false;
                }
                foreach (var answer in ReadQueryAnswers(blocks))
                {
                    // An answer from a later batch replaces an earlier one only when the earlier
                    // one is empty. If "total" comes back "" in batch 1 and "12.00" in batch 2,
                    // the map keeps "12.00".
                    if (!keyValues.ContainsKey(answer.Key) || keyValues[answer.Key].Length == 0)
                        keyValues[answer.Key] = answer.Value;
                }
            }
            return keyValues;
        }

        /// <summary>
        /// Makes a single synchronous AnalyzeDocument call with only the QUERIES feature. A new
        /// client is created for each call.
        /// </summary>
        private static List<Amazon.Textract.Model.Block> ReadQueries(string fileName, QueriesConfig config, bool captureJson)
        {
            byte[] documentBytes = File.ReadAllBytes(fileName);
            var stream = new MemoryStream(documentBytes);
            var textract = new AmazonTextractClient();
            var request = new AnalyzeDocumentRequest
            {
                Document = new Document { Bytes = stream },
                FeatureTypes = new List<string> { FeatureType.QUERIES },
                QueriesConfig = config
            };
            var response = textract.AnalyzeDocument(request);
            // Capturing JSON only on the first call keeps ResponseJson matched to the _blocks kept
            // by Get_query_map.
            if (captureJson)
                ResponseJson = response.ToString();
            return response.Blocks;
        }

        /// <summary>
        /// For each QUERY block, reads the ANSWER relationships, takes the Text of the ANSWER block
        /// with the highest Confidence, and keys it by Alias and, when distinct, by question text.
        /// </summary>
        private static Dictionary<string, string> ReadQueryAnswers(List<Amazon.Textract.Model.Block> blocks)
        {
            var answers = new Dictionary<string, string>();
            if (blocks == null)
                return answers;
            // Indexes every block by Id so answer lookups are direct. A block whose Id repeats
            // replaces the earlier one in the index.
            var byId = new Dictionary<string, Amazon.Textract.Model.Block>();
            foreach (var b in blocks)
                if (b.Id != null)
                    byId[b.Id] = b;
            foreach (var block in blocks)
            {
                if (block.BlockType != BlockType.QUERY || block.Query == null)
                    continue;
                var best = string.Empty;
                // Starting below zero lets an answer with no confidence value, counted as 0, still
                // be chosen.
                float bestConfidence = -1;
                if (block.Relationships != null)
                {
                    foreach (var rel in block.Relationships)
                    {
                        if (rel.Type != RelationshipType.ANSWER || rel.Ids == null)
                            continue;
                        foreach (var id in rel.Ids)
                        {
                            if (!byId.TryGetValue(id, out var answerBlock) || answerBlock.Text == null)
                                continue;
                            var confidence = answerBlock.Confidence ?? 0;
                            // The comparison is strict, so on a tie the first answer listed is
                            // kept.
                            if (confidence > bestConfidence)
                            {
                                bestConfidence = confidence;
                                best = answerBlock.Text;
                            }
                        }
                    }
                }
                var key = (block.Query.Alias ?? string.Empty).Trim();
                var question = (block.Query.Text ?? string.Empty).Trim();
                // A query with no usable answer is still added with an empty value, which lets a
                // later batch fill it in.
                if (key.Length > 0)
                    answers[key] = best;
                // With an empty alias, only the question text becomes a key.
                if (question.Length > 0 && question != key)
                    answers[question] = best;
            }
            return answers;
        }

        /// <summary>
        /// Produces a text file beside dest and, when dest is a PDF, a searchable PDF at dest. When
        /// no page break is given, pages are separated by a form feed.
        /// </summary>
        public static void TextractFile(string source, string dest, string pageBreak ="", bool readTables = false)
        {
            if (string.IsNullOrEmpty(pageBreak))
                pageBreak = "\f";

            //Source can be PDF, TIFF 
            var pdf = Simple.FileFunctions.FileTypes.IsPDF(dest);
            if (!string.IsNullOrEmpty(AWSBucket))
            {
                if (readTables)
                {
                    // With tables requested, the async path writes the key-value report format
                    // instead of plain text to the text file beside dest, using only TextTables
                    // analysis since readForms is false.
                    var keyValues = Get_kv_map(source, false, readTables);
                    WriteValues(Simple.FileFunctions.FileTypes.SetType(dest, _txt), keyValues, false, readTables);
                }
                else
                {
                    // A single async text job covers every page of the source.
                    _blocks = RunAsyncJob(source, AWSBucket, AWSSubfolder, JobType.Text);
                    var text = Get_Text(_blocks, pageBreak);
                    var textName = Simple.FileFunctions.FileTypes.SetType(dest, _txt);
                    Simple.FileFunctions.TextFiles.WriteAllTextFlush(textName, text);
                }
                // CreatePDFMulti reads the _blocks set by whichever branch ran above, so both the
                // text and the tables branch can produce the PDF.
                if(pdf)
                    CreatePDFMulti(source, dest, _blocks);
            }
            else
            {
                // Split pages are named after dest but keep the source's extension. Every file
                // listed here is deleted by the end of the method unless it is dest or the source.
                var pages = fc.SplitFile(source, Simple.FileFunctions.FileTypes.SetType(dest, Simple.FileFunctions.FileTypes.GetFileExtension(source)));
                var intermediateTxt = new List<string>();
                for (int x = 0; x < pages.Count(); x++)
                {
                    var newSource = pages[x];
                    Diag.Verbose("Textract Processing " + newSource);
                    // Each page is read from a single-page TIFF, since the synchronous API takes
                    // one image.
                    var imageName = GetTiff(newSource);
                    Diag.Verbose("TIFF Image " + imageName);
                    _blocks = Get_Blocks(imageName, pageBreak);
                    var text = Get_Text(_blocks, pageBreak);
                    // Pages after the first begin with a newline and the page break, so the
                    // appended text file separates them. For pages "A" and "B" the result is "A" +
                    // newline + "\f" + "B".
                    if (x > 0)
                        text = Environment.NewLine + pageBreak + text;
                    var textName = Simple.FileFunctions.FileTypes.SetType(newSource, _txt);
                    Diag.Verbose("Writing Text to " + textName);
                    // Per-page text is written as Unicode, and the files are later appended into
                    // one text file for dest.
                    Simple.FileFunctions.TextFiles.WriteAllTextFlush(textName, text, Encoding.Unicode);
                    intermediateTxt.Add(textName);
                    if (pdf)
                    {
                        // The list entry now names the page's PDF, so the merge below combines the
                        // searchable pages instead of the split images.
                        pages[x] = FileTypes.SetType(newSource, _pdf);
                        Diag.Verbose("Creating PDF " + pages[x]);
                        CreatePDF(imageName, pages[x], _blocks);
                        // The split page is no longer listed, so it is removed here unless it is
                        // the source or the PDF just made.
                        if (newSource != source && newSource != pages[x])
                            Files.Delete(newSource, true);
                    }
                    
                    // The TIFF is deleted only when GetTiff made a copy.
                    if (imageName != newSource)
                        Files.Delete(imageName, true);
                }
                // A single page is not merged; its file is dest only if SplitFile returned dest
                // itself, otherwise the cleanup loop below deletes it unless it is the source.
                if (pages.Count() > 1)
                {
                    Simple.FileFunctions.Diag.Verbose("Merging Pages to " + dest);
                    fc.MergeFile(pages, dest, true, true);
                }
                
                var destText = Simple.FileFunctions.FileTypes.SetType(dest, _txt);
			    // An existing text file at dest is deleted first, so the appends below rebuild it
			    // instead of adding to old content. This happens only when at least one per-page
			    // text file is a different path that still exists.
			    if (intermediateTxt.Any(t => !string.Equals(t, destText, StringComparison.OrdinalIgnoreCase) && File.Exists(t)) && File.Exists(destText))
                    Files.Delete(destText, true, false, 100);

                // The page texts are appended in page order, and each is deleted after it has been
                // appended.
                foreach (var t in intermediateTxt)
                {
                    if(!File.Exists(t))
                        continue;
                    // A page text file that already is dest's text file is skipped, so it is never
                    // appended to itself or deleted.
                    if (string.Equals(t, destText, StringComparison.OrdinalIgnoreCase))
                        continue;
                    TextFiles.AppendTextFiles(t, destText, null, true);
                    Files.Delete(t, true, false, 100);
                }

                foreach (var page_dest in pages)
                {
                    // Removes split and per-page files, except dest and the source itself.
                    if(File.Exists(page_dest) && page_dest != dest && page_dest != source)
                        Files.Delete(page_dest, true, false, 100);
                }
            }
        }

        /// <summary>
        /// Returns every LINE block of the source, with its text, page number and normalized
        /// bounding box, serialized as JSON.
        /// </summary>
        public static string GetLineGeometryJson(string source)
        {
            var doc = new PdfGeometryDocument();
            if (!string.IsNullOrEmpty(AWSBucket))
            {
                // The async result spans all pages, so each block's own page number is kept.
                var blocks = RunAsyncJob(source, AWSBucket, AWSSubfolder, JobType.Text);
                AddLineBlocks(doc, blocks, null);
            }
            else
            {
                // Split pages are named after the source itself and are deleted below; a one-page
                // source is its own only page and is kept.
                var pages = fc.SplitFile(source, Simple.FileFunctions.FileTypes.SetType(source, Simple.FileFunctions.FileTypes.GetFileExtension(source)));
                for (var x = 0; x < pages.Length; x++)
                {
                    var newSource = pages[x];
                    var imageName = GetTiff(newSource);
                    // Each local result covers only one split page, so the page number is taken
                    // from the loop index.
                    var blocks = Get_Blocks(imageName, "");
                    AddLineBlocks(doc, blocks, x + 1);
                    if (imageName != newSource)
                        Files.Delete(imageName, true);
                }
                foreach (var t in pages)
                {
                    if (File.Exists(t) && t != source)
                        Files.Delete(t, true, false, 100);
                }
            }
            return System.Text.Json.JsonSerializer.Serialize(doc);
        }

        /// <summary>
        /// Copies LINE blocks that have a bounding box into doc. A non-null forcePage overrides the
        /// block's page number, and a block with no page number is counted as page 1. Missing box
        /// coordinates become 0, and the other values are the page-relative ratios Textract
        /// returns.
        /// </summary>
        private static void AddLineBlocks(PdfGeometryDocument doc, List<Amazon.Textract.Model.Block> blocks, int? forcePage)
        {
            if (blocks == null)
                return;
            foreach (var block in blocks)
            {
                if (block.BlockType != BlockType.LINE || block.Geometry?.BoundingBox == null)
                    continue;
                doc.Blocks.Add(new PdfLineBlock
                {
                    Text = block.Text,
                    Page = forcePage ?? block.Page ?? 1,
                    Geometry = new PdfLineGeometry
                    {
                        BoundingBox = new PdfBoundingBox
                        {
                            Left = block.Geometry.BoundingBox.Left ?? 0,
                            Top = block.Geometry.BoundingBox.Top ?? 0,
                            Width = block.Geometry.BoundingBox.Width ?? 0,
                            Height = block.Geometry.BoundingBox.Height ?? 0
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Returns the file unchanged when it is already a single-page TIFF. Otherwise it writes a
        /// temporary TIFF and returns that path. Callers compare the result with their input to
        /// decide whether to delete it.
        /// </summary>
        private static string GetTiff(string fileName)
        {
            try
            {
                var tiffName = fileName;
                if(!FileTypes.IsTIFF(fileName) || fc.GetPageCount(fileName) > 1)
                {
                    tiffName = Files.TempFileExt("tif", "Contoso Labs");
                    fc.SaveTiffPage(fileName, tiffName);
                }
                return tiffName;
            }
            catch (Exception ex)
            {
                // A conversion error is passed on, so no caller goes on without a TIFF.
                throw new InvalidOperationException("Cannot convert " + fileName + " to TIFF.", ex);
            }
        }

        /// <summary>
        /// Runs synchronous DetectDocumentText on the file bytes. The blocks are stored in _blocks
        /// as well as returned.
        /// </summary>
        private static List<Amazon.Textract.Model.Block> Get_Blocks(string fileName, string pageBreak)
        {
            byte[] documentBytes = System.IO.File.ReadAllBytes(fileName);
            var stream = new MemoryStream(documentBytes);

            AmazonTextractClient textract = new AmazonTextractClient();

            // Call detectDocumentText
            DetectDocumentTextRequest detectDocumentTextRequest = new DetectDocumentTextRequest
            {
                Document = new Document()
                {
                    Bytes = stream
                }
            };

            try
            {
                DetectDocumentTextResponse response = textract.DetectDocumentText(detectDocumentTextRequest);
                // If the input document is multi-page, the service processes up to the first page. 
                // Remaining pages are ignored.
                _blocks = response.Blocks;
            }
            catch (Exception ex)
            {
                // A failed request is passed on, so its message never stands in for the page text.
                throw new InvalidOperationException("Text detection failed on " + fileName + ".", ex);
            }
            return _blocks;
        }

        /// <summary>
        /// When blocks is null the result is a space and a newline rather than an empty string.
        /// </summary>
        private static string Get_Text(List<Amazon.Textract.Model.Block> blocks, string pageBreak)
        {
            if (blocks == null)
                return " " + Environment.NewLine;
            // A single block gives its own text; a real one-block result would lose its structure
            // here.
            if(blocks.Count == 1)
                return blocks[0].Text;
            return Get_All_Text(pageBreak, blocks);
        }

        /// <summary>
        /// Builds plain text by walking each PAGE block's CHILD ids in order and appending each
        /// child's words. A child starts a new line when its top is more than 0.01 of the page
        /// height below the previous one: tops 0.100 and 0.105 are joined onto one line, while
        /// 0.100 and 0.120 are split onto two. Each child lookup scans the whole list.
        /// </summary>
        private static string Get_All_Text(string pageBreak, List<Amazon.Textract.Model.Block> blocks)
        {
            string all_text = string.Empty;
            float last_top = 0;
            if (blocks != null)
            {
                foreach (var block in blocks)
                {
                    if (block.BlockType == BlockType.PAGE)
                    {
                        // A page after the first opens with a newline and the page break, so pages
                        // stay separated in the combined text.
                        if (block.Page > 1)
                        {
                            all_text += Environment.NewLine + pageBreak;
                        }

                        if (block.Relationships == null)
                            continue;
                        foreach (var relation in block.Relationships)
                        {
                            if (relation.Type == "CHILD")
                            {
                                foreach (var child_id in relation.Ids)
                                {
                                    var result = blocks.FirstOrDefault(x => x.Id == child_id);
                                    if (result == null || result.Geometry == null || result.Geometry.BoundingBox == null) 
                                        continue;
                                    if (result.Geometry.BoundingBox.Top - last_top > .01)
                                    {
                                        all_text += Environment.NewLine;
                                    }
                                    // last_top is not reset when a new page starts, so the first
                                    // line of a later page that sits higher than the last line of
                                    // the previous page gets no extra newline.
                                    last_top = (float)result.Geometry.BoundingBox.Top;
                                    all_text += Get_text(result, blocks);
                                }
                            }
                        }
                    }
                }
                // Trimming removes the newline placed before the first line and the spaces left
                // after the last word.
                return all_text.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Joins the text of a block's child WORD blocks, each followed by a space, and adds "X "
        /// for each selected selection element. A block with no relationships gives "". First
        /// throws when a child id is absent from block_map.
        /// </summary>
        private static string Get_text(Amazon.Textract.Model.Block result, List<Amazon.Textract.Model.Block> block_map)
        {
            string text = string.Empty;

            if (result.Relationships != null)
            {
                if (result.Relationships.Count > 0)
                {
                    foreach (Amazon.Textract.Model.Relationship relationship in result.Relationships)
                    {
                        if (relationship.Type == "CHILD")
                        {
                            foreach (string child_id in relationship.Ids)
                            {
                                Amazon.Textract.Model.Block word = block_map.First(x => x.Id == child_id);
                                if (word.BlockType == "WORD")
                                    text = text + word.Text + " ";
                                if (word.BlockType == "SELECTION_ELEMENT")
                                    if (word.SelectionStatus == "SELECTED")
                                        text += "X ";
                            }
                        }
                    }
                }
            }

            return text;
        }

        /// <summary>
        /// Runs text detection on a file and returns its full text, updating _blocks as it goes.
        /// </summary>
        private static string Get_Text(string fileName, string pageBreak)
        {
            _blocks = Get_Blocks(fileName, pageBreak);
            return Get_All_Text(pageBreak, _blocks);
        }

        /// <summary>
        /// Works like Get_text but looks children up in a dictionary and trims the result. A word
        /// made only of digits and commas is wrapped in quotes, so "1,234" becomes "\"1,234\""
        /// while "1,234.50" is left as it is. A child id missing from blocksMap throws
        /// KeyNotFoundException.
        /// </summary>
        public static string GetText(Amazon.Textract.Model.Block result, Dictionary<string, Amazon.Textract.Model.Block> blocksMap)
        {
            var text = "";

            if (result.Relationships != null)
            {
                foreach (var relationship in result.Relationships)
                {
                    if (relationship.Type == "CHILD")
                    {
                        foreach (var childId in relationship.Ids)
                        {
                            var word = blocksMap[childId];
                            if (word.BlockType == "WORD")
                            {
                                if (word.Text.Contains(",") && word.Text.Replace(",", "").All(Char.IsDigit))
                                {
                                    text += "\"" + word.Text + "\" ";
                                }
                                else
                                {
                                    text += word.Text + " ";
                                }
                            }

                            if (word.BlockType == "SELECTION_ELEMENT")
                            {
                                if (word.SelectionStatus == "SELECTED")
                                {
                                    text += "X ";
                                }
                            }
                        }
                    }
                }
            }

            return text.Trim();
        }
        #endregion

        #region "Forms and Tables"
        /// <summary>
        /// Makes a single synchronous AnalyzeDocument call that requests TABLES and/or FORMS
        /// according to the flags. It stores the response text in ResponseJson and returns the
        /// blocks.
        /// </summary>
        private static List<Amazon.Textract.Model.Block> ReadForm(string fileName, bool readTables, bool readForms = true)
        {
            Simple.FileFunctions.Diag.Verbose($"Reading {fileName} in Asynchronous mode. FORMS: {readForms} TABLES: {readTables}");
            byte[] documentBytes = File.ReadAllBytes(fileName);
            var stream = new MemoryStream(documentBytes);
            var textract = new AmazonTextractClient();

            var request = new AnalyzeDocumentRequest { Document = new Document { Bytes = stream } };

            request.FeatureTypes = new List<string>();

            if(readTables)
                request.FeatureTypes.Add(FeatureType.TABLES);

            if(readForms)
                request.FeatureTypes.Add(FeatureType.FORMS);

            var awsResponse = textract.AnalyzeDocument(request);
            ResponseJson = awsResponse.ToString();
            return awsResponse.Blocks;
        }

        #endregion

        #region "Invoice"
        /// <summary>
        /// Builds the invoice key-value map. Summary fields are keyed by their type, and each line
        /// item field is keyed as LINE, then its line number, then its type. The method also
        /// refills LineItems and adds a LINETABLE entry. On the async path, _expenses and _blocks
        /// are filled by PollJob.
        /// </summary>
        private static Dictionary<string, string> ReadInvoice(string fileName)
        {
            if (string.IsNullOrEmpty(AWSBucket))
            {
                byte[] documentBytes = File.ReadAllBytes(fileName);
                var stream = new MemoryStream(documentBytes);
                var textract = new AmazonTextractClient();

                var request = new AnalyzeExpenseRequest { Document = new Document { Bytes = stream } };

                var awsResponse = textract.AnalyzeExpense(request);
                ResponseJson = awsResponse.ToString();
                _expenses = awsResponse.ExpenseDocuments;
            }
            else
            {
                _blocks = RunAsyncJob(fileName, AWSBucket, AWSSubfolder, JobType.Expense);
            }

            var keyValues = new Dictionary<string, string>();
            var lineCounter = 1;

            LineItems.Clear();
            var first = true;

            foreach (var doc in _expenses)
            {
                // On the sync path _blocks follows each expense document in turn, so it ends with
                // the last document's blocks.
                if(string.IsNullOrEmpty(AWSBucket))
                    _blocks = doc.Blocks;
                foreach (var field in doc.SummaryFields)
                {
                    var type = field.Type.Text;
                    // Fields typed OTHER are left out of the map and out of the line items.
                    if (type != "OTHER")
                    {
                        //Get a unique name for the type
                        var name = type;
                        var counter = 1;
                        // In the first document every field is kept, and repeats get suffixes: two
                        // TOTAL fields become TOTAL and TOTAL1. In later documents a type already
                        // in the map is dropped.
                        if(!keyValues.ContainsKey(name) || first)
                        {
                            while (keyValues.ContainsKey(name))
                            {
                                name = type + counter;
                                counter++;
                            }

                            // Newlines become spaces so each value fits on one report line.
                            keyValues.Add(name, field.ValueDetection.Text.Replace("\n", " "));
                        }
                    }
                }

                first = false;

                foreach (var lineGroup in doc.LineItemGroups)
                {
                    foreach (var line in lineGroup.LineItems)
                    {
                        // Each line item becomes one LineItem. The switch fills only its known
                        // columns, while every non-OTHER field still goes into keyValues.
                        var li = new LineItem(colDelimiter);
                        foreach (var field in line.LineItemExpenseFields)
                        {
                            if (field.Type.Text != "OTHER")
                            {
                                var value = field.ValueDetection.Text.Replace("\n", " ");

                                switch (field.Type.Text)
                                {
                                    case "QUANTITY":
                                        li.Quantity = value;
                                        break;
                                    case "PRODUCT_CODE":
                                        li.ProductCode = value;
                                        break;
                                    case "ITEM":
                                        li.Description = value;
                                        break;
                                    case "UNIT_PRICE":
                                        li.UnitPrice = value;
                                        break;
                                    case "PRICE":
                                        li.Price = value;
                                        break;
                                }

                                var name = "LINE" + lineCounter + field.Type.Text;
                                var counter = 1;
                                while (keyValues.ContainsKey(name))
                                {
                                    name = "LINE" + lineCounter + field.Type.Text + counter;
                                    counter++;
                                }

                                keyValues.Add(name, value);
                            }
                        }

                        // Line numbers start at 1 and keep counting across all groups and
                        // documents.
                        li.Id = lineCounter;
                        LineItems.Add(li);
                        lineCounter++;
                    }
                }
            }

            // Rows are joined with rowDelimiter in the order LineItems were added. The LINETABLE
            // key also starts with LINE, so it is printed with the line entries.
            var table = string.Join(rowDelimiter, LineItems.Select(li => li.ToString()));
            keyValues.Add("LINETABLE", table);

            return keyValues;

        }
        /// <summary>
        /// This function is for importing documents and the Invoices can be read differently. 
        /// </summary>
        public static Dictionary<string, string> Get_kv_map(string fileName, bool readForms, bool readTables)
        {
            // The local path passes both flags to a single AnalyzeDocument call.
            if (string.IsNullOrEmpty(AWSBucket))
            {
                _blocks = ReadForm(fileName, readTables, readForms);
            }
            else
            {
				// Async jobs are chosen as follows: both flags give FormsTables, tables alone give
				// TextTables, and any other combination, including neither flag, gives Forms.
				if (readTables & readForms)
				{
					_blocks = RunAsyncJob(fileName, AWSBucket, AWSSubfolder, JobType.FormsTables);
				}
				else if (readTables)
				{
					_blocks = RunAsyncJob(fileName, AWSBucket, AWSSubfolder, JobType.TextTables);
				}
				else
				{
					_blocks = RunAsyncJob(fileName, AWSBucket, AWSSubfolder, JobType.Forms);
				}                
            }

			return BuildKvMap(_blocks);
        }
        /// <summary>
        /// Puts every block into block_map and sorts KEY_VALUE_SET blocks into key blocks, those
        /// whose EntityTypes contain KEY, and value blocks, which are all the others. It then pairs
        /// them in Get_kv_relationship.
        /// </summary>
        private static Dictionary<string, string> BuildKvMap(List<Amazon.Textract.Model.Block> blocks)
        {
	        var key_map = new List<Amazon.Textract.Model.Block>();
	        var value_map = new List<Amazon.Textract.Model.Block>();
	        var block_map = new List<Amazon.Textract.Model.Block>();
	        if (blocks != null)
	        {
		        foreach (var block in blocks)
		        {
			        block_map.Add(block);

			        if (block.BlockType == BlockType.KEY_VALUE_SET)
			        {
				        if (block.EntityTypes.Contains("KEY"))
					        key_map.Add(block);
				        else
					        value_map.Add(block);
			        }
		        }
	        }

	        return Get_kv_relationship(key_map, value_map, block_map);
        }

        /// <summary>
        /// Turns each key block into an entry whose key is the trimmed key text and whose value is
        /// the text of its value block. Repeated keys get numeric suffixes, so "Date", "Date" and
        /// "Date" become Date, Date1 and Date2. An exception for one key is logged at debug level
        /// and that pair is skipped, so the rest are still added.
        /// </summary>
        public static Dictionary<string, string> Get_kv_relationship(List<Amazon.Textract.Model.Block> key_map, List<Amazon.Textract.Model.Block> value_map, List<Amazon.Textract.Model.Block> block_map)
        {
            var key_values = new Dictionary<string, string>();
            foreach (var block in key_map)
            {
                try
                {
                    var value_block = Find_value_block(block, value_map);
                    string key = Get_text(block, block_map).Trim();
                    string val = Get_text(value_block, block_map);
                    var key_name = key;
                    var counter = 1;
                    while (key_values.ContainsKey(key_name))
                    {
                        key_name = key + counter;
                        counter++;
                    }
                    key_values.Add(key_name, val);
                }
                catch (Exception ex)
                {
                    Program.WriteLog("Error adding relationship: " + block.Id + " " + ex.ExMessage(), DiagLevel.Debug);
                }
            }
            return key_values;
        }

        /// <summary>
        /// Returns the value block for the first id of the first VALUE relationship. A key with no
        /// VALUE relationship gets an empty Block, whose text comes out as "". First throws when
        /// the id is not among the value blocks.
        /// </summary>
        private static Amazon.Textract.Model.Block Find_value_block(Amazon.Textract.Model.Block block, List<Amazon.Textract.Model.Block> value_map)
        {
            foreach (Amazon.Textract.Model.Relationship relationship in block.Relationships)
            {
                if (relationship.Type == "VALUE")
                {
                    foreach (string value_id in relationship.Ids)
                    {
                        return value_map.First(x => x.Id == value_id);
                    }
                }
            }

            return new Amazon.Textract.Model.Block();
        }

        /// <summary>
        /// Overwrites dest with a report. It lists the non-LINE pairs as key~value, then the LINE
        /// pairs, then the optional tables, then page text built from _blocks, then the optional
        /// JSON. The pair separator is always "~" and does not follow rowDelimiter.
        /// </summary>
        private static void WriteValues(string dest, Dictionary<string, string> values, bool addJSON = false, bool addTable = false)
        {
            Diag.Verbose($"Writing OCR data to {dest} JSON:{addJSON} Tables{addTable}");
            using (System.IO.TextWriter writer = new System.IO.StreamWriter(dest))
            {
                writer.WriteLine("KEY-VALUE PAIRS");
                writer.WriteLine("");
                var linetable = false;
                // A first pass writes the ordinary pairs and notes whether any LINE keys exist, so
                // their section and its blank line are written only when needed.
                foreach (var item in values)
                {
                    if (!item.Key.StartsWith("LINE"))
                        writer.WriteLine(item.Key.Trim() + "~" + item.Value.Trim());
                    else
                        linetable = true;
                }

                writer.WriteLine("");
                if (linetable)
                {
                    foreach (var item in values)
                    {
                        if (item.Key.StartsWith("LINE"))
                            writer.WriteLine(item.Key.Trim() + "~" + item.Value.Trim());
                    }

                    writer.WriteLine("");
                }

                if (addTable)
                {
                    // The tables come from _blocks, so this prints whatever the last read left
                    // there.
                    var tableText = GetTableCsvResults(_blocks);
                    writer.WriteLine(tableText);
                    writer.WriteLine("");
                }

                // An empty page break is passed here, so pages in the report are separated by a
                // newline alone.
                var allText = Get_All_Text("", _blocks);
                writer.WriteLine("PAGE TEXT");
                writer.WriteLine("");
                writer.WriteLine(allText);
                writer.WriteLine("");
                if (addJSON)
                {
                    writer.WriteLine("JSON DATA");
                    writer.WriteLine("");
                    writer.WriteLine(ResponseJson);
                }
            }
        }
        #endregion

        /// <param name="sourcePdf">Searchable PDF document</param>
        /// <param name="destPdf">output</param>
        /// <param name="blocks">Collection of results of every element in Textract process</param>
        private static void CreatePDFMulti(string sourcePdf, string destPdf, List<Amazon.Textract.Model.Block> blocks)
        {
            if (!FileTypes.IsPDF(sourcePdf))
            {
                fc.ExportFile(sourcePdf, FileTypes.SetType(sourcePdf, _pdf), true, false);
                sourcePdf = FileTypes.SetType(sourcePdf, _pdf);
            }

            using (FileStream fs = new FileStream(sourcePdf, FileMode.Open, FileAccess.Read))
            {
                using (var doc = new PdfGeneratedDocument(fs))
                {
                    doc.AutomaticValidateAndRepairBeforeSave = true;
                    // Pages are handled in page-number order, and on each page only the LINE
                    // blocks carrying that page number are used.
                    var pages = blocks.Where(b=>b.BlockType == BlockType.PAGE).OrderBy(b => b.Page).ToList();
                    var font = doc.Resources.Fonts.AddFromFontName(PDFFont);
                    foreach(var pageBlock in pages)
                    {
                        // Page 1 maps to index 0; a PAGE block with no page number throws at
                        // Value.
                        var pageNumber = (pageBlock.Page - 1).Value;
                        var newPage = (PdfGeneratedPage)doc.Pages[pageNumber];
                        var linesonPage =blocks.Where(b=>b.BlockType == BlockType.LINE && b.Page == pageBlock.Page).ToList();
                        foreach (var line in linesonPage)
                        {
                            var oText = Get_text(line, blocks);
                            var newFont = doc.Resources.Fonts.Get(font);
                            // The box sizes are the Textract ratios multiplied by the page's
                            // MediaBox dimensions.
                            var tsize = CalculateFontSize(oText, newPage.MediaBox.Width * line.Geometry.BoundingBox.Width.Value,
                                newPage.MediaBox.Height * line.Geometry.BoundingBox.Height.Value);
                            var actsize = newFont.Metrics.MeasureText(tsize, oText);
                            AddPdfText(line, newPage, font, blocks, tsize, actsize);
                        }
                    }

                    doc.Save(destPdf);
                }
            }
        }
        /// <summary>
        /// Adds a single-page text layer. The image is exported to a temporary PDF, the words of
        /// each PAGE block's children are drawn onto its first page, and the result is saved to
        /// dest. The temporary PDF is deleted after the document and its stream are closed.
        /// </summary>
        private static void CreatePDF(string source, string dest, List<Amazon.Textract.Model.Block> blocks)
        {
            string oText = string.Empty;
            
            // A configured font replaces the static PDFFont, which also changes the font used by
            // later CreatePDFMulti and measuring calls.
            if (!string.IsNullOrEmpty(Simple.OCRProcess.Properties.Settings.Default.Font))
                PDFFont = Simple.OCRProcess.Properties.Settings.Default.Font;

            PdfGeneratedPage newPage = null;
            var tempPdfFile = Files.TempFileExt(_pdf, "Contoso Labs");
            fc.ExportFile(source, tempPdfFile, true, true);
            using (FileStream fs = new FileStream(tempPdfFile, FileMode.Open))
            {
                using (var doc = new PdfGeneratedDocument(fs))
                {
                    doc.AutomaticValidateAndRepairBeforeSave = true;
                    newPage = (PdfGeneratedPage)doc.Pages[0];

                    var font = doc.Resources.Fonts.AddFromFontName(PDFFont);

                    foreach (var block in blocks)
                    {
                        if (block.BlockType == BlockType.PAGE)
                        {
                            foreach (var relation in block.Relationships)
                            {
                                if (relation.Type == "CHILD")
                                {
                                    foreach (var child_id in relation.Ids)
                                    {
                                        var result = blocks.First(x => x.Id == child_id);
                                        oText = Get_text(result, blocks);
                                        var newFont = doc.Resources.Fonts.Get(font);
                                        var tsize = CalculateFontSize(oText, newPage.MediaBox.Width * result.Geometry.BoundingBox.Width.Value,
                                            newPage.MediaBox.Height * result.Geometry.BoundingBox.Height.Value);
                                        var actsize = newFont.Metrics.MeasureText(tsize, oText);

                                        AddPdfText(result, newPage, font, blocks, tsize, actsize);
                                    }
                                }
                            }
                        }
                    }

                    doc.Save(dest);
                }
            }

            Simple.FileFunctions.Files.Delete(tempPdfFile, true);

        }

        /// <summary>
        /// Draws each WORD, and an "X" for each selected selection element, of one line as
        /// invisible text at the word's own box. Textract measures Top from the top edge while PDF
        /// y runs up from the bottom, hence the (1 - Top) term. For a word with Top 0.1 on a
        /// 792-high page, y is 712.8 plus fontV.
        /// </summary>
        private static void AddPdfText(Amazon.Textract.Model.Block result, PdfGeneratedPage page, string sfont, List<Amazon.Textract.Model.Block> block_map, int fontSize, PdfPoint actualSize)
        {
            System.Drawing.Font fh = new System.Drawing.Font(PDFFont, fontSize);
            var size = GetTextSize("TEXT", fh);
            // fontV is minus half the measured height of "TEXT" at this size, which lowers every
            // baseline by that amount.
            var fontV = -.5 * size.Height;

            if (result.Relationships.Count > 0)
            {
                foreach (Amazon.Textract.Model.Relationship relationship in result.Relationships)
                {
                    if (relationship.Type == "CHILD")
                    {
                        foreach (string child_id in relationship.Ids)
                        {
                            var text = string.Empty;
                            var word = block_map.First(x => x.Id == child_id);
                            if (word.BlockType == Amazon.Textract.BlockType.WORD)
                                text = word.Text;
                            if (word.BlockType == Amazon.Textract.BlockType.SELECTION_ELEMENT)
                            {
                                if (word.SelectionStatus == Amazon.Textract.SelectionStatus.SELECTED)
                                {
                                    text = "X";
                                }
                            }

                            if (!string.IsNullOrWhiteSpace(text))
                            {
                                try
                                {
                                    // Horizontal scaling comes from the word's width ratio and the
                                    // line's measured width. With width 0.1 and actualSize.X 50,
                                    // factor is 100 * (1 + 200 * 0.002) = 140.
                                    var factor = 100 * (1 + 200 * (word.Geometry.BoundingBox.Width.Value / actualSize.X));
                                    var wordLoc = new PdfPoint(word.Geometry.BoundingBox.Left.Value * page.MediaBox.Width, fontV + (1 - word.Geometry.BoundingBox.Top.Value) * page.MediaBox.Height);
                                    var textLine = new PdfTextLine(sfont, fontSize, text, wordLoc, color, color, page.MediaBox.Width * word.Geometry.BoundingBox.Width.Value);
                                    textLine.RenderMode = PdfTextRenderMode.Invisible;
                                    textLine.HorizontalScaling = factor;
                                    page.DrawingList.Add(textLine);
                                }
                                catch (Exception ex)
                                {
                                    // A word that cannot be drawn is logged as a warning and
                                    // skipped, so the rest of the line is still added.
                                    Diag.Warn("Could not add text {" + text + "} to PDF. Error: " + ex.ExMessage());
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns every TABLE block as delimited text, numbered from 1 in block order and
        /// separated by blank lines. It returns an empty string for null blocks and "NO TABLE
        /// FOUND" when there are no tables.
        /// </summary>
        public static string GetTableCsvResults(List<Amazon.Textract.Model.Block> blocks)
        {
            if (blocks == null)
                return string.Empty;
            Dictionary<string, Amazon.Textract.Model.Block> blocks_map = GetBlocksMap(blocks);

            List<Amazon.Textract.Model.Block> table_blocks = new List<Amazon.Textract.Model.Block>();

            foreach (var block in blocks)
            {
                if (block.BlockType == "TABLE")
                {
                    table_blocks.Add(block);
                }
            }

            if (table_blocks.Count <= 0)
            {
                return "NO TABLE FOUND";
            }

            var csv = "";
            for (var index = 0; index < table_blocks.Count; index++)
            {
                csv += GenerateTableCsv(table_blocks[index], blocks_map, index + 1);
                csv += "\n\n";
            }
            return csv;
        }

        /// <summary>
        /// Renders one table under a header of TABLE, its index and the cell count of its first
        /// row, for example TABLE_2_4. Each row's cells are joined by colDelimiter, rows that are
        /// blank apart from delimiters are dropped, and each kept row ends with rowDelimiter. With
        /// the default delimiters, cells "a" and "b" give "a|b~" followed by a newline.
        /// </summary>
        public static string GenerateTableCsv(
            Amazon.Textract.Model.Block tableResult,
            Dictionary<string, Amazon.Textract.Model.Block> blocksMap, int tableIndex)
        {
            (Dictionary<int, Dictionary<int, string>> cols_rows, List<string> confidences) = GetRowsColumnsMap(tableResult, blocksMap);

            if (cols_rows.Count == 0)
                return string.Empty;

            var csv = $"TABLE_{tableIndex}_{cols_rows.First().Value.Count}";
            csv += "\n";

            var max_columns = 0;

            var rows = "";
            foreach (var row in cols_rows)
            {
                rows = "";
                max_columns = Math.Max(max_columns, row.Value.Count);
                foreach (var col in row.Value)
                {
                    rows += col.Value + colDelimiter;
                }

                // Strips the trailing column delimiter added after the last cell.
                rows = rows.Substring(0, rows.Length - colDelimiter.Length);
                if (!string.IsNullOrWhiteSpace(rows.Replace(colDelimiter, "")))
                {

                    rows += rowDelimiter;
                    // A rowDelimiter that already contains a newline gets no second one.
                    if (!rowDelimiter.Contains("\n"))
                    {
                        rows += "\n";
                    }
                    csv += rows;
                }

            }

            return csv;
        }

        /// <summary>
        /// Maps each block by Id, with a later duplicate Id replacing the earlier block. Null input
        /// gives null.
        /// </summary>
        public static Dictionary<string, Amazon.Textract.Model.Block> GetBlocksMap(List<Amazon.Textract.Model.Block> blocks)
        {
            if (blocks == null)
                return null;
            var blocks_map = new Dictionary<string, Amazon.Textract.Model.Block>();
            foreach (Amazon.Textract.Model.Block block in blocks)
            {
                blocks_map[block.Id] = block;
            }
            return blocks_map;
        }

        /// <summary>
        /// Builds a map from row index to column index to cell text for one table, along with every
        /// cell's confidence as a string. If every row's first entry is blank, that entry is
        /// removed from all rows, and the same is done for the last entry. When column 1 of rows
        /// with columns 1 to 4 is blank throughout, columns 2 to 4 remain.
        /// </summary>
        public static (Dictionary<int, Dictionary<int, string>>, List<string>) GetRowsColumnsMap(Amazon.Textract.Model.Block tableResult, Dictionary<string, Amazon.Textract.Model.Block> blocksMap)
        {
            var rows = new Dictionary<int, Dictionary<int, string>>();
            var confidences = new List<string>();
            foreach (var relationship in tableResult.Relationships)
            {
                if (relationship.Type == "CHILD")
                {
                    foreach (var childId in relationship.Ids)
                    {
                        // A child id missing from blocksMap throws KeyNotFoundException here.
                        var cell = blocksMap[childId];
                        if (cell.BlockType == "CELL")
                        {
                            var rowIndex = cell.RowIndex.Value;
                            var colIndex = cell.ColumnIndex.Value;

                            if (!rows.ContainsKey(rowIndex))
                            {
                                rows[rowIndex] = new Dictionary<int, string>();
                            }
                            confidences.Add(cell.Confidence.ToString());

                            // Indexes come from the service as given, so a repeated row and column
                            // pair keeps its last cell's text.
                            rows[rowIndex][colIndex] = GetText(cell, blocksMap);
                        }
                    }
                }
            }

            var bEmptyFirst = true;
            foreach (var dict in rows)
            {
                if (!string.IsNullOrWhiteSpace(dict.Value.First().Value))
                {
                    bEmptyFirst = false;
                    break;
                }
            }

            var bEmptyLast = true;
            foreach (var dict in rows)
            {
                if (!string.IsNullOrWhiteSpace(dict.Value.Last().Value))
                {
                    bEmptyLast = false;
                    break;
                }
            }

            foreach (var dict in rows)
            {
                if (bEmptyFirst)
                {
                    dict.Value.Remove(dict.Value.First().Key);
                }

                if (bEmptyLast)
                {
                    dict.Value.Remove(dict.Value.Last().Key);
                }
            }
            return (rows, confidences);
        }

        /// <summary>
        /// Finds a font size whose System.Drawing width of text roughly matches bbWidth. Starting
        /// at 12, it shrinks one step at a time while the text is too wide, stopping at 2, then
        /// adds 1 back if the text has become narrower. Otherwise it grows until the width reaches
        /// the box. If 15 is the first size at which a line reaches a 100-wide box, it returns 15.
        /// </summary>
        private static int CalculateFontSize(string text, double bbWidth, double bbHeight)
        {
            // 12 pixels / 72 points per inch * 300 dots per inch = 50 pixels
            int fontSize = 12;
            System.Drawing.Font fnt = new System.Drawing.Font(PDFFont, fontSize);
            double sWidth = GetTextSize(text, fnt).Width;
            if (sWidth > bbWidth)
            {
                while (sWidth > bbWidth)
                {
                    if (fontSize < 3)
                        break;
                    fontSize -= 1;
                    fnt.Dispose();
                    fnt = new System.Drawing.Font(PDFFont, fontSize);
                    sWidth = GetTextSize(text, fnt).Width;
                }
                // Adding 1 back returns one size above the first size that fit.
                if (sWidth < bbWidth)
                    fontSize += 1;
            }
            else if (sWidth < bbWidth)
            {
                while (sWidth < bbWidth)
                {
                    fontSize += 1;
                    fnt.Dispose();
                    fnt = new System.Drawing.Font(PDFFont, fontSize);
                    sWidth = GetTextSize(text, fnt).Width;
                }
            }
            fnt.Dispose();
            return fontSize;
        }

        private static SizeF GetTextSize(string text, System.Drawing.Font font)
        {
            // Each call creates and disposes a 1x1 bitmap, so measurements use that bitmap's
            // default resolution.
            using (System.Drawing.Image fakeImage = new Bitmap(1, 1)) //As we cannot use CreateGraphics() without a control, we need to use an Image object to be able to use MeasureString()
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(fakeImage))
            {
                return graphics.MeasureString(text, font);
            }
        }

        /// <summary>
        /// Async version of Text detection and will check for job to complete. Then gets the results.
        /// </summary>
		public static List<Amazon.Textract.Model.Block> TextractAsyncText(string localFile, string bucket, string prefix = null)
        {
            return RunAsyncJob(localFile, bucket, prefix, JobType.Text);
        }
        /// <summary>
        /// Async version of key-value and will poll for job to complete. Then gets the results and cleans up after itself.
        /// </summary>
        public static List<Amazon.Textract.Model.Block> TextractAsyncFormsTables(string localFile, string bucket, string prefix = null)
		{
            return RunAsyncJob(localFile, bucket, prefix, JobType.FormsTables);
        }
        /// <summary>
        /// Runs expense analysis. PollJob fills _expenses along with the returned blocks.
        /// </summary>
        public static List<Amazon.Textract.Model.Block> TextractAsyncExpense(string localFile, string bucket, string prefix = null)
        {
            return RunAsyncJob(localFile, bucket, prefix, JobType.Expense);
        }

        /// <summary>
        /// Uploads localFile, starts the job, polls until the results are complete, and deletes the
        /// uploaded object. For prefix "/scans" and file "C:\in\a.tif" the key is "/scans/a.tif",
        /// and with no prefix it is "a.tif".
        /// </summary>
        private static List<Amazon.Textract.Model.Block> RunAsyncJob(string localFile, string bucket, string prefix, JobType type, QueriesConfig queries = null)
        {
            AmazonTextractClient textract = new AmazonTextractClient();
            AmazonS3Client s3 = new AmazonS3Client();


            // The key is the prefix as a folder plus the bare file name, so two concurrent runs on
            // files with the same name share one S3 object. AWSSubfolder keeps its leading '/',
            // giving keys such as "/scans/a.tif".
            string key = (string.IsNullOrEmpty(prefix) ? "" : prefix.TrimEnd('/') + "/") + System.IO.Path.GetFileName(localFile);
            Diag.Verbose("Uploading " + localFile + " to bucket " + bucket + " folder " + prefix);
            // The upload comes before the try, so if it throws, no delete is attempted.
            UploadToBucket(localFile, bucket, key, s3);
            try
            {
                Diag.Verbose($"Starting job type {type}");
                string jobId = StartJob(textract, bucket, key, type, queries);
                Diag.Verbose("Waiting for job " + jobId + " to finish");
                return PollJob(textract, jobId, type);
            }
            finally
            {
                Diag.Verbose("Deleting file from bucket");
                // The uploaded object is removed and the clients released even when StartJob or
                // PollJob throws.
                s3.DeleteObjectAsync(bucket, key).Wait();
                s3.Dispose();
                textract.Dispose();
            }
        }

        /// <summary>
        /// Blocks until the upload finishes. Because Task.Wait is used, a failure arrives wrapped
        /// in an AggregateException.
        /// </summary>
        private static void UploadToBucket(string localFile, string bucket, string key, AmazonS3Client s3)
        {
            using (FileStream fs = new FileStream(localFile, FileMode.Open, FileAccess.Read))
            {
                s3.PutObjectAsync(new PutObjectRequest()
                {
                    BucketName = bucket,
                    Key = key,
                    InputStream = fs
                }).Wait();
            }
        }

        /// <summary>
        /// Starts the service job that matches type and returns its JobId. Text uses text
        /// detection, Expense uses expense analysis, and the other types use document analysis with
        /// their feature list. Only Queries passes the QueriesConfig.
        /// </summary>
        private static string StartJob(AmazonTextractClient textract, string bucket, string key, JobType type, QueriesConfig queries = null)
        {
            switch (type)
            {
                case JobType.Text:
                    return textract.StartDocumentTextDetection(new StartDocumentTextDetectionRequest
                    {
                        DocumentLocation = new DocumentLocation
                        {
                            S3Object = new S3Object
                            {
                                Bucket = bucket,
                                Name = key
                            }
                        }
                    }).JobId;

                case JobType.Forms:
                    return textract.StartDocumentAnalysis(new StartDocumentAnalysisRequest
                    {
                        FeatureTypes = new List<string> { "FORMS" },
                        DocumentLocation = new DocumentLocation
                        {
                            S3Object = new S3Object
                            {
                                Bucket = bucket,
                                Name = key
                            }
                        }
                    }).JobId;
                case JobType.FormsTables:
                    return textract.StartDocumentAnalysis(new StartDocumentAnalysisRequest
                    {
                        FeatureTypes = new List<string> { "FORMS", "TABLES" },
                        DocumentLocation = new DocumentLocation
                        {
                            S3Object = new S3Object
                            {
                                Bucket = bucket,
                                Name = key
                            }
                        }
                    }).JobId;
                case JobType.TextTables:
					return textract.StartDocumentAnalysis(new StartDocumentAnalysisRequest
					{
						FeatureTypes = new List<string> { "TABLES" },
						DocumentLocation = new DocumentLocation
						{
							S3Object = new S3Object
							{
								Bucket = bucket,
								Name = key
							}
						}
					}).JobId;
				case JobType.Queries:
					return textract.StartDocumentAnalysis(new StartDocumentAnalysisRequest
					{
						FeatureTypes = new List<string> { FeatureType.QUERIES },
						QueriesConfig = queries,
						DocumentLocation = new DocumentLocation
						{
							S3Object = new S3Object
							{
								Bucket = bucket,
								Name = key
							}
						}
					}).JobId;
				case JobType.Expense:
					return textract.StartExpenseAnalysis(new StartExpenseAnalysisRequest
					{
						DocumentLocation = new DocumentLocation
						{
							S3Object = new S3Object
							{
								Bucket = bucket,
								Name = key
							}
						}
					}).JobId;
				default:
                    throw new InvalidOperationException("Unknown job type.");
            }
        }

        /// <summary>
        /// Waits 500 ms before each request. It keeps requesting until a response carries results,
        /// then follows NextToken until none is left, appending every result page's blocks. Job
        /// status is not read, so the loop's end depends on results and tokens alone.
        /// </summary>
        private static List<Amazon.Textract.Model.Block> PollJob(AmazonTextractClient textract, string jobId, JobType type)
        {
	        var accumulatedBlocks = new List<Amazon.Textract.Model.Block>();
            string paginationToken = null;
            bool firstPage = true;
            do
            {
                // The wait applies before every request, including each pagination request, so
                // each result page adds at least half a second.
                Thread.Sleep(500);

                switch (type)
                {
                    case JobType.Text:
                    {
                        var response = textract.GetDocumentTextDetection(new GetDocumentTextDetectionRequest
                        {
                            JobId = jobId,
                            NextToken = paginationToken
                        });
                        if (response.Blocks != null)
                        {
                            accumulatedBlocks.AddRange(response.Blocks);
                            firstPage = false;
                        }
                        paginationToken = response.NextToken;
                        break;
                    }
                    case JobType.Forms:
                    case JobType.FormsTables:
                    case JobType.TextTables:
                    case JobType.Queries:
                    {
                        var response = textract.GetDocumentAnalysis(new GetDocumentAnalysisRequest
                        {
                            JobId = jobId,
                            NextToken = paginationToken
                        });
                        if (response.Blocks != null)
                        {
                            accumulatedBlocks.AddRange(response.Blocks);
                            firstPage = false;
                            // Overwritten on each result page, so it ends up holding the last
                            // page's response.
                            ResponseJson = System.Text.Json.JsonSerializer.Serialize(
                                response,
                                new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                        }
                        paginationToken = response.NextToken;
                        break;
                    }
                    case JobType.Expense:
                    {
                        var response = textract.GetExpenseAnalysis(new GetExpenseAnalysisRequest
                        {
                            JobId = jobId,
                            NextToken = paginationToken
                        });
                        if (response.ExpenseDocuments != null)
                        {
                            // The first result page starts _expenses and each later one appends,
                            // so ReadInvoice walks the ExpenseDocuments of every page, as
                            // accumulatedBlocks holds their blocks.
                            if (firstPage)
                                _expenses = new List<Amazon.Textract.Model.ExpenseDocument>();
                            firstPage = false;
                            _expenses.AddRange(response.ExpenseDocuments);
                            ResponseJson = System.Text.Json.JsonSerializer.Serialize(
                                response,
                                new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                            foreach (var expenseDoc in response.ExpenseDocuments)
                            {
                                if (expenseDoc.Blocks != null)
                                    accumulatedBlocks.AddRange(expenseDoc.Blocks);
                            }
                        }
                        paginationToken = response.NextToken;
                        break;
                    }
                }
            }
            while (firstPage || !string.IsNullOrEmpty(paginationToken));

            // Storing the result in _blocks lets WriteValues and the PDF builders use it without
            // it being passed to them.
            _blocks = accumulatedBlocks;
            return accumulatedBlocks;
        }

        /// <summary>
        /// Each member maps to one start call in StartJob and one result call in PollJob.
        /// </summary>
        private enum JobType { Text, Forms, FormsTables, TextTables, Expense, Queries }
    }
}
