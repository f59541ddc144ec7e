namespace ZenriTra.Core.Extraction;

/// <summary>
/// What was kept of a registration record, so that the others of that form can be read from the
/// same place. A list rather than a single page count, because the kept pages need not be a run.
/// </summary>
/// <param name="KeptPages">1-based pages taken into the record.</param>
/// <param name="ExcludedPages">1-based pages NOT taken (a lease, a map, registry cards, and
/// pages that came after).</param>
/// <param name="FieldsOutsideExtent">Values found on those pages and refused as records — the
/// whole reason the extent has to be remembered rather than redone per file.</param>
public sealed record RecordExtentDecision(
    IReadOnlyList<int> KeptPages,
    IReadOnlyList<int> ExcludedPages,
    IReadOnlyList<string> FieldsOutsideExtent);
