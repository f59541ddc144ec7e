/*
 * Exercises AppendExporter.AppendContracts against a workbook built in a temporary folder for each
 * test: a table named tblLeases with three columns, and a cell below it. The first test checks
 * that the rows land inside the named table after a byte-identical backup. The theory walks each
 * fallback outcome (missing table, unreadable file, absent target, locked target) and checks what
 * was left on disk.
 */
using ClosedXML.Excel;
using ZenriTra.Core.Export;

namespace ZenriTra.Tests;

public sealed class AppendTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, and Dispose deletes it with everything in it,
    /// including backups and fallback files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("zenritra-append-").FullName;
    private string Target => Path.Combine(_dir, "portfolio.xlsx");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>A client's workbook: one table, headed by a label, a canonical name and a column of its own.</summary>
    private void MakeWorkbook()
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Leases");
        // The anonymous type's property names become the headers: Tenant matches a label,
        // annual_rent a canonical name, and Notes neither.
        ws.Cell(1, 1).InsertTable(new[] { new { Tenant = "Old tenant", annual_rent = 5m, Notes = "keep" } }, "tblLeases");
        ws.Cell(4, 1).Value = "below the table";
        wb.SaveAs(Target);
    }

    [Fact]
    public void Rows_go_inside_the_named_table_after_a_backup()
    {
        MakeWorkbook();
        var before = File.ReadAllBytes(Target);

        var result = AppendExporter.AppendContracts(ExportTests.Batch(), Target, "tblLeases");

        Assert.Equal(AppendOutcome.Appended, result.Outcome);
        Assert.Equal(before, File.ReadAllBytes(result.BackupPath!));
        using var wb = new XLWorkbook(Target);
        var rows = wb.Table("tblLeases").DataRange.Rows().ToList();
        // The one existing row plus the batch's two contracts.
        Assert.Equal(3, rows.Count);
        Assert.Equal("Ann, Ltd", rows[1].Cell(1).GetString());
        Assert.Equal(XLDataType.Number, rows[1].Cell(2).DataType);
        Assert.Equal(XLDataType.Blank, rows[1].Cell(3).DataType);   // a column the schema does not know
        Assert.Equal(XLDataType.Blank, rows[2].Cell(2).DataType);   // the unread contract has no rent
        // The cell first written at row 4 is now at row 6, so the table grew by inserting rows
        // rather than overwriting what lay below it.
        Assert.Equal("below the table", wb.Worksheet("Leases").Cell(6, 1).GetString());
    }

    [Theory]
    [InlineData("missing table", AppendOutcome.FellBackNewSheet)]
    [InlineData("unreadable", AppendOutcome.FellBackNewBook)]
    [InlineData("missing target", AppendOutcome.RefusedLocked)]
    [InlineData("locked", AppendOutcome.RefusedLocked)]
    public void Each_rung_of_the_fallback_ladder(string situation, AppendOutcome expected)
    {
        // Each situation is staged before the call: text in place of a workbook, no file at all, a
        // normal workbook asked for a table it lacks, or a workbook held open with FileShare.None.
        if (situation == "unreadable") File.WriteAllText(Target, "not a workbook");
        else if (situation != "missing target") MakeWorkbook();
        var before = File.Exists(Target) ? File.ReadAllBytes(Target) : null;

        AppendResult result;
        // using accepts a null resource, so only the locked case holds the file open during the
        // call.
        using (situation == "locked" ? new FileStream(Target, FileMode.Open, FileAccess.Read, FileShare.None) : null)
            result = AppendExporter.AppendContracts(ExportTests.Batch(), Target, situation == "missing table" ? "tblOther" : "tblLeases");

        Assert.Equal(expected, result.Outcome);
        switch (expected)
        {
            case AppendOutcome.FellBackNewSheet:
                using (var wb = new XLWorkbook(Target))
                {
                    // The original table keeps its single row, and the contracts go to an Import
                    // sheet instead, with C0002 on its third row.
                    Assert.Equal(1, wb.Worksheet("Leases").Table("tblLeases").DataRange.RowCount());
                    Assert.Equal("C0002", wb.Worksheet("Import").Cell(3, 1).GetString());
                }
                break;
            case AppendOutcome.FellBackNewBook:
                Assert.Equal(before, File.ReadAllBytes(Target));
                Assert.NotEqual(Target, result.WrittenPath);
                using (var wb = new XLWorkbook(result.WrittenPath)) Assert.Equal(2, wb.Table("tblContracts").DataRange.RowCount());
                break;
            default:
                Assert.Null(result.BackupPath);
                Assert.Equal(before, File.Exists(Target) ? File.ReadAllBytes(Target) : null);
                // Only the target itself, if it existed, remains in the folder; no backup or
                // fallback file was created.
                Assert.Equal(File.Exists(Target) ? 1 : 0, Directory.EnumerateFiles(_dir).Count());
                break;
        }
    }
}
