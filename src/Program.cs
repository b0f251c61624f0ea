/*
 * Parses a verb, file paths, flags and ALIAS=QUESTION pairs from the command line, checks the file
 * count the verb needs, then hands the work to one SimpleTextract call and turns the outcome into
 * an exit code. A bucket given on the command line is stored on SimpleTextract before that call.
 * Any exception is written to standard error with its inner messages appended.
 */
using Simple.FileFunctions;
using Simple.OCRLlm;
using System;
using System.Collections.Generic;

namespace Simple.OCRProcess
{
    public static class Program
    {
        private const string Usage = "Usage: Simple.OCRProcess.exe text|form|invoice|queries|geometry SOURCE [DEST] [--tables] [--bucket BUCKET[/FOLDER]] [ALIAS=QUESTION ...]";

        public static int Main(string[] args)
        {
            var verb = args.Length > 0 ? args[0] : string.Empty;
            var files = new List<string>();
            var queries = new List<CloudOcrQuery>();
            var tables = false;
            string bucket = null;
            // Flags may stand anywhere after the verb; --bucket takes the next argument, and when
            // it is the last argument it falls through and is added to the file list instead.
            for (var x = 1; x < args.Length; x++)
            {
                if (args[x] == "--tables")
                    tables = true;
                else if (args[x] == "--bucket" && x + 1 < args.Length)
                    bucket = args[++x];
                else if (verb == "queries" && files.Count == 2 && args[x].IndexOf('=') > 0)
                {
                    // The text splits at its first '=', so "Total=What is the total?" gives alias
                    // "Total" and question "What is the total?". Pairs are taken only after both
                    // files are read; an argument starting with '=' is counted as a file, which
                    // makes the file count invalid.
                    var loc = args[x].IndexOf('=');
                    queries.Add(new CloudOcrQuery { Alias = args[x].Substring(0, loc), Question = args[x].Substring(loc + 1) });
                }
                else
                    files.Add(args[x]);
            }

            // geometry takes a source alone, every other verb a source and a dest.
            var valid = verb == "geometry" ? files.Count == 1
                : Array.IndexOf(new[] { "text", "form", "invoice", "queries" }, verb) >= 0 && files.Count == 2;
            if (!valid)
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }

            try
            {
                if (bucket != null)
                    SimpleTextract.AWSBucket = bucket;
                switch (verb)
                {
                    case "text":
                        SimpleTextract.TextractFile(files[0], files[1], "", tables);
                        break;
                    case "form":
                        SimpleTextract.TextractForm(files[0], files[1], tables);
                        break;
                    case "invoice":
                        SimpleTextract.TextractInvoice(files[0], files[1]);
                        break;
                    case "queries":
                        SimpleTextract.TextractQueries(files[0], files[1], queries);
                        break;
                    case "geometry":
                        Console.WriteLine(SimpleTextract.GetLineGeometryJson(files[0]));
                        break;
                }
                // 0 only when the call returned; 1 is used both for bad usage and for a failed
                // run.
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ExMessage());
                return 1;
            }
        }

        public static void WriteLog(string message, DiagLevel level)
        {
            Diag.Write(message, level);
        }
    }
}
