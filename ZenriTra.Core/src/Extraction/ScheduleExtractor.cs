using System.Globalization;
using ZenriTra.Core.Normalization;
using ZenriTra.Core.Schema;
using ZenriTra.Core.Templates;
using static ZenriTra.Core.Extraction.TableReader;

namespace ZenriTra.Core.Extraction;

/// <summary>
/// Reads the payment schedule from template-OCR rows using the template declaration. This is the
/// declared-column reader plus the closing totals row: its three figures trail the cells as a continuation
/// and are the grand totals. Where no totals row was printed, the grand totals are summed from the payments.
/// </summary>
internal static class ScheduleExtractor
{
    /// <summary>Reads the schedule from template-OCR rows, or null when no table was read.</summary>
    public static ScheduleRead? Read(TableSpec spec, IReadOnlyList<TextRow> rows, ExtractionTier tier)
    {
        TableRead? table = TableReader.Read(spec, rows);
        if (table is null)
        {
            return null;
        }

        var payments = new List<PaymentRow>(table.Rows.Count);
        for (var i = 0; i < table.Rows.Count; i++)
        {
            // Sequence numbers are 1-based and follow the order the table reader returned the rows
            // in.
            payments.Add(ToPayment(table.Rows[i], table.Currency, i + 1, tier));
        }

        var printed = table.TerminatorCells;
        string? amount;
        string? vat;
        string? total;
        // A printed totals row wins over the sums, even if it disagrees with them; the flag passed
        // on below records which source was used.
        if (printed is not null)
        {
            amount = Values.Amount(FirstFigure(printed, "amount"));
            vat = Values.Amount(FirstFigure(printed, "vat"));
            total = Values.Amount(FirstFigure(printed, "total"));
        }
        else
        {
            amount = Total(payments, p => p.Amount);
            vat = Total(payments, p => p.VatAmount);
            total = Total(payments, p => p.TotalAmount);
        }

        return new ScheduleRead(payments, amount, vat, total, printed is not null);
    }

    private static string? Total(List<PaymentRow> payments, Func<PaymentRow, string?> pick)
    {
        // An empty schedule has no summed total, so it reports null rather than "0".
        if (payments.Count == 0)
        {
            return null;
        }

        var sum = 0m;
        foreach (var payment in payments)
        {
            // One unreadable figure voids the whole column total instead of leaving a partial sum
            // that would look complete.
            if (!decimal.TryParse(pick(payment), NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
            {
                return null;
            }

            sum += value;
        }

        // Formats the sum with up to four decimals and no trailing zeros, so 1200.50 + 300.25
        // gives "1500.75" and 100 + 200 gives "300".
        return sum.ToString("0.####", CultureInfo.InvariantCulture);
    }

    private static PaymentRow ToPayment(TableRow row, string currency, int sequence, ExtractionTier tier)
    {
        var cells = row.Cells;
        var charge = Join(cells, "charge");
        var period = Join(cells, "period");
        var due = Join(cells, "due_date");
        var cheque = Join(cells, "cheque_number");
        var bank = Join(cells, "bank");

        return new PaymentRow(
            sequence,
            Values.Date(due),
            Values.Amount(FirstFigure(cells, "amount")),
            currency,
            cheque.Length > 0 ? cheque : null,
            bank.Length > 0 ? bank : null,
            tier == ExtractionTier.TemplateOcr ? ConfidenceFrom(row.Confidence) : Confidence.Low,
            ChargeTypes.FromLabel(charge),
            charge.Length > 0 ? charge : null,
            period.Length > 0 ? period : null,
            null,
            null,
            Values.Amount(FirstFigure(cells, "vat")),
            Values.Amount(FirstFigure(cells, "total")),
            PaymentOrigin.Extracted,
            false);
    }

    /// <summary>The OCR pass's overall confidence for a row, mapped onto the canonical scale.</summary>
    private static Confidence ConfidenceFrom(double p) =>
        p >= 0.9 ? Confidence.High : p >= 0.7 ? Confidence.Medium : Confidence.Low;

    /// <summary>What <see cref="Read"/> read from template-OCR rows.</summary>
    internal sealed record ScheduleRead(
        IReadOnlyList<PaymentRow> Payments,
        string? GrandAmount,
        string? GrandVat,
        string? GrandTotal,
        bool TotalsWerePrinted);
}
