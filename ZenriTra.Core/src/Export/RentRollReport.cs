/*
 * Builds a print-ready rent-roll workbook from a batch's contract and payment rows, which are
 * string dictionaries read through Get, so a missing column reads as "". Write adds the Summary,
 * Rent Roll and Payments sheets in that order, and the order of the calls is the tab order. The
 * Summary sheet totals parseable annual rent per currency and counts expiring and flagged
 * contracts against one reference date. The Rent Roll sheet turns date and number columns into
 * typed cells when they parse, highlights rows that need review and sets up landscape printing.
 * The Payments sheet copies the payment rows as text.
 */
using System.Globalization;
using ClosedXML.Excel;
using ZenriTra.Core.Schema;

namespace ZenriTra.Core.Export;

/// <summary>
/// Rent-roll style report of a <see cref="BatchDataset"/>: a print-ready Excel workbook with a
/// portfolio summary sheet (rent by currency, leases expiring within 90/180 days, review flags),
/// a formatted Rent Roll sheet, and a Payments sheet. Complements <see cref="XlsxExporter"/>,
/// which emits the flat, reimport-ready contract table.
/// </summary>
public static class RentRollReport
{
    public static void Write(
        BatchDataset data, string path, DateTime? referenceDate = null, ExportLabels? labels = null)
    {
        labels ??= ExportLabels.English;
        ExportGuard.EnsureWritable(path);
        // Dropping the time keeps the expiry window inclusive of today: at 14:30, an end date of
        // today parses to midnight and would fall below a non-truncated today, so it would be
        // missed.
        var today = (referenceDate ?? DateTime.Today).Date;

        using var wb = new XLWorkbook();
        BuildSummary(wb, data, today, labels);
        BuildRentRoll(wb, data, labels);
        BuildPayments(wb, data, labels);
        wb.SaveAs(path);
    }

