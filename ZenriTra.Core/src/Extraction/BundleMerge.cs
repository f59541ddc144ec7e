using ZenriTra.Core.Schema;

namespace ZenriTra.Core.Extraction;

/// <summary>
/// Two documents, read as one file.
/// </summary>
public static class BundleMerge
{
    /// <summary>Joins <c>FormFamily</c> when BOTH parts contributed: the file IS both documents.</summary>
    public const string FamilyJoin = " + ";

    /// <summary>
    /// The registration record supplies every field it carries; the signed agreement supplies every
    /// field the record leaves missing or blank, and the payments when the record holds none.
    /// Field-by-field, because the two halves may overlap and disagree on a face value.
    /// </summary>
    /// <remarks>
    /// The record keeps its own when both name it. What stops that being a quiet pick is <c>RF23</c>:
    /// whoever takes it is named in it.
    /// </remarks>
    public static DocumentResult Union(
        DocumentResult record, DocumentResult agreement,
        IReadOnlyList<int> recordPages, IReadOnlyList<int> agreementPages,
        IReadOnlyList<int> unreadPages)
    {
        var fields = new List<ExtractedField>(record.Fields);
        // Names the record fills with a non-blank value; the agreement can never override these.
        var present = record.Fields.Where(f => !string.IsNullOrWhiteSpace(f.Value)).Select(f => f.Name).ToHashSet(StringComparer.Ordinal);
        // Names the record carries as blanks, which an agreement value replaces rather than sits
        // beside.
        var named = record.Fields.Select(f => f.Name).ToHashSet(StringComparer.Ordinal); // empties included
        var filled = new List<string>();
        foreach (var f in agreement.Fields)
        {
            if (string.IsNullOrWhiteSpace(f.Value) || present.Contains(f.Name)) { continue; }
            if (named.Contains(f.Name))
            {
                // An empty of this name came from the record: ours takes its place,
                // since "no rate found" must not outlive its page.
                fields.RemoveAll(x => string.Equals(x.Name, f.Name, StringComparison.Ordinal));
            }
            fields.Add(f);
            present.Add(f.Name);
            named.Add(f.Name);
            filled.Add(f.Name);
        }

        // The agreement's schedule is taken only when the record has no payments at all; the two
        // are never mixed.
        var payments = record.Payments;
        var paymentsFromAgreement = false;
        if (payments.Count == 0 && agreement.Payments.Count > 0)
        {
            payments = agreement.Payments;
            paymentsFromAgreement = true;
        }

        // The family shows both halves only when the agreement actually contributed something.
        var family = (filled.Count > 0 || paymentsFromAgreement) && record.FormFamily != null && agreement.FormFamily != null
            ? record.FormFamily + FamilyJoin + agreement.FormFamily
            : record.FormFamily;
        // Any earlier RF23 is dropped first, so merging leaves exactly one source notice.
        var flags = record.RedFlags.Where(f => f.Code != "RF23")
            .Append(SourceNotice(record, agreement, recordPages, agreementPages, unreadPages, filled, paymentsFromAgreement))
            .ToList();

        return record with { FormFamily = family, Fields = fields, RedFlags = flags, Payments = payments };
    }

    /// <remarks>
    /// The union is allowed to be right on the value and still be a guess: nothing on the record
    /// says why a blank one turned up filled, so say where each value came from.
    /// </remarks>
    static RedFlag SourceNotice(
        DocumentResult record, DocumentResult agreement,
        IReadOnlyList<int> recordPages, IReadOnlyList<int> agreementPages,
        IReadOnlyList<int> unreadPages, IReadOnlyList<string> filled, bool paymentsFromAgreement)
    {
        var used = filled.ToList();
        if (paymentsFromAgreement) { used.Add("the payment schedule"); }
        var taken = used.Count == 0
            ? "Nothing was taken from the agreement: the registration record carried every field."
            : "Taken from the agreement rather than the record: "
              + string.Join(", ", used) + ". Check those against the agreement half, not the record.";

        var unread = unreadPages.Count == 0
            ? ""
            : $" Pages {Join(unreadPages)} belong to neither and were NOT read.";

        return new RedFlag(
            "RF23",
            $"This file holds two documents. Pages {Join(recordPages)} were read as the registration " +
            $"record ('{record.FormFamily}') and pages {Join(agreementPages)} as the signed agreement " +
            $"('{agreement.FormFamily}'). The record supplies every field it carries. {taken}{unread}",
            filled.FirstOrDefault());
    }

    /// <summary>"1-2, 5, 7-8", so a sentence can carry it.</summary>
    public static string Join(IReadOnlyList<int> pages)
    {
        if (pages.Count == 0) { return "(none)"; }
        // Duplicates are dropped and pages sorted, so [5, 1, 2, 2, 7, 8] reads "1-2, 5, 7-8".
        var sorted = pages.Distinct().OrderBy(p => p).ToList();
        var runs = new List<string>();
        int start = sorted[0], end = sorted[0];
        foreach (var p in sorted.Skip(1))
        {
            if (p == end + 1) { end = p; continue; }
            runs.Add(start == end ? $"{start}" : $"{start}-{end}");
            start = end = p;
        }
        runs.Add(start == end ? $"{start}" : $"{start}-{end}");
        return string.Join(", ", runs);
    }
}
