/*
 * Checks the export writers against one shared two-document batch, each test working in its own
 * temporary folder that Dispose deletes. The first test runs every writer. It then checks the CSV
 * text, the key-date rows, and that workbook cells come back typed as dates, numbers or blanks.
 * The theory leaves one old file in the folder, either held open with no sharing or marked
 * read-only. It expects the whole-selection guard and each writer alone to throw
 * ExportBlockedException, with nothing else created and the old file unchanged. Batch is internal
 * static so other tests can reuse it, and it builds fields through the helpers imported from
 * KeyDateTests.
 */
using ClosedXML.Excel;
using ZenriTra.Core;
using ZenriTra.Core.Export;
using ZenriTra.Core.KeyDates;
using static ZenriTra.Tests.KeyDateTests;

namespace ZenriTra.Tests;

public sealed class ExportTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets a fresh, empty folder of its own.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("zenritra-export-").FullName;

    public void Dispose()
    {
        // The read-only attribute set by the blocked-target theory is cleared first, since a
        // read-only file can stop the recursive delete.
        foreach (var f in Directory.EnumerateFiles(_dir)) File.SetAttributes(f, FileAttributes.Normal);
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>One read contract with a schedule, one that could not be read.</summary>
    internal static BatchDataset Batch() => BatchDataset.From(
    [
        Doc("lease.pdf",
            [F("registration_number", "0123"), F("tenant_name_en", "Ann, Ltd"), F("start_date", "2025-01-01"),
             F("end_date", "2025-12-31"), F("annual_rent", "120000"), F("currency", "AED"), F("renewal_notice_days", "90")],
            [new PaymentRow(1, "2025-01-01", "60000", "AED", "100", "B", Confidence.High, Origin: PaymentOrigin.Manual),
             new PaymentRow(2, "2025-07-01", "60000", "AED", "101", "B", Confidence.Low)]),
        new DocumentResult("broken.pdf", null!, ExtractionTier.TemplateText, [], [new RedFlag("ERR", "Processing failed: boom")], []),
    ], KeyDateConfirmation.Default);

    [Fact]
    public void Every_writer_writes_its_files_with_typed_cells()
    {
        var data = Batch();
        var labels = ExportLabels.English;
        CsvExporter.Write(data, _dir, labels);
        BatchReport.Write(data, P("batch-report.csv"), labels);
        XlsxExporter.WriteNew(data, P("contracts.xlsx"), labels);
        DldPreset.Write(data, P("dld-bulk.xlsx"));
        // The rent roll is taken as of 2025-11-01; the lease ends 2025-12-31, 60 days later, which
        // is why the summary counts one contract expiring within 90 days.
        RentRollReport.Write(data, P("rent-roll.xlsx"), new DateTime(2025, 11, 1), labels);

        var contracts = File.ReadAllLines(P("contracts.csv"));
        Assert.StartsWith("Contract ID,Document type,Registration number", contracts[0]);
        // The comma in "Ann, Ltd" forces quoting, and the registration number keeps its leading
        // zero as text.
        Assert.StartsWith("C0001,ejari,0123,,,\"Ann, Ltd\",,,,,,2025-01-01,,2025-12-31,,,120000,AED,", contracts[1]);
        Assert.Equal(3, contracts.Length);
        // The header plus the two payment rows of lease.pdf.
        Assert.Equal(3, File.ReadAllLines(P("payments.csv")).Length);
        // The unconfirmed second payment is no key date: start, notice, end and the first payment are.
        Assert.Equal(["C0001,0123,start,2025-01-01,,,lease.pdf", "C0001,0123,payment_due,2025-01-01,1,,lease.pdf",
                      "C0001,0123,notice_by,2025-10-02,,end_date;renewal_notice_days,lease.pdf",
                      "C0001,0123,end,2025-12-31,,,lease.pdf"], File.ReadAllLines(P("key-dates.csv")).Skip(1));
        var report = File.ReadAllLines(P("batch-report.csv"));
        Assert.Equal("Source file,Form family,Tier,Status,Red flags,Detail", report[0]);
        // Row 2 is broken.pdf: its null form family writes as an empty cell, and its one flag code
        // fills both the status and the red-flag columns.
        Assert.Equal("broken.pdf,,TemplateText,ERR,ERR,Processing failed: boom", report[2]);

        using (var wb = new XLWorkbook(P("contracts.xlsx")))
        {
            // Column numbers follow the CSV header order, so start_date is column 12 and
            // annual_rent column 17 here.
            var row = wb.Table("tblContracts").DataRange.FirstRow();
            AssertTyped(row.Cell(12), row.Cell(17), row.Cell(5));      // start_date, annual_rent, landlord_name_ar
            var pay = wb.Table("tblPayments").DataRange.FirstRow();
            AssertTyped(pay.Cell(3), pay.Cell(5), pay.Cell(4));        // due_date, amount, due_date_hijri
            // The same four confirmed key dates as key-dates.csv, with the date column stored as a
            // real date.
            Assert.Equal(4, wb.Table("tblKeyDates").DataRange.RowCount());
            Assert.Equal(XLDataType.DateTime, wb.Table("tblKeyDates").DataRange.FirstRow().Cell(4).DataType);
        }
        using (var wb = new XLWorkbook(P("dld-bulk.xlsx")))
        {
            var ws = wb.Worksheet(1);
            Assert.Equal("Contract Number", ws.Cell(1, 1).GetString());
            // Read as a string to show the contract number kept its leading zero rather than
            // becoming a number.
            Assert.Equal("0123", ws.Cell(2, 1).GetString());
            AssertTyped(ws.Cell(2, 2), ws.Cell(2, 4), ws.Cell(2, 5));  // start, annual amount, contract amount
        }
        using (var wb = new XLWorkbook(P("rent-roll.xlsx")))
        {
            // Sheet order is part of the contract, not only the sheet names.
            Assert.Equal(["Summary", "Rent roll", "Payments"], wb.Worksheets.Select(w => w.Name));
            var summary = wb.Worksheet("Summary");
            Assert.Equal(120000m, summary.Cell(7, 2).GetValue<decimal>());   // AED under rent by currency
            Assert.Equal("1", summary.Cell(9, 2).GetString());              // expiring within 90 days
            var roll = wb.Worksheet("Rent roll");
            AssertTyped(roll.Cell(2, 7), roll.Cell(2, 9), roll.Cell(2, 4));  // start, annual rent, landlord
        }
    }

    /// <summary>
    /// The third cell must be truly blank, not an empty string, so missing values stay empty in the
    /// workbook.
    /// </summary>
    private static void AssertTyped(IXLCell date, IXLCell number, IXLCell blank)
    {
        Assert.Equal(XLDataType.DateTime, date.DataType);
        Assert.Equal(XLDataType.Number, number.DataType);
        Assert.Equal(XLDataType.Blank, blank.DataType);
    }

    /// <summary>
    /// True holds the file open with FileShare.None; false marks it read-only instead. Each writer
    /// is covered once, and the CSV set is covered through two of its files.
    /// </summary>
    public static TheoryData<string, bool> Blocked => new()
    {
        { "contracts.csv", true }, { "key-dates.csv", false }, { "batch-report.csv", true },
        { "contracts.xlsx", false }, { "dld-bulk.xlsx", true }, { "rent-roll.xlsx", false },
    };

    [Theory, MemberData(nameof(Blocked))]
    public void A_locked_or_read_only_target_stops_the_whole_selection_before_anything_is_written(string blocked, bool locked)
    {
        // Every target of a full export, so the guard sees the whole selection at once.
        var all = new[] { "contracts.csv", "payments.csv", "key-dates.csv", "batch-report.csv", "contracts.xlsx", "dld-bulk.xlsx", "rent-roll.xlsx" };
        // The "old" text is checked at the end to prove the refused writer left the file alone.
        File.WriteAllText(P(blocked), "old");
        if (!locked) File.SetAttributes(P(blocked), FileAttributes.ReadOnly);
        // A using over null is legal and disposes nothing, so only the locked case holds a stream,
        // released before the final checks.
        using (locked ? new FileStream(P(blocked), FileMode.Open, FileAccess.Read, FileShare.None) : null)
        {
            var data = Batch();
            Assert.Throws<ExportBlockedException>(() => ExportGuard.EnsureAllWritable(all.Select(P)));
            // Each writer refuses on its own too; the CSV set checks its three files before the first.
            var ex = Assert.Throws<ExportBlockedException>(() =>
            {
                // The batch-report case must come before the general CSV case, because both match
                // the ".csv" extension.
                switch (Path.GetExtension(blocked), blocked)
                {
                    case (".csv", "batch-report.csv"): BatchReport.Write(data, P(blocked), ExportLabels.English); break;
                    case (".csv", _): CsvExporter.Write(data, _dir, ExportLabels.English); break;
                    case (_, "contracts.xlsx"): XlsxExporter.WriteNew(data, P(blocked)); break;
                    case (_, "dld-bulk.xlsx"): DldPreset.Write(data, P(blocked)); break;
                    default: RentRollReport.Write(data, P(blocked)); break;
                }
            });
            // The message starts with the bare file name and the reason, which differs between a
            // lock and the read-only attribute.
            Assert.StartsWith(blocked + (locked ? " is open in another program" : " is read-only"), ex.Message);
        }
        // Only the blocked file is in the folder, so no writer created any of its other files
        // before refusing.
        Assert.Equal([blocked], Directory.EnumerateFiles(_dir).Select(Path.GetFileName));
        Assert.Equal("old", File.ReadAllText(P(blocked)));
    }

    private string P(string name) => Path.Combine(_dir, name);
}
