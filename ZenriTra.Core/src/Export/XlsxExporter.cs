/*
 * Writes the flat contract export: the contract, payment and key-date rows each go to their own
 * sheet and are wrapped in a named Excel table. BuildSheet writes the translated header row and
 * then the data rows, passing each value through SetTyped. SetTyped stores a value as a date or a
 * number only when the column is listed as one and the text parses; otherwise it keeps the text,
 * and it leaves empty values blank.
 */
using System.Globalization;
using ClosedXML.Excel;
using ZenriTra.Core.Schema;

namespace ZenriTra.Core.Export;

public static class XlsxExporter
{
    /// <summary>
    /// Writes a new workbook: each sub-schema becomes a real Excel table so clients can
    /// filter, sort and pivot. Dates are written as dates, amounts as numbers.
    /// </summary>
    public static void WriteNew(BatchDataset data, string path, ExportLabels? labels = null)
    {
        labels ??= ExportLabels.English;
        ExportGuard.EnsureWritable(path);
        using var wb = new XLWorkbook();
        BuildSheet(wb, labels.SheetContracts, "tblContracts", ContractSchema.Columns, data.Contracts, labels);
        BuildSheet(wb, labels.SheetPayments, "tblPayments", ContractSchema.PaymentColumns, data.Payments, labels);
        BuildSheet(wb, labels.SheetKeyDates, "tblKeyDates", ContractSchema.KeyDateColumns, data.KeyDates, labels);
        wb.SaveAs(path);
    }

    private static void BuildSheet(
        XLWorkbook wb, string sheetName, string tableName,
        IReadOnlyList<string> columns, IReadOnlyList<IReadOnlyDictionary<string, string>> rows,
        ExportLabels labels)
    {
        var ws = wb.Worksheets.Add(sheetName);

        for (var c = 0; c < columns.Count; c++)
            ws.Cell(1, c + 1).Value = labels.Column(columns[c]);

        for (var r = 0; r < rows.Count; r++)
        {
            for (var c = 0; c < columns.Count; c++)
            {
                var cell = ws.Cell(r + 2, c + 1);
                var col = columns[c];
                var raw = rows[r].TryGetValue(col, out var v) ? v : "";
                SetTyped(cell, col, raw);
            }
        }

        // Excel tables need at least a header + one row
        var lastRow = Math.Max(2, rows.Count + 1);
        // With no rows, lastRow is 2, so the table spans the headers plus one empty row; with 5
        // rows it is 6.
        var range = ws.Range(1, 1, lastRow, columns.Count);
        range.CreateTable(tableName).Theme = XLTableTheme.TableStyleLight9;
        ws.Columns().AdjustToContents();
    }

    internal static void SetTyped(IXLCell cell, string column, string raw)
    {
        // Returning early skips all formatting, so an empty value never gets a date format.
        if (raw.Length == 0) { cell.Value = Blank.Value; return; }

        if (ContractSchema.DateColumns.Contains(column)
            && DateTime.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
        {
            cell.Value = d;
            cell.Style.DateFormat.Format = "yyyy-mm-dd";
        }
        else if (ContractSchema.NumberColumns.Contains(column)
                 && decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var n))
        {
            cell.Value = n;
        }
        else
        {
            // Dates in any other layout and non-numeric amounts are kept as text, so no input is
            // lost.
            cell.Value = raw;
        }
    }
}
