using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenriTra.Core.Ingestion;

/// <summary>
/// Rebuilds a cross-reference table by scanning the file, and nothing else.
///
/// Nothing here reads a dictionary. It looks for "N G obj", gathers every occurrence, and wherever a
/// number appears twice keeps the LATER one. The new table and trailer are appended after the
/// original bytes; nothing is decoded.
/// </summary>
internal static class PdfXrefRepair
{
    static readonly Encoding Latin1 = Encoding.Latin1;

    /// <summary>
    /// The lookbehind stops "12 0 obj" from matching inside a longer number such as "312 0 obj";
    /// object numbers run to ten digits and generations to five.
    /// </summary>
    static readonly Regex ObjHeader = new(
        @"(?<![0-9])(\d{1,10})[ \t\r\n\f\0]+(\d{1,5})[ \t\r\n\f\0]+obj\b", RegexOptions.CultureInvariant);

    static readonly Regex Catalog = new(@"/Type\s*/Catalog\b", RegexOptions.CultureInvariant);
    static readonly Regex TrailerRoot = new(@"/Root\s+(\d+)\s+(\d+)\s+R", RegexOptions.CultureInvariant);
    static readonly Regex TrailerInfo = new(@"/Info\s+(\d+)\s+(\d+)\s+R", RegexOptions.CultureInvariant);

