using System.Collections.Generic;
using System.Linq;

namespace Simple.OCRLlm
{
    /// <summary>
    /// A question asked of a document; its answer is keyed by Alias and by the question text.
    /// </summary>
    public class CloudOcrQuery
    {
        public string Question { get; set; }
        public string Alias { get; set; }
    }

    public static class CloudOcrQueries
    {
        /// <summary>
        /// The queries in order, in batches of at most max: 40 by 15 gives 15, 15 and 10.
        /// </summary>
        public static List<List<CloudOcrQuery>> Batch(List<CloudOcrQuery> queries, int max)
        {
            var batches = new List<List<CloudOcrQuery>>();
            for (var x = 0; x < queries.Count; x += max)
                batches.Add(queries.Skip(x).Take(max).ToList());
            return batches;
        }
    }
}