    private static void BuildSummary(XLWorkbook wb, BatchDataset data, DateTime today, ExportLabels labels)
    {
        var ws = wb.Worksheets.Add(labels.SheetSummary);
        ws.Style.Font.FontName = "Calibri";
        ws.Cell(1, 1).Value = labels.ReportTitle;
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 16;
        ws.Cell(2, 1).Value = string.Format(
            CultureInfo.InvariantCulture,
            labels.ReportGenerated,
            today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        ws.Cell(2, 1).Style.Font.FontColor = XLColor.Gray;

        // Kv and the sections below share this running row cursor; each Kv call writes a bold
        // label in column A and its value in column B, then moves down one row.
        var r = 4;
        void Kv(string label, string value)
        {
            ws.Cell(r, 1).Value = label;
            ws.Cell(r, 1).Style.Font.Bold = true;
            ws.Cell(r, 2).Value = value;
            r++;
        }

        Kv(labels.ReportContracts, data.Contracts.Count.ToString());

        // Contracts whose annual_rent does not parse are left out of the totals, and blank
        // currencies are grouped under the unspecified label. For example, USD rents "1,200.50"
        // and "800" plus one "n/a" give USD 2,000.50, because NumberStyles.Number accepts
        // thousands separators.
        var byCurrency = data.Contracts
            .Select(c => (Cur: Get(c, "currency"), Rent: ParseAmount(Get(c, "annual_rent"))))
            .Where(x => x.Rent is not null)
            .GroupBy(x => x.Cur.Length > 0 ? x.Cur : labels.ReportUnspecified)
            .OrderBy(g => g.Key);
        r++;
        // The cursor moves on after the heading is written, so the next line styles row r - 1 to
        // make the heading bold.
        ws.Cell(r++, 1).Value = labels.ReportRentByCurrency;
        ws.Cell(r - 1, 1).Style.Font.Bold = true;
        foreach (var g in byCurrency)
        {
            ws.Cell(r, 1).Value = g.Key;
            ws.Cell(r, 2).Value = g.Sum(x => x.Rent!.Value);
            ws.Cell(r, 2).Style.NumberFormat.Format = "#,##0.##";
            r++;
        }

        r++;
        // The windows overlap rather than form bands: a lease ending in 60 days counts in both the
        // 90-day and the 180-day figure. Blank or unparseable end dates count in neither.
        var expiring90 = data.Contracts.Count(c => ExpiresWithin(Get(c, "end_date"), today, 90));
        var expiring180 = data.Contracts.Count(c => ExpiresWithin(Get(c, "end_date"), today, 180));
        Kv(labels.ReportExpiring90, expiring90.ToString());
        Kv(labels.ReportExpiring180, expiring180.ToString());

        // Only the exact lowercase string "true" counts as flagged; any non-empty red_flags value
        // counts as a red flag.
        var flagged = data.Contracts.Count(c => Get(c, "needs_review") == "true");
        var redFlagged = data.Contracts.Count(c => Get(c, "red_flags").Length > 0);
        Kv(labels.ReportFlagged, flagged.ToString());
        Kv(labels.ReportRedFlags, redFlagged.ToString());

        ws.Columns().AdjustToContents();
    }

    private static void BuildRentRoll(XLWorkbook wb, BatchDataset data, ExportLabels labels)
    {
        var ws = wb.Worksheets.Add(labels.SheetRentRoll);
        var columns = ExportLabels.RentRollColumns;

        for (var c = 0; c < columns.Count; c++)
        {
            var cell = ws.Cell(1, c + 1);
            cell.Value = labels.ReportHeader(columns[c]);
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromArgb(31, 54, 93);
            cell.Style.Font.FontColor = XLColor.White;
        }

        for (var i = 0; i < data.Contracts.Count; i++)
        {
            var row = data.Contracts[i];
            for (var c = 0; c < columns.Count; c++)
            {
                var cell = ws.Cell(i + 2, c + 1);
                var raw = Get(row, columns[c]);
                // A value that fails to parse as a date or number falls through to the text
                // branch, so the cell keeps the raw string instead of being dropped.
                if (ContractSchema.DateColumns.Contains(columns[c])
                    && DateTime.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                {
                    cell.Value = d;
                    cell.Style.DateFormat.Format = "yyyy-mm-dd";
                }
                else if (ContractSchema.NumberColumns.Contains(columns[c])
                         && decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var n))
                {
                    cell.Value = n;
                    cell.Style.NumberFormat.Format = "#,##0.##";
                }
                else
                {
                    // An empty string is written as Blank so the cell is truly empty and not an
                    // empty text value.
                    cell.Value = raw.Length == 0 ? Blank.Value : raw;
                }
            }

            // The highlight covers every report column of the row, and the data row is i + 2
            // because row 1 holds the headers.
            if (Get(row, "needs_review") == "true")
                ws.Range(i + 2, 1, i + 2, columns.Count).Style.Fill.BackgroundColor = XLColor.FromArgb(255, 244, 229);
        }

        ws.SheetView.FreezeRows(1);
        ws.Columns().AdjustToContents();
        // Print reports are landscape so the wide contract table is readable.
        ws.PageSetup.PrintAreas.Add(ws.RangeUsed()!.RangeAddress.ToString()!);
        ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        // The print is fitted one page wide, with no limit on the number of pages tall.
        ws.PageSetup.FitToPages(1, 0);
    }

    /// <summary>
    /// Unlike the Rent Roll sheet, every payment value is written as a plain string, with no date
    /// or number typing.
    /// </summary>
    private static void BuildPayments(XLWorkbook wb, BatchDataset data, ExportLabels labels)
    {
        var ws = wb.Worksheets.Add(labels.SheetPayments);
        var columns = ContractSchema.PaymentColumns;

        for (var c = 0; c < columns.Count; c++)
        {
            ws.Cell(1, c + 1).Value = labels.Column(columns[c]);
            ws.Cell(1, c + 1).Style.Font.Bold = true;
        }

        for (var i = 0; i < data.Payments.Count; i++)
            for (var c = 0; c < columns.Count; c++)
                ws.Cell(i + 2, c + 1).Value = Get(data.Payments[i], columns[c]);

        ws.SheetView.FreezeRows(1);
        ws.Columns().AdjustToContents();
    }

    private static string Get(IReadOnlyDictionary<string, string> row, string col) =>
        row.TryGetValue(col, out var v) ? v : "";

    private static decimal? ParseAmount(string s) =>
        decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : null;

    /// <summary>True when the contract's end date falls in [today, today + days].</summary>
    private static bool ExpiresWithin(string endIso, DateTime today, int days) =>
        DateTime.TryParseExact(endIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var end)
        && end >= today && end <= today.AddDays(days);
}