    /// <returns>The repaired bytes, or null when there is not enough to repair.</returns>
    public static byte[]? Rebuild(byte[] pdf)
    {
        // Latin-1 maps every byte to exactly one char, so a string index is also a byte offset in
        // the file.
        var file = Latin1.GetString(pdf);

        // A header at the start or somewhere in the first 1 KB; without one this is not a PDF to rebuild.
        if (!file.StartsWith("%PDF-", StringComparison.Ordinal) &&
            file.IndexOf("%PDF-", 0, Math.Min(file.Length, 1024), StringComparison.Ordinal) < 0)
        { return null; }

        // An encrypted file would open as garbage with no error; do not rebuild it blind.
        if (file.Contains("/Encrypt", StringComparison.Ordinal)) { return null; }

        // Every occurrence, and of a recurring number the later wins. Each block runs from its header
        // to the next "endobj" we can find; the offset is the whole match, header included.
        var offsets = new SortedDictionary<int, (long Offset, int Generation)>();
        int? catalog = null;
        var i = 0;
        while (i < file.Length)
        {
            var header = ObjHeader.Match(file, i);
            if (!header.Success) { break; }

            // Ten digits can exceed int.MaxValue, in which case int.Parse throws OverflowException
            // out of Rebuild.
            var number = int.Parse(header.Groups[1].Value, CultureInfo.InvariantCulture);
            var generation = int.Parse(header.Groups[2].Value, CultureInfo.InvariantCulture);
            var bodyStart = header.Index + header.Length;

            var end = file.IndexOf("endobj", bodyStart, StringComparison.Ordinal);

            // A stream may hold anything, "endobj" included: when "stream" comes first, the body
            // stops there and the object ends at the first "endobj" after "endstream".
            int streamStart = IndexOfKeyword(file, "stream", bodyStart);
            string body;
            if (streamStart >= 0 && (end < 0 || streamStart < end))
            {
                body = file[bodyStart..streamStart];
                var streamEnd = file.IndexOf("endstream", streamStart + 6, StringComparison.Ordinal);
                end = streamEnd < 0 ? -1 : file.IndexOf("endobj", streamEnd, StringComparison.Ordinal);
            }
            else
            {
                body = end < 0 ? file[bodyStart..] : file[bodyStart..end];
            }

            // Object 0 is the head of the free list and is written separately, so it is never
            // recorded.
            if (number > 0)
            {
                // A later header for the same number overwrites the earlier one, matching how
                // incremental updates supersede objects.
                offsets[number] = (header.Index, generation);
                if (Catalog.IsMatch(body)) { catalog = number; }
            }

            // Without a closing "endobj" the rest of the file cannot be split further, so scanning
            // stops after recording this object.
            if (end < 0) { break; }
            i = end + "endobj".Length;
        }

        if (offsets.Count == 0) { return null; }

        // A trailer's own /Root and /Info are kept when they name an object that was found;
        // otherwise the root is the catalog the scan saw last.
        int? root = null, info = null;
        // Only the last trailer is read, the one an incremental update would have appended most
        // recently.
        var trailer = file.LastIndexOf("trailer", StringComparison.Ordinal);
        if (trailer >= 0)
        {
            var t = file[trailer..];
            var r = TrailerRoot.Match(t);
            if (r.Success && offsets.ContainsKey(int.Parse(r.Groups[1].Value, CultureInfo.InvariantCulture)))
            { root = int.Parse(r.Groups[1].Value, CultureInfo.InvariantCulture); }
            var ii = TrailerInfo.Match(t);
            if (ii.Success && offsets.ContainsKey(int.Parse(ii.Groups[1].Value, CultureInfo.InvariantCulture)))
            { info = int.Parse(ii.Groups[1].Value, CultureInfo.InvariantCulture); }
        }

        // A trailer /Root naming an object that was never found is ignored in favour of the
        // scanned catalog.
        root ??= catalog;
        if (root is null) { return null; }

        // Size must cover the highest number, which is seldom the header of the last body we saw.
        var size = offsets.Keys.Max() + 1;

        var tail = new StringBuilder();
        tail.Append('\n');
        // The tail starts with a newline, so the "xref" keyword sits one byte past the end of the
        // original bytes.
        var xrefPosition = pdf.Length + 1L;
        tail.Append("xref\n0 ").Append(size.ToString(CultureInfo.InvariantCulture)).Append('\n');
        // Each entry is exactly 20 bytes, hence CR LF after the 18 visible characters.
        tail.Append("0000000000 65535 f\r\n");
        for (var n = 1; n < size; n++)
        {
            if (offsets.TryGetValue(n, out var o))
            { tail.Append(o.Offset.ToString("D10", CultureInfo.InvariantCulture)).Append(' ')
                  .Append(o.Generation.ToString("D5", CultureInfo.InvariantCulture)).Append(" n\r\n"); }
            else
            { tail.Append("0000000000 00000 f\r\n"); }
        }

        tail.Append("trailer\n<< /Size ").Append(size.ToString(CultureInfo.InvariantCulture))
            .Append(" /Root ").Append(root.Value.ToString(CultureInfo.InvariantCulture)).Append(' ')
            .Append(offsets[root.Value].Generation.ToString(CultureInfo.InvariantCulture)).Append(" R");
        if (info.HasValue)
        {
            tail.Append(" /Info ").Append(info.Value.ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(offsets[info.Value].Generation.ToString(CultureInfo.InvariantCulture)).Append(" R");
        }

        tail.Append(" >>\nstartxref\n").Append(xrefPosition.ToString(CultureInfo.InvariantCulture)).Append("\n%%EOF\n");

        var tailBytes = Latin1.GetBytes(tail.ToString());
        var result = new byte[pdf.Length + tailBytes.Length];
        Buffer.BlockCopy(pdf, 0, result, 0, pdf.Length);
        Buffer.BlockCopy(tailBytes, 0, result, pdf.Length, tailBytes.Length);
        return result;
    }

    // The first occurrence of the word that is not the tail of an "end..." keyword.
    static int IndexOfKeyword(string s, string word, int from)
    {
        var i = from;
        while ((i = s.IndexOf(word, i, StringComparison.Ordinal)) >= 0)
        {
            // Skips the "stream" inside "endstream" so a stray closing keyword is not taken for a
            // stream start.
            if (i < 3 || string.CompareOrdinal(s, i - 3, "end", 0, 3) != 0) { return i; }
            i += word.Length;
        }
        return -1;
    }
}
