using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using ZenriTra.Core.Schema;

namespace ZenriTra.Core.Export;

public sealed record AppendResult(
    AppendOutcome Outcome,
    string? BackupPath,     // the .bak copy taken first (null when the append was refused)
    string WrittenPath,     // where the result actually landed (the target, or the fallback file)
    string Detail);         // human-readable reason

/// <summary>
/// Point-in-time append of contract rows into an EXISTING workbook: copy target -> .bak first, then find a
/// Table and insert rows INSIDE its Name + column headers (never a blind cell dump). Resolution ladder:
/// named Table -> if none (or no header maps), a NEW sheet in that target workbook -> if the workbook
/// cannot be opened or saved, a NEW workbook. A missing, locked or unwritable target is refused untouched.
/// Every rung is reported in the returned Detail; nothing is silent.
/// </summary>
public static class AppendExporter
{
    public static AppendResult AppendContracts(BatchDataset data, string targetPath, string tableName,
                                               ExportLabels? labels = null)
    {
        labels ??= ExportLabels.English;
        var block = WhyCannotWrite(targetPath);
        if (block is not null)
            return new AppendResult(AppendOutcome.RefusedLocked, null, targetPath, block);   // we didn't touch it

        // Local time to the second; a second run within the same second hits an existing backup
        // name, and File.Copy then throws before any write.
        var backup = string.Create(CultureInfo.InvariantCulture, $"{targetPath}.{DateTime.Now:yyyyMMdd-HHmmss}.bak");
        // Copy throws here on a name clash or IO error, outside the try, so the caller sees the
        // exception and the target stays untouched.
        File.Copy(targetPath, backup, overwrite: false);   // backup BEFORE any ClosedXML write

        try
        {
            using var wb = OpenDetached(targetPath);
            var table = wb.Worksheets.SelectMany(ws => ws.Tables)
                          .FirstOrDefault(t => t.Name == tableName);
            if (table is null)
                return FallbackNewSheet(wb, data, targetPath, backup, labels,
                    why: $"named Table '{tableName}' not found");

            var targetHeaders = table.HeadersRow().Cells().Select(c => c.GetString().Trim()).ToList();
            var mapping = BuildMapping(targetHeaders, labels);
            if (mapping is null)
                return FallbackNewSheet(wb, data, targetPath, backup, labels,
                    why: "no schema column maps to the target Table headers");

            foreach (var row in data.Contracts)
            {
                // A Table with only a header row has no DataRange, so the row is inserted below
                // the whole range instead.
                var inserted = table.DataRange is not null
                    ? table.DataRange.InsertRowsBelow(1).First()      // rows go INSIDE the Table
                    : ((IXLRange)table).InsertRowsBelow(1).First();
                for (int c = 0; c < targetHeaders.Count; c++)
                {
                    // Mapping keys are positions in the header row, so c + 1 is the column within
                    // the inserted table row, not the sheet.
                    if (!mapping.TryGetValue(c, out var col)) continue;        // target column schema doesn't know -> blank
                    string raw = row.TryGetValue(col, out var v) ? v : "";
                    SetTyped(inserted.Cell(c + 1), col, raw);
                }
            }
            // Saving happens once after all rows are inserted; a failure mid-loop leaves the file
            // on disk unchanged before the restore.
            SaveTo(wb, targetPath);
            return new AppendResult(AppendOutcome.Appended, backup, targetPath,
                $"appended {data.Contracts.Count} row(s) into '{tableName}'");
        }
        catch (Exception ex)
        {
            // ClosedXML could not round-trip the target: put the backup back in place
            // and fall all the way back to a NEW WORKBOOK.
            var restore = TryRestore(targetPath, backup);
            return FallbackNewBook(data, targetPath, backup, labels,
                why: $"{ex.GetType().Name}: {ex.Message}{restore}");
        }
    }

    // --- fallback ladder (each rung explicit in the returned Detail) --------------------------------
    private static AppendResult FallbackNewSheet(XLWorkbook wb, BatchDataset data, string targetPath,
                                                 string backup, ExportLabels labels, string why)
    {
        try
        {
            // The new sheet is added to the workbook already opened in memory, which may already
            // hold rows inserted earlier.
            var sheetName = UniqueSheetName(wb, labels.SheetImport);
            var ws = wb.Worksheets.Add(sheetName);
            WriteContractsSheet(ws, data, labels);
            SaveTo(wb, targetPath);
            return new AppendResult(AppendOutcome.FellBackNewSheet, backup, targetPath,
                $"{why}; wrote new sheet '{sheetName}' instead");
        }
        catch (Exception ex)
        {
            // The save may have partly written the target, so the backup is copied back before a
            // separate workbook is produced.
            var restore = TryRestore(targetPath, backup);
            return FallbackNewBook(data, targetPath, backup, labels, $"{why}; new-sheet also failed: {ex.Message}{restore}");
        }
    }

