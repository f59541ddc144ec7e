/*
 * Writes key dates as iCalendar text: a fixed calendar header, then one all-day event for each
 * confirmed date, then the footer. Every line passes through Fold and ends with CRLF, and free
 * text passes through Escape. Title and Basis build each event's summary and description from
 * label formats, and Uid gives each event an id hashed from its source file, reference, kind and
 * payment sequence. Write builds the same text and saves it to a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ZenriTra.Core.Export;

namespace ZenriTra.Core.KeyDates;

/// <summary>
/// Exports confirmed dates as all-day iCalendar events. No reminder is attached.
/// </summary>
public static class KeyDateCalendar
{
    /// <summary>
    /// Every event gets the same DTSTAMP. A stampUtc whose kind is Local or Unspecified is
    /// converted from local time by ToUniversalTime.
    /// </summary>
    public static string Build(IEnumerable<KeyDate> dates, DateTime stampUtc, ExportLabels? labels = null)
    {
        labels ??= ExportLabels.English;

        var stamp = stampUtc.ToUniversalTime().ToString(
            "yyyyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture);

        var sb = new StringBuilder();
        void Line(string s) => sb.Append(Fold(s)).Append("\r\n");

        Line("BEGIN:VCALENDAR");
        Line("VERSION:2.0");
        Line("PRODID:-//Example Works//ZenriTra//EN");
        Line("CALSCALE:GREGORIAN");
        Line("METHOD:PUBLISH");

        // Unconfirmed dates are dropped here, so callers can pass the full list.
        foreach (var d in dates.Where(d => d.IsConfirmed))
        {
            Line("BEGIN:VEVENT");
            Line("UID:" + Uid(d));
            Line("DTSTAMP:" + stamp);
            Line("DTSTART;VALUE=DATE:" + d.Date.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
            // All-day events use an exclusive end, so DTEND is the day after DTSTART.
            Line("DTEND;VALUE=DATE:" + d.Date.AddDays(1).ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
            Line("SUMMARY:" + Escape(Title(d, labels)));

            var desc = Basis(d, labels);
            // Only calculated dates that have both basis values get a DESCRIPTION line.
            if (desc is not null) Line("DESCRIPTION:" + Escape(desc));

            // TRANSPARENT keeps the events from marking their time as busy.
            Line("TRANSP:TRANSPARENT");
            Line("END:VEVENT");
        }

        Line("END:VCALENDAR");
        return sb.ToString();
    }

    public static void Write(IEnumerable<KeyDate> dates, string path, DateTime stampUtc, ExportLabels? labels = null)
    {
        ExportGuard.EnsureWritable(path);
        // The file is written as UTF-8 without a byte order mark.
        File.WriteAllText(path, Build(dates, stampUtc, labels), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    // SUMMARY names the contract and the kind.
    public static string Title(KeyDate d, ExportLabels labels)
    {
        // Payment dates put their sequence into the payment label, with a missing sequence shown
        // as 0. Other kinds take the label text for the kind.
        var kind = d.Kind == KeyDateKind.PaymentDue
            ? string.Format(System.Globalization.CultureInfo.InvariantCulture, labels.KeyDatePayment, d.PaymentSequence.GetValueOrDefault())
            : labels.KeyDateKind(d.Kind);
        // The title format receives the contract reference as argument 0 and the kind text as
        // argument 1.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, labels.KeyDateTitle, d.ContractReference, kind);
    }

    /// <summary>
    /// A calculated date is described by the end date and notice period it was derived from.
    /// </summary>
    public static string? Basis(KeyDate d, ExportLabels labels) =>
        d.IsCalculated && d.EndDate is { } e && d.NoticeDays is { } n
            ? string.Format(System.Globalization.CultureInfo.InvariantCulture, labels.KeyDateNoticeBasis,
                e.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), n)
            : null;

    // Stable across exports of the same document, contract, kind and payment.
    static string Uid(KeyDate d)
    {
        // The date itself is not part of the key, so a changed date keeps the same UID. For
        // example, the end date of a.pdf with reference R-1 hashes "a.pdf|R-1|end|0".
        var raw = string.Join("|", d.SourceFile, d.ContractReference,
            KeyDateTokens.Of(d.Kind), d.PaymentSequence.GetValueOrDefault().ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Keeps the first 16 bytes of the SHA-256 hash, which gives 32 lowercase hex characters
        // before "@zenritra".
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)), 0, 16).ToLowerInvariant() + "@zenritra";
    }

    // RFC 5545 TEXT: backslash, comma, semicolon and line breaks are escaped.
    internal static string Escape(string s) =>
        s.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")
         .Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");

    // Octet-counted, but never inside a character.
    internal static string Fold(string line)
    {
        // Lines of at most 75 UTF-8 bytes are returned unchanged.
        if (Encoding.UTF8.GetByteCount(line) <= 75) return line;
        var sb = new StringBuilder();
        int width = 0, max = 75;
        // Walking text elements keeps multi-byte and combined characters whole on one line.
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(line);
        while (e.MoveNext())
        {
            var el = e.GetTextElement();
            int n = Encoding.UTF8.GetByteCount(el);
            if (width + n > max)
            {
                sb.Append("\r\n ");
                width = 0;
                // A continuation line begins with a space that counts toward the 75-byte limit, so
                // it holds 74 bytes of content. An 80-byte ASCII line becomes 75 bytes, then a
                // break, a space and the last 5 bytes.
                max = 74;
            }
            sb.Append(el);
            width += n;
        }
        return sb.ToString();
    }
}
