namespace ZenriTra.Core.Extraction;

public static class RecordExtent
{
    /// The file-wide fields that do not carry their page. They are filled by
    /// policy, so there is no per-value page to find, and a locator that measured
    /// them would invent convergence out of a constant.
    public static readonly IReadOnlyList<string> DerivedFields = ["currency"];

    /// <summary>
    /// What the lease spends, by page, as one contiguous run.
    ///
    /// Returns null when the evidence is not sufficiently narrow to decide.
    /// </summary>
    public static RecordExtentDecision? Decide(IReadOnlyDictionary<string, int> fieldPages)
    {
        // RecordExtent measures the lease's own pages, so it decides only what
        // the file records. Fields filled by policy carry no page.
        var pages = fieldPages
            .Where(kv => !DerivedFields.Contains(kv.Key))
            .ToDictionary(kv => kv.Key, kv => kv.Value);

        // Pages are deduplicated and ordered so each gap is measured between neighbouring pages,
        // not between fields.
        var used = pages.Values.Distinct().OrderBy(p => p).ToList();
        // With fewer than two distinct pages there is no gap to split at, so nothing is decided.
        if (used.Count < 2) return null;

        // Each gap is the number of pages skipped between two neighbouring used
        // pages, paired with the position of the lower one. The run is split
        // only at a single widest gap of at least one page; a tie leaves
        // nothing decided. The side that holds more fields is kept.
        var gaps = Enumerable.Range(0, used.Count - 1)
            .Select(i => (used[i + 1] - used[i] - 1, i))
            .ToList();
        // The gap list is never empty here because at least two pages remain.
        var widest = gaps.Max(g => g.Item1);
        if (widest < 1) return null;
        if (gaps.Count(g => g.Item1 == widest) > 1) return null;

        // Only one gap has the widest size here, so First picks the single cut.
        var cut = gaps.First(g => g.Item1 == widest).Item2;
        var beneath = used.Take(cut + 1).ToHashSet();
        var above = used.Skip(cut + 1).ToHashSet();
        // Counts are of fields, not pages: pages 3, 3, 4 and 9 give 3 beneath and 1 above.
        var carried = pages.Values.Count(beneath.Contains);
        var shed = pages.Values.Count(above.Contains);
        // A tie in field count keeps the lower pages.
        var keep = carried >= shed ? beneath : above;

        var rejected = pages
            .Where(kv => !keep.Contains(kv.Value))
            .OrderBy(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => kv.Key).ToList();

        // A cut that rejects no field would change nothing, so no decision is returned.
        if (rejected.Count == 0) return null;

        return new RecordExtentDecision(
            keep.OrderBy(p => p).ToList(),
            used.Where(p => !keep.Contains(p)).OrderBy(p => p).ToList(),
            rejected);
    }
}
