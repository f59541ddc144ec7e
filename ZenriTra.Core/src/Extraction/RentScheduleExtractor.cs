using System.Globalization;
using ZenriTra.Core.Normalization;
using ZenriTra.Core.Schema;
using ZenriTra.Core.Templates;

namespace ZenriTra.Core.Extraction;

/// <summary>
/// Reads the rent schedule a lease states in its own body: each lettered year with
/// its term and its printed annual amount, its lettered total, and the annual total
/// it prints and ties.
/// </summary>
internal static class RentScheduleExtractor
{
    /// <summary>
    /// One year of the schedule: its label, its term and its annual amount.
    /// </summary>
    internal sealed record RentYear(string? PeriodLabel, string? CoveredFrom, string? CoveredTo, string? AnnualAmount, string? AnnualRawText);

    /// <param name="YearsTotal">The per-year amounts added; null where a year is unreadable.</param>
    /// <param name="PrintedTotal">The amount the schedule's own total row states as annual.</param>
    internal sealed record RentScheduleRead(
        IReadOnlyList<RentYear> Years,
        AnnualRentBasis Basis,
        string? YearsTotal,
        string? PrintedTotal);

    internal enum AnnualRentBasis
    {
        /// <summary>One annual amount over every year.</summary>
        Uniform,
        /// <summary>The years state more than one annual amount.</summary>
        Escalates,
        /// <summary>No single figure stands behind the term.</summary>
        Unreadable,
    }

    public static RentScheduleRead? Read(TableSpec spec, IReadOnlyList<TextRow> rows)
    {
        var parsed = TableReader.Read(spec, rows);
        if (parsed == null) return null;

        var years = new List<RentYear>(parsed.Rows.Count);
        foreach (var row in parsed.Rows)
        {
            var c = row.Cells;
            var label = TableReader.Join(c, "period");
            var amount = TableReader.FirstFigure(c, "annual_amount");
            years.Add(new RentYear(
                label.Length > 0 ? label : null,
                Values.Date(TableReader.Join(c, "from_date")),
                Values.Date(TableReader.Join(c, "to_date")),
                Values.Amount(amount),
                amount));
        }

        var amounts = years.Select(y => y.AnnualAmount).ToList();
        // An empty schedule or any year without a readable amount makes the whole basis
        // unreadable, even when the other years agree.
        var basis = amounts.Count == 0 || amounts.Any(a => a == null)
            ? AnnualRentBasis.Unreadable
            : amounts.Distinct().Count() == 1
                ? AnnualRentBasis.Uniform
                : AnnualRentBasis.Escalates;

        string? yearsTotal = null;
        if (basis != AnnualRentBasis.Unreadable)
        {
            // The sum runs only when every amount is non-null, so the null-forgiving parse cannot
            // meet a null.
            var sum = 0m;
            foreach (var a in amounts)
                sum += decimal.Parse(a!, NumberStyles.Number, CultureInfo.InvariantCulture);
            // The format keeps up to four decimals and drops trailing zeros, so 1200.50 plus
            // 1200.50 prints as 2401.
            yearsTotal = sum.ToString("0.####", CultureInfo.InvariantCulture);
        }

        // The printed total is the schedule's statement of what each year comes to,
        // so it is the amount to reconcile against; when it
        // states none, the record rules answer and no confidence is implied.
        var totals = parsed.TerminatorCells;
        // The calculated amount on the total row takes precedence; the annual column is the
        // fallback when it yields no amount.
        var printedTotal = totals == null
            ? null
            : Values.Amount(TableReader.FirstFigure(totals, "calculated_amount"))
              ?? Values.Amount(TableReader.FirstFigure(totals, "annual_amount"));

        if (Environment.GetEnvironmentVariable("ZENRITRA_SCHEDULE_DEBUG") == "1")
        {
            Console.Error.WriteLine(
                $"[rent-schedule] years={years.Count} " +
                $"from={years.Count(y => y.CoveredFrom != null)} " +
                $"to={years.Count(y => y.CoveredTo != null)} " +
                $"annual={years.Count(y => y.AnnualAmount != null)} " +
                $"labelled={years.Count(y => y.PeriodLabel != null)} " +
                $"basis={basis} " +
                $"tie={(yearsTotal != null && printedTotal != null ? (yearsTotal == printedTotal ? "ok" : "BREAK") : "n/a")}");
        }

        return new RentScheduleRead(years, basis, yearsTotal, printedTotal);
    }

    /// <summary>
    /// The figures the record carries as the annual amount: both, or neither.
    /// </summary>
    /// <remarks>
    /// Only a uniform schedule has one amount to quote; the first year's amount
    /// and its raw text ride together or not at all.
    /// </remarks>
    public static (string? Amount, string? RawText) AnnualRent(RentScheduleRead read)
    {
        // Years[0] is reachable because a uniform basis requires at least one year.
        return read.Basis == AnnualRentBasis.Uniform
            ? (read.Years[0].AnnualAmount, read.Years[0].AnnualRawText)
            : (null, null);
    }

    /// <summary>
    /// Enriches the record's rent rows with the term the schedule states for
    /// their lettered year, where the payment table left it to the reader.
    /// </summary>
    public static IReadOnlyList<PaymentRow> ApplyPeriods(IReadOnlyList<PaymentRow> payments, RentScheduleRead read)
    {
        var byLabel = new Dictionary<string, RentYear?>(StringComparer.OrdinalIgnoreCase);
        // Only years with a label and both dates can lend a term; partial years are never used.
        foreach (var y in read.Years.Where(y => y.PeriodLabel != null && y.CoveredFrom != null && y.CoveredTo != null))
        {
            // Matching is case-insensitive, so "Year A" and "year a" collide and both are dropped
            // as ambiguous.
            if (!byLabel.TryAdd(y.PeriodLabel!, y))
                byLabel[y.PeriodLabel!] = null; // two clauses claim the same lettered year: nothing is decided
        }

        // A label takes the year's dates only where exactly one rent row
        // carries it; rows that share a label are left as read.
        var rentRowsPerLabel = payments
            .Where(p => ChargeTypes.IsRent(p.ChargeType) && p.PeriodLabel != null)
            .GroupBy(p => p.PeriodLabel!, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single().Sequence, StringComparer.OrdinalIgnoreCase);

        // With no uniquely labelled rent row the input list is returned as is rather than copied.
        if (rentRowsPerLabel.Count == 0)
            return payments;

        return payments.Select(p =>
        {
            if (p.PeriodLabel == null
                || !rentRowsPerLabel.TryGetValue(p.PeriodLabel, out var sequence) || sequence != p.Sequence
                || !byLabel.TryGetValue(p.PeriodLabel, out var year) || year == null)
                return p;
            return p with
            {
                CoveredFrom = p.CoveredFrom ?? year.CoveredFrom,
                CoveredTo = p.CoveredTo ?? year.CoveredTo,
            };
        }).ToList();
    }
}
