// Stand-in for Chilkat.StringBuilder (Chilkat .NET library, not available here): a text buffer
// with only the members DDCDropBox calls, backed by System.Text.StringBuilder.
using System;

namespace Chilkat
{
    public class StringBuilder
    {
        internal readonly System.Text.StringBuilder Sb = new System.Text.StringBuilder();

        public string GetAsString() { return Sb.ToString(); }

        public bool Contains(string str, bool caseSensitive)
        {
            return Sb.ToString().IndexOf(str ?? "", caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Finds searchAfter, then the next beginMark ("" = right there), and returns the text up to
        // the next endMark. Null when any of them is not found.
        public string GetAfterBetween(string searchAfter, string beginMark, string endMark)
        {
            string s = Sb.ToString();
            int p = s.IndexOf(searchAfter ?? "", StringComparison.Ordinal);
            if (p < 0) return null;
            p += (searchAfter ?? "").Length;
            if (!string.IsNullOrEmpty(beginMark))
            {
                p = s.IndexOf(beginMark, p, StringComparison.Ordinal);
                if (p < 0) return null;
                p += beginMark.Length;
            }
            int e = s.IndexOf(endMark ?? "", p, StringComparison.Ordinal);
            return e < 0 ? null : s.Substring(p, e - p);
        }
    }
}
