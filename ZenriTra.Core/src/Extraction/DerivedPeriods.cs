using System.Globalization;
using ZenriTra.Core.Schema;

namespace ZenriTra.Core.Extraction;

/// <summary>
/// Derived cover periods for rent rows.
///
/// A rent line is due ON a date and covers the term up to the next one. A blank start is the due
/// date; a blank end is the day before the next rent falls due, or the contract's end for the last.
/// Only blanks are filled, and a row filled this way is marked as derived.
/// </summary>
public static class DerivedPeriods
{
    /// <param name="contractEndDate">ISO date the term ends, or null when unstated.</param>
    /// <returns>The payments with blank rent periods filled in; everything else untouched.</returns>
    public static IReadOnlyList<PaymentRow> Fill(IReadOnlyList<PaymentRow> payments, string? contractEndDate)
    {
        // ISO dates sort correctly as ordinal strings; rent rows without a due date are neither
        // filled nor used as a following date.
        var rents = payments.Where(p => ChargeTypes.IsRent(p.ChargeType) && p.DueDate != null)
                            .OrderBy(p => p.DueDate!, StringComparer.Ordinal)
                            .ToList();
        if (rents.Count == 0) { return payments; }

        var blankFrom = new Dictionary<int, string>();   // Sequence → ISO date
        var blankTo = new Dictionary<int, string>();
        for (var i = 0; i < rents.Count; i++)
        {
            var row = rents[i];
            if (row.CoveredFrom == null) { blankFrom[row.Sequence] = row.DueDate!; }
            // A stated end is kept as it is, while a blank start is still filled.
            if (row.CoveredTo != null) { continue; }
            // A rent runs to the day before the next later due date, so rows due on the same day
            // share their end. The last rent runs to the contract end; with none stated its end
            // stays blank.
            var next = rents.Skip(i + 1).FirstOrDefault(r => string.CompareOrdinal(r.DueDate, row.DueDate) > 0);
            var end = next is not null ? DayBefore(next.DueDate!) : contractEndDate;
            if (end != null) { blankTo[row.Sequence] = end; }
        }
        // When nothing is blank the same list instance is returned unchanged.
        if (blankFrom.Count == 0 && blankTo.Count == 0) { return payments; }

        return payments.Select(p =>
        {
            var filledFrom = blankFrom.TryGetValue(p.Sequence, out var from);
            var filledTo = blankTo.TryGetValue(p.Sequence, out var to);
            if (!filledFrom && !filledTo) { return p; }
            return p with
            {
                CoveredFrom = filledFrom ? from : p.CoveredFrom,
                CoveredTo = filledTo ? to : p.CoveredTo,
                CoveredPeriodDerived = true,
            };
        }).ToList();
    }

    static string DayBefore(string iso)
    {
        // A due date not in yyyy-MM-dd form throws FormatException here.
        var d = DateTime.ParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Due 2024-03-01 followed by a due date of 2024-04-01 gives a cover end of 2024-03-31.
        return d.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
