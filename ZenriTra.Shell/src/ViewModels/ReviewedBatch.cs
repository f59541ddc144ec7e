using ZenriTra.Core;
using ZenriTra.Core.KeyDates;

namespace ZenriTra.Shell.ViewModels;

/// <summary>
/// The records the interface is showing at the moment it was shown: the
/// documents, the results they gave, and which fields count as confirmed.
/// </summary>
public sealed record ReviewedBatch(
    IReadOnlyList<DocumentViewModel> Documents,
    IReadOnlyList<DocumentResult> Results,
    KeyDateConfirmation Confirmation)
{
    public static ReviewedBatch Of(IEnumerable<DocumentViewModel> processed)
    {
        var docs = processed.ToList();

        // ReferenceEquals — never structural. Two fields can be value-equal
        // while being different records, and the review is of one record.
        var confirmed = new HashSet<ExtractedField>(ReferenceEqualityComparer.Instance);

        var results = docs.Select(d => d.ToResult(confirmed)).ToList();

        var confirmation = new KeyDateConfirmation(
            f => confirmed.Contains(f),
            KeyDateConfirmation.Default.Payment);

        return new ReviewedBatch(docs, results, confirmation);
    }
}
