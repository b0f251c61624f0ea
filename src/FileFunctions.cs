using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Simple.FileFunctions
{
    public enum DiagLevel { Warn, Verbose, Debug }

    /// <summary>
    /// Log messages go to the trace listeners, which App.config may name.
    /// </summary>
    public static class Diag
    {
        public static void Write(string message, DiagLevel level)
        {
            Trace.WriteLine(message, level.ToString());
        }

        public static void Verbose(string message)
        {
            Write(message, DiagLevel.Verbose);
        }

        public static void Warn(string message)
        {
            Write(message, DiagLevel.Warn);
        }
    }

    public static class ExceptionExtensions
    {
        /// <summary>
        /// The message followed by those of the inner exceptions.
        /// </summary>
        public static string ExMessage(this Exception ex)
        {
            var message = ex.Message;
            for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                message += " " + inner.Message;
            return message;
        }
    }

    public static class Files
    {
        /// <summary>
        /// A new file name with the extension ext in the company subfolder of the temp folder.
        /// </summary>
        public static string TempFileExt(string ext, string company)
        {
            var folder = Path.Combine(Path.GetTempPath(), company);
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, Guid.NewGuid().ToString("N") + "." + ext.TrimStart('.'));
        }

        public static void Delete(string fileName, bool ignoreErrors)
        {
            Delete(fileName, ignoreErrors, false, 0);
        }

        /// <summary>
        /// Removes the file if it is there. A failed delete is tried once more after retryDelay
        /// milliseconds, then logged when warn is set, and thrown only when ignoreErrors is not.
        /// </summary>
        public static void Delete(string fileName, bool ignoreErrors, bool warn, int retryDelay)
        {
            try
            {
                if (!File.Exists(fileName))
                    return;
                try
                {
                    File.Delete(fileName);
                }
                catch (IOException) when (retryDelay > 0)
                {
                    Thread.Sleep(retryDelay);
                    File.Delete(fileName);
                }
            }
            catch (Exception ex)
            {
                if (warn)
                    Diag.Warn("Could not delete " + fileName + ": " + ex.ExMessage());
                if (!ignoreErrors)
                    throw;
            }
        }
    }

    /// <summary>
    /// File kinds by extension, since destinations do not exist yet.
    /// </summary>
    public static class FileTypes
    {
        public static bool IsPDF(string fileName)
        {
            return GetFileExtension(fileName).Equals("pdf", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsTIFF(string fileName)
        {
            var ext = GetFileExtension(fileName);
            return ext.Equals("tif", StringComparison.OrdinalIgnoreCase) || ext.Equals("tiff", StringComparison.OrdinalIgnoreCase);
        }

        public static string SetType(string fileName, string ext)
        {
            return Path.ChangeExtension(fileName, ext);
        }

        public static string GetFileExtension(string fileName)
        {
            return Path.GetExtension(fileName).TrimStart('.');
        }
    }

    public static class TextFiles
    {
        public static void WriteAllTextFlush(string fileName, string text)
        {
            WriteAllTextFlush(fileName, text, new UTF8Encoding(false));
        }

        public static void WriteAllTextFlush(string fileName, string text, Encoding encoding)
        {
            using (var stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            using (var writer = new StreamWriter(stream, encoding))
            {
                writer.Write(text);
                writer.Flush();
                stream.Flush(true);
            }
        }

        /// <summary>
        /// Appends the text of source to dest in encoding (UTF-8 when null). With detectEncoding
        /// the source's byte order mark tells how it is read, so pages written as UTF-16 join one
        /// clean file.
        /// </summary>
        public static void AppendTextFiles(string source, string dest, Encoding encoding, bool detectEncoding)
        {
            string text;
            using (var reader = new StreamReader(source, Encoding.UTF8, detectEncoding))
                text = reader.ReadToEnd();
            using (var writer = new StreamWriter(dest, true, encoding ?? new UTF8Encoding(false)))
                writer.Write(text);
        }
    }
}