    private static AppendResult FallbackNewBook(BatchDataset data, string targetPath, string backup,
                                                ExportLabels labels, string why)
    {
        var dir = Path.GetDirectoryName(targetPath) ?? ".";
        // The fallback file sits beside the target and always uses the .xlsx extension, whatever
        // the target's own extension.
        var fallback = Path.Combine(dir, string.Create(CultureInfo.InvariantCulture,
            $"{Path.GetFileNameWithoutExtension(targetPath)}-zenritra-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx"));
        XlsxExporter.WriteNew(data, fallback, labels);
        return new AppendResult(AppendOutcome.FellBackNewBook, backup, fallback, $"{why}; wrote a new workbook instead");
    }

    // --- ClosedXML open/save -------------------------------------------------------------------------
    private static XLWorkbook OpenDetached(string path)
    {
        // Open via a memory copy so we never hold that exact file handle while we later SaveAs back over it.
        var bytes = File.ReadAllBytes(path);
        // ReadAllBytes releases the file at once; the workbook reads only from memory from then
        // on.
        return new XLWorkbook(new MemoryStream(bytes));
    }

    private static void SaveTo(XLWorkbook wb, string path)
    {
        using var ms = new MemoryStream();
        // The workbook is fully serialised before the target is opened, so a SaveAs failure leaves
        // the file as it was.
        wb.SaveAs(ms);                       // save into memory first, then write the bytes out
        File.WriteAllBytes(path, ms.ToArray());
    }

    /// Match target header -> schema column by (a) a header already holding the canonical English column
    /// name, or (b) the labelled (selected-language) name. Returns
    /// target-column-index -> canonical column. Null when nothing maps at all.
    private static Dictionary<int, string>? BuildMapping(List<string> targetHeaders, ExportLabels labels)
    {
        var map = new Dictionary<int, string>();
        for (int i = 0; i < targetHeaders.Count; i++)
        {
            // A header matches either the canonical name or its label, ignoring case; the first
            // schema column in order wins.
            var hit = ContractSchema.Columns.FirstOrDefault(col =>
                string.Equals(col, targetHeaders[i], StringComparison.OrdinalIgnoreCase) ||
                string.Equals(labels.Column(col), targetHeaders[i], StringComparison.OrdinalIgnoreCase));
            if (hit is not null) map[i] = hit;
        }
        // Returning null rather than an empty map makes the caller choose the new-sheet rung.
        return map.Count > 0 ? map : null;
    }

    // --- typed cell writing (empty stays blank) ------------------------------------------------------
    private static void WriteContractsSheet(IXLWorksheet ws, BatchDataset data, ExportLabels labels)
    {
        var cols = ContractSchema.Columns;
        for (int c = 0; c < cols.Count; c++)
        {
            ws.Cell(1, c + 1).Value = labels.Column(cols[c]);
            ws.Cell(1, c + 1).Style.Font.Bold = true;
        }
        for (int r = 0; r < data.Contracts.Count; r++)
            for (int c = 0; c < cols.Count; c++)
                SetTyped(ws.Cell(r + 2, c + 1), cols[c],
                    data.Contracts[r].TryGetValue(cols[c], out var v) ? v : "");
    }

    private static void SetTyped(IXLCell cell, string column, string raw)
    {
        // Empty input is written as a blank cell so that no date or number default appears.
        if (raw.Length == 0) { cell.Value = Blank.Value; return; }   // empty stays a blank cell, not a default
        // Dates must be exactly yyyy-MM-dd, and numbers use the invariant culture; any other form
        // is kept as text rather than rejected.
        if (ContractSchema.DateColumns.Contains(column) &&
            DateTime.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                   DateTimeStyles.None, out var dt))
        { cell.Value = dt; cell.Style.DateFormat.Format = "yyyy-mm-dd"; return; }
        if (ContractSchema.NumberColumns.Contains(column) &&
            decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var dec))
        { cell.Value = dec; return; }
        cell.Value = raw;
    }

    private static string UniqueSheetName(XLWorkbook wb, string baseName)
    {
        var name = baseName; int n = 2;
        // Sheet names are compared ignoring case; "Import" with "Import" and "Import 2" present
        // gives "Import 3".
        while (wb.Worksheets.Any(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)))
            name = $"{baseName} {n++}";
        return name;
    }

    private static string? WhyCannotWrite(string path)
    {
        if (!File.Exists(path))
            return "Target workbook does not exist; nothing was written.";
        // Any probe result other than the two listed is treated as writable.
        return ExportGuard.Probe(path) switch
        {
            WriteBlock.ReadOnlyOrDenied =>
                "Target is read-only or you do not have permission to write to it; nothing was written.",
            WriteBlock.Locked =>
                "Target is open in Excel or locked by another process; close it and retry. Nothing was written.",
            _ => null,
        };
    }

    /// <summary>Copies the backup back over the target; a failure is returned as a clause for the Detail.</summary>
    private static string TryRestore(string target, string backup)
    {
        try { if (File.Exists(backup)) File.Copy(backup, target, overwrite: true); return ""; }
        catch (Exception ex) { return $"; restoring the target from its backup also failed: {ex.Message}"; }
    }
}
