/*
 * Turns one extracted document into the key dates of one contract: start and end dates read from
 * fields, a notice-by date derived from the end date and the notice days, and one date for each
 * payment row with a readable due date. Each date records whether it counts as confirmed, as
 * decided by a KeyDateConfirmation. ForBatch runs For over many documents and merges the results
 * into one sorted list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ZenriTra.Core.KeyDates;

/// <summary>
/// The notice date is a plain <c>end_date - renewal_notice_days</c>. All arithmetic is on
/// <see cref="DateOnly"/>; nothing in here reads the wall clock or the timezone.
/// </summary>
public static class KeyDateCalculator
{
    /// <summary>
    /// Dates whose text does not parse are left out instead of failing. When no notice-by date can
    /// be made, the returned NoNoticeDate says why; otherwise it stays None.
    /// </summary>
    public static ContractKeyDates For(DocumentResult doc, string contractId, KeyDateConfirmation? confirm = null)
    {
        confirm ??= KeyDateConfirmation.Default;
        // A non-empty registration_number gives the reference; otherwise the source file name
        // without its extension is used.
        string reference = ReferenceOf(doc);
        var dates = new List<KeyDate>();

        // Adds a plain, non-calculated date for one field; a missing field or a value not in
        // yyyy-MM-dd form adds nothing.
        void FromField(string name, KeyDateKind kind)
        {
            var f = doc.Field(name);
            if (f is null || !TryDate(f.Value, out var d)) return;
            dates.Add(new KeyDate(contractId, reference, doc.SourceFile, kind, d,
                confirm.Field(f), false, new[] { name }, Provenance: f.Provenance));
        }
        FromField("start_date", KeyDateKind.Start);
        FromField("end_date", KeyDateKind.End);

        var noNotice = NoNoticeDateReason.None;
        var end = doc.Field("end_date");
        var days = doc.Field("renewal_notice_days");

        // An end date that is absent or empty gives NoEndDate; one that is there but does not read
        // as a date gives EndDateUnreadable.
        if (end is null || !TryDate(end.Value, out var endDate))
            noNotice = string.IsNullOrWhiteSpace(end?.Value) ? NoNoticeDateReason.NoEndDate : NoNoticeDateReason.EndDateUnreadable;
        else if (days is null || string.IsNullOrWhiteSpace(days.Value))
            noNotice = NoNoticeDateReason.NoNoticeDays;
        else if (!TryWholeDays(days.Value, out var n))
            noNotice = NoNoticeDateReason.NoticeDaysUnreadable;
        else
        {
            // The notice-by date is confirmed only when both input fields are confirmed, and its
            // provenance comes from the end date. For example, an end date on the 31st with 10
            // notice days gives a notice-by date on the 21st of the same month.
            dates.Add(new KeyDate(contractId, reference, doc.SourceFile, KeyDateKind.NoticeBy, endDate.AddDays(-n),
                confirm.Field(end) && confirm.Field(days), true, new[] { "end_date", "renewal_notice_days" },
                EndDate: endDate, NoticeDays: n, Provenance: end.Provenance));
        }

        foreach (var p in doc.Payments)
        {
            // A payment whose due date does not parse is skipped without any reason being
            // recorded.
            if (!TryDate(p.DueDate, out var d)) continue;
            dates.Add(new KeyDate(contractId, reference, doc.SourceFile, KeyDateKind.PaymentDue, d,
                confirm.Payment(p), false, Inputs: new[] { "due_date" }, PaymentSequence: p.Sequence));
        }

        // Dates on the same day are ordered by the enum order of their kind, then by payment
        // sequence, with a missing sequence sorting as 0.
        var ordered = dates.OrderBy(d => d.Date).ThenBy(d => d.Kind).ThenBy(d => d.PaymentSequence ?? 0).ToList();
        return new ContractKeyDates(contractId, reference, ordered, noNotice);
    }

    /// <summary>
    /// Contract ids come from each document's position in the list: the first is C0001 and the
    /// tenth is C0010. Dates on the same day are ordered by contract id with ordinal comparison,
    /// then by kind and sequence.
    /// </summary>
    public static IReadOnlyList<KeyDate> ForBatch(IReadOnlyList<DocumentResult> results, KeyDateConfirmation? confirm = null) =>
        results.Select((doc, i) => For(doc, $"C{i + 1:D4}", confirm))
               .SelectMany(c => c.Dates)
               .OrderBy(d => d.Date).ThenBy(d => d.ContractId, StringComparer.Ordinal)
               .ThenBy(d => d.Kind).ThenBy(d => d.PaymentSequence ?? 0)
               .ToList();

    static string ReferenceOf(DocumentResult doc) =>
        doc.Field("registration_number")?.Value is { Length: > 0 } r ? r : Path.GetFileNameWithoutExtension(doc.SourceFile);

    /// <summary>
    /// Only the exact yyyy-MM-dd form is accepted, so text with a time part or any other layout
    /// fails.
    /// </summary>
    static bool TryDate(string iso, out DateOnly d) =>
        DateOnly.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);

    static bool TryWholeDays(string raw, out int days)
    {
        days = 0;
        // Invariant culture with NumberStyles.Number accepts forms such as " 30 ", "30.0" or
        // "1,000".
        if (!decimal.TryParse(raw.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d)) return false;
        // Only whole numbers from 1 to 3650 pass: "30.0" gives 30, while "30.5", "0" and "3651"
        // are rejected.
        if (d <= 0 || d != decimal.Truncate(d) || d > 3650) return false;
        days = (int)d;
        return true;
    }
}
