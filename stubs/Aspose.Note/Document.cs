// Stand-in for Aspose.Note (a paid library, not available here; nothing served reads OneNote
// files). It does NOT parse the OneNote format: GetText only returns the readable UTF-16LE text
// runs found in the file's bytes (runs of 4+ printable characters, one per line), and
// GetChildNodes finds no nodes, so no attachments are ever returned.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Aspose.Note
{
    public class Document
    {
        private readonly byte[] bytes;

        // Reads the whole stream from its start.
        public Document(Stream stream)
        {
            if (stream.CanSeek) stream.Position = 0;
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            bytes = ms.ToArray();
        }

        public string GetText()
        {
            var runs = new List<string>();
            int i = 0;
            while (i + 1 < bytes.Length)
            {
                var run = new StringBuilder();
                int j = i;
                for (char c; j + 1 < bytes.Length && IsReadable(c = (char)(bytes[j] | (bytes[j + 1] << 8))); j += 2) run.Append(c);
                if (run.Length < 4) { i++; continue; }   // too short: try again one byte on
                string s = run.ToString().Trim();
                if (s.Length >= 4) runs.Add(s);
                i = j;
            }
            return string.Join("\n", runs);
        }

        // Printable Latin, Greek and Cyrillic characters and common punctuation (dashes, quotes, bullet).
        private static bool IsReadable(char c)
        {
            return c == '\t' || (c >= 0x20 && c < 0x7F) || (c >= 0xA0 && c < 0x300) || (c >= 0x370 && c < 0x530) || (c >= 0x2010 && c <= 0x2027);
        }

        public List<T> GetChildNodes<T>() { return new List<T>(); }
    }

    public class AttachedFile
    {
        public string Extension { get; }
        public byte[] Bytes { get; }
    }
}
