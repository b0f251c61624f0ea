// Stand-in for the AWSSDK.Textract package (not served here): the constants and the request,
// response and model classes, with only the members SimpleTextract and the stand-in client use.
using Amazon.Runtime;
using System.Collections.Generic;
using System.IO;

namespace Amazon.Textract
{
    public class BlockType : ConstantClass
    {
        public static readonly BlockType PAGE = new BlockType("PAGE");
        public static readonly BlockType LINE = new BlockType("LINE");
        public static readonly BlockType WORD = new BlockType("WORD");
        public static readonly BlockType KEY_VALUE_SET = new BlockType("KEY_VALUE_SET");
        public static readonly BlockType TABLE = new BlockType("TABLE");
        public static readonly BlockType CELL = new BlockType("CELL");
        public static readonly BlockType SELECTION_ELEMENT = new BlockType("SELECTION_ELEMENT");
        public static readonly BlockType QUERY = new BlockType("QUERY");
        public static readonly BlockType QUERY_RESULT = new BlockType("QUERY_RESULT");

        public BlockType(string value) : base(value) { }
    }

    public class FeatureType : ConstantClass
    {
        public static readonly FeatureType FORMS = new FeatureType("FORMS");
        public static readonly FeatureType TABLES = new FeatureType("TABLES");
        public static readonly FeatureType QUERIES = new FeatureType("QUERIES");

        public FeatureType(string value) : base(value) { }
    }

    public class RelationshipType : ConstantClass
    {
        public static readonly RelationshipType CHILD = new RelationshipType("CHILD");
        public static readonly RelationshipType VALUE = new RelationshipType("VALUE");
        public static readonly RelationshipType ANSWER = new RelationshipType("ANSWER");

        public RelationshipType(string value) : base(value) { }
    }

    public class SelectionStatus : ConstantClass
    {
        /// <summary>
        /// The service also defines NOT_SELECTED, but this stub has only SELECTED.
        /// </summary>
        public static readonly SelectionStatus SELECTED = new SelectionStatus("SELECTED");

        public SelectionStatus(string value) : base(value) { }
    }
}

namespace Amazon.Textract.Model
{
    public class BoundingBox
    {
        public float? Left { get; set; }
        public float? Top { get; set; }
        public float? Width { get; set; }
        public float? Height { get; set; }
    }

    public class Geometry
    {
        public BoundingBox BoundingBox { get; set; }
    }

    public class Relationship
    {
        public RelationshipType Type { get; set; }
        public List<string> Ids { get; set; } = new List<string>();
    }

    public class Query
    {
        public string Text { get; set; }
        public string Alias { get; set; }
    }

    public class QueriesConfig
    {
        public List<Query> Queries { get; set; } = new List<Query>();
    }

    public class Block
    {
        public string Id { get; set; }
        public BlockType BlockType { get; set; }
        public string Text { get; set; }
        public int? Page { get; set; }
        public float? Confidence { get; set; }
        public Geometry Geometry { get; set; }
        public List<Relationship> Relationships { get; set; } = new List<Relationship>();
        public List<string> EntityTypes { get; set; } = new List<string>();
        public SelectionStatus SelectionStatus { get; set; }
        public int? RowIndex { get; set; }
        public int? ColumnIndex { get; set; }
        public Query Query { get; set; }
    }

    public class ExpenseType
    {
        public string Text { get; set; }
    }

    public class ExpenseDetection
    {
        public string Text { get; set; }
    }

    public class ExpenseField
    {
        public ExpenseType Type { get; set; }
        public ExpenseDetection ValueDetection { get; set; }
    }

    public class LineItemFields
    {
        public List<ExpenseField> LineItemExpenseFields { get; set; } = new List<ExpenseField>();
    }

    public class LineItemGroup
    {
        public List<LineItemFields> LineItems { get; set; } = new List<LineItemFields>();
    }

    public class ExpenseDocument
    {
        public List<ExpenseField> SummaryFields { get; set; } = new List<ExpenseField>();
        public List<LineItemGroup> LineItemGroups { get; set; } = new List<LineItemGroup>();
        public List<Block> Blocks { get; set; } = new List<Block>();
    }

    public class Document
    {
        public MemoryStream Bytes { get; set; }
    }

    public class S3Object
    {
        public string Bucket { get; set; }
        public string Name { get; set; }
    }

    public class DocumentLocation
    {
        public S3Object S3Object { get; set; }
    }

    /// <summary>
    /// A response's text is its JSON.
    /// </summary>
    public abstract class TextractResponse
    {
        /// <summary>
        /// This stub serializes the response to JSON here; the SDK's response classes derive from
        /// AmazonWebServiceResponse and do not override ToString this way.
        /// </summary>
        public override string ToString()
        {
            return System.Text.Json.JsonSerializer.Serialize(this, GetType());
        }
    }

    public class DetectDocumentTextRequest
    {
        public Document Document { get; set; }
    }

    public class DetectDocumentTextResponse : TextractResponse
    {
        public List<Block> Blocks { get; set; } = new List<Block>();
    }

    public class AnalyzeDocumentRequest
    {
        public Document Document { get; set; }
        public List<string> FeatureTypes { get; set; } = new List<string>();
        public QueriesConfig QueriesConfig { get; set; }
    }

    public class AnalyzeDocumentResponse : TextractResponse
    {
        public List<Block> Blocks { get; set; } = new List<Block>();
    }

    public class AnalyzeExpenseRequest
    {
        public Document Document { get; set; }
    }

    public class AnalyzeExpenseResponse : TextractResponse
    {
        public List<ExpenseDocument> ExpenseDocuments { get; set; } = new List<ExpenseDocument>();
    }

    public class StartDocumentTextDetectionRequest
    {
        public DocumentLocation DocumentLocation { get; set; }
    }

    public class StartDocumentAnalysisRequest
    {
        public DocumentLocation DocumentLocation { get; set; }
        public List<string> FeatureTypes { get; set; } = new List<string>();
        public QueriesConfig QueriesConfig { get; set; }
    }

    public class StartExpenseAnalysisRequest
    {
        public DocumentLocation DocumentLocation { get; set; }
    }

    /// <summary>
    /// The SDK has one response class per start call, such as StartDocumentTextDetectionResponse,
    /// and no shared StartJobResponse or GetJobRequest base.
    /// </summary>
    public class StartJobResponse : TextractResponse
    {
        public string JobId { get; set; }
    }

    public class GetJobRequest
    {
        public string JobId { get; set; }
        public string NextToken { get; set; }
    }

    public class GetDocumentTextDetectionRequest : GetJobRequest { }

    public class GetDocumentAnalysisRequest : GetJobRequest { }

    public class GetExpenseAnalysisRequest : GetJobRequest { }

    /// <summary>
    /// In the SDK this class derives from AmazonWebServiceResponse, not from the synchronous
    /// response, and also carries JobStatus, which this stub leaves out.
    /// </summary>
    public class GetDocumentTextDetectionResponse : DetectDocumentTextResponse
    {
        public string NextToken { get; set; }
    }

    public class GetDocumentAnalysisResponse : AnalyzeDocumentResponse
    {
        public string NextToken { get; set; }
    }

    public class GetExpenseAnalysisResponse : AnalyzeExpenseResponse
    {
        public string NextToken { get; set; }
    }
}
