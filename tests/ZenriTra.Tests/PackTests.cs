/*
 * Runs generated PDF pages through one default ZenriTraEngine. It checks the ejari specimens
 * against their expectations, the neutral commercial lease's totals and payment rows, and one page
 * for each further form family in FormPages. It also covers small cases of amount parsing, pack
 * JSON and derived cover periods. The other tests merge a registration record with its agreement,
 * fence off a second contract in one file, and run a mixed batch with a broken file, an unclaimed
 * file and a shared number.
 */
using UglyToad.PdfPig.Writer;
using ZenriTra.Core;
using ZenriTra.Core.Extraction;
using ZenriTra.Core.Normalization;
using ZenriTra.Core.Templates;
using ZenriTra.Shell;

namespace ZenriTra.Tests;

/// <summary>The bundled packs, read through the engine as the program builds it.</summary>
public sealed class PackTests : IDisposable
{
    /// <summary>
    /// Only a path is built here; the folder is created by the writers, so Dispose deletes it only
    /// if it exists.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "zenritra-packs-" + Guid.NewGuid().ToString("N"));
    private readonly ZenriTraEngine _engine = new();

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    /// <summary>A page of each family that has no specimen, printed in its form's wording, with values it must give.</summary>
    private static readonly (string Family, string Title, (string, string)[] Rows, SpecimenPdf.SpecimenTable[] Tables, string Want)[] FormPages =
    [
        ("ejar", "Ejar - Unified Residential Lease Contract",
        [
            ("Contract Data", ""), ("Contract No.", "20123456789"), ("Contract Sealing Date", "2026/01/20"),
            ("Tenancy Start Date", "2026/02/01   1447/08/13"), ("Tenancy End Date", "2027/01/31   1448/08/23"),
            ("Lessor Data", ""), ("Name", "SPECIMEN LESSOR"), ("Tenant Data", ""), ("Name", "SPECIMEN TENANT"),
            ("Property Data", ""), ("National Address", "RIYADH, AL OLAYA"), ("Rental Units Data", ""), ("Unit No.", "12"),
            ("Financial Data", ""), ("Annual Rent", "36,000.00 SAR"), ("Total Contract Value", "36,000.00 SAR"),
        ],
        [new("Rent Payments Schedule", [
            [(56, "No."), (90, "Due Date (Hijri)"), (180, "Due Date (Gregorian)"), (290, "Amount")],
            [(56, "1"), (90, "1447/08/13"), (180, "2026/02/01"), (290, "18,000.00")],
            [(56, "2"), (90, "1448/02/13"), (180, "2026/08/01"), (290, "18,000.00")]])],
        "registration_number=20123456789;start_date=2026-02-01;start_date_hijri=1447/08/13;end_date=2027-01-31;" +
        "landlord_name_en=SPECIMEN LESSOR;tenant_name_en=SPECIMEN TENANT;unit_number=12;annual_rent=36000;currency=SAR"),
        ("tawtheeq", "Tawtheeq - Tenancy Contract, Abu Dhabi City Municipality",
        [
            ("Contract Number", "2026000123456"), ("Issue Date", "15/01/2026"), ("Contract Start Date", "01/02/2026"),
            ("Contract End Date", "31/01/2027"), ("Annual Rent", "AED 85,000"), ("Security Deposit", "AED 4,250"),
            ("Landlord Name", "SPECIMEN ESTATES LLC"), ("Tenant Name", "SPECIMEN TENANT"), ("Unit Number", "1203"),
        ], [],
        "registration_number=2026000123456;start_date=2026-02-01;end_date=2027-01-31;annual_rent=85000;" +
        "landlord_name_en=SPECIMEN ESTATES LLC;tenant_name_en=SPECIMEN TENANT;currency=AED"),
        ("residential-lease", "Government of Dubai, Land Department - Tenancy Contract",
        [
            ("Owner / Lessor Information", ""), ("Owner's Name", "SPECIMEN OWNER"), ("Lessor's Name", "SPECIMEN LESSOR LLC"),
            ("Tenant Information", ""), ("Tenant's Name", "SPECIMEN TENANT THREE"), ("Property Information", ""),
            ("Building Name", "SPECIMEN GARDENS"), ("Premises No. (DEWA)", "300123456"), ("Contract Information", ""),
            ("Contract Period", "From 01/05/2026 To 30/04/2027"), ("Annual Rent", "AED 72,000"), ("Mode of Payment", "4 Cheques"),
        ], [],
        "start_date=2026-05-01;end_date=2027-04-30;annual_rent=72000;landlord_name_en=SPECIMEN LESSOR LLC;" +
        "tenant_name_en=SPECIMEN TENANT THREE;building_name=SPECIMEN GARDENS;cheque_count=4"),
        ("commercial-lease-b", "Commercial Lease Agreement",
        [
            ("Key Lease Terms", ""), ("Lease Number", "CL-2026-0457"), ("Landlord", "SPECIMEN REAL ESTATE LLC"),
            ("Tenant", "SPECIMEN TRADING LLC"), ("Permitted Use", "Retail"), ("Lease Commencement Date", "01 April 2026"),
            ("Lease Expiry Date", "31 March 2027"), ("Annual Rent", "AED 90,000"), ("Notice Period", "90 days"),
        ],
        [new("Schedule of Payments", [
            [(56, "Cheque No"), (110, "Cheque Date"), (170, "Bank"), (280, "Description"), (350, "Amount (AED)")],
            [(56, "000451"), (110, "01-Apr-2026"), (170, "SPECIMEN BANK"), (280, "Rent"), (350, "45,000.00")],
            [(56, "000452"), (110, "01-Oct-2026"), (170, "SPECIMEN BANK"), (280, "Rent"), (350, "45,000.00")],
            [(280, "Total"), (350, "90,000.00")]])],
        "registration_number=CL-2026-0457;start_date=2026-04-01;end_date=2027-03-31;annual_rent=90000;" +
        "landlord_name_en=SPECIMEN REAL ESTATE LLC;tenant_name_en=SPECIMEN TRADING LLC;renewal_notice_days=90;schedule_grand_amount=90000"),
    ];

    /// <summary>Found fields, not-found fields and the exact flag set, as the --specimens switch checks them.</summary>
    private static void AssertAsDesigned(DocumentResult result, SpecimenSet.Expectation expect)
    {
        // A field with a blank or whitespace value counts as not found.
        var found = result.Fields.Where(f => !string.IsNullOrWhiteSpace(f.Value)).Select(f => f.Name).ToHashSet();
        Assert.All(expect.FoundFields, n => Assert.Contains(n, found));
        Assert.All(expect.NotFoundFields, n => Assert.DoesNotContain(n, found));
        // Codes are compared as sorted sets: a code raised twice counts once, and order does not
        // matter.
        Assert.Equal(expect.RedFlagCodes.Order(), result.RedFlags.Select(f => f.Code).Distinct().Order());
    }

    [Fact]
    public void Each_pack_reads_its_own_form_and_the_specimens_read_as_designed()
    {
        // Paths and expectations are paired by position, so both lists must stay in the same
        // order.
        foreach (var (path, expect) in SpecimenSet.Write(_dir).Paths.Zip(SpecimenSet.Expected))
        {
            var result = _engine.Process(path);
            Assert.Equal("ejari", result.FormFamily);
            AssertAsDesigned(result, expect);
        }

        var neutral = _engine.Process(SpecimenSet.WriteNeutral(_dir).Path);
        Assert.Equal("commercial-lease", neutral.FormFamily);
        AssertAsDesigned(neutral, SpecimenSet.NeutralExpected);
        // Fields are joined as name=value; a missing field would show as "name=" and fail the
        // match.
        Assert.Equal(
            "annual_rent=96000;annual_rent_basis=uniform;rent_schedule_total=96000;rent_schedule_years_total=96000;" +
            "schedule_grand_amount=104200;schedule_grand_vat=4970;schedule_grand_total=109170",
            string.Join(";", new[] { "annual_rent", "annual_rent_basis", "rent_schedule_total", "rent_schedule_years_total",
                "schedule_grand_amount", "schedule_grand_vat", "schedule_grand_total" }.Select(n => n + "=" + neutral.Field(n)?.Value)));
        // Four quarterly rents of 24000 with 5% VAT of 1200 make 96000 annual rent. Adding the
        // 4800 deposit, 2400 commission and 1000 fee gives the grand amount of 104200. The VAT of
        // 4800 plus 120 plus 50 is 4970, and the grand total is 109170. The deposit has no due
        // date, hence the double space.
        Assert.Equal(
        [
            "base_rent 2026-04-01 24000 1200 25200", "base_rent 2026-07-01 24000 1200 25200",
            "base_rent 2026-10-01 24000 1200 25200", "base_rent 2027-01-01 24000 1200 25200",
            "security_deposit  4800 0 4800", "commission  2400 120 2520", "registration_fee  1000 50 1050",
        ], neutral.Payments.Select(p => $"{p.ChargeType} {p.DueDate} {p.Amount} {p.VatAmount} {p.TotalAmount}"));
        // The last rent covers from its due date to the end of the term.
        Assert.Equal(("2027-01-01", "2027-03-31"), (neutral.Payments[3].CoveredFrom, neutral.Payments[3].CoveredTo));

        foreach (var page in FormPages)
        {
            var path = Path.Combine(_dir, page.Family + ".pdf");
            SpecimenPdf.Write(path, page.Title, page.Rows, "GENERATED SPECIMEN. Not a real contract.", page.Tables);
            var result = _engine.Process(path);
            Assert.Equal(page.Family, result.FormFamily);
            // Want is split on ';' and then '=', so expected values must not contain either
            // character; a failing check names the family, the field and what was read.
            foreach (var pair in page.Want.Split(';').Select(p => p.Split('=')))
                Assert.True(result.Field(pair[0])?.Value == pair[1], $"{page.Family} {pair[0]}: {result.Field(pair[0])?.Value}");
        }

        // A whole figure grouped with periods; a pack that writes each shape on its field; two
        // rents due the same day cover the same term.
        Assert.Equal("1234567", Values.Amount("SAR 1.234.567"));
        // A one-field pack given as raw JSON; the field's "shape" becomes its ShapePattern.
        var pack = PackLoader.FromJson("""{"schemaVersion":1,"family":"x","displayName":"X","documentRole":"signed-agreement","fields":[{"name":"n","labels":["No"],"rule":"Inline","shape":"[0-9]+"}]}""");
        Assert.Equal("[0-9]+", pack.Fields[0].ShapePattern);
        // Only the sequence and due date matter here; the other text fields are left null.
        PaymentRow Rent(int sequence, string due) => new(sequence, due, "500", null!, null!, null!, Confidence.High, "base_rent");
        // Both rents due 2026-01-01 cover to 2026-06-30, the day before the next distinct due
        // date, and the last covers to the term end passed in.
        Assert.Equal(["2026-06-30", "2026-06-30", "2026-12-31"],
            DerivedPeriods.Fill([Rent(1, "2026-01-01"), Rent(2, "2026-01-01"), Rent(3, "2026-07-01")], "2026-12-31").Select(p => p.CoveredTo));
    }

    [Fact]
    public void A_registration_record_and_its_agreement_in_one_file_read_as_one_merged_result()
    {
        var record = SpecimenSet.Write(_dir).Paths[0];
        var agreement = SpecimenSet.WriteNeutral(_dir).Path;
        var path = Path.Combine(_dir, "bundle.pdf");
        // Page 1 is the registration record and page 2 the signed agreement.
        File.WriteAllBytes(path, PdfMerger.Merge(record, agreement));

        var result = _engine.Process(path);

        // A merged result names both families, record first, joined with " + ".
        Assert.Equal("ejari + commercial-lease", result.FormFamily);
        var notice = Assert.Single(result.RedFlags, f => f.Code == "RF23");
        Assert.Contains("Pages 1 were read as the registration record ('ejari') and pages 2 as the signed agreement ('commercial-lease')", notice.Message);
        // The record's values stand; the agreement fills what the record lacks, and its payments.
        Assert.Equal("9900000000000002", result.Field("registration_number")?.Value);
        Assert.Equal("SPECIMEN HOLDINGS FZE", result.Field("landlord_name_en")?.Value);
        Assert.Equal("Suite 14", result.Field("unit_number")?.Value);
        // Seven payments in all, four of them base rent.
        Assert.Equal(7, result.Payments.Count);
        Assert.Equal(4, result.Payments.Count(p => p.ChargeType == "base_rent"));

        // Two contracts of one form, a page apart: the later one is fenced off, with its currency
        // and its payment schedule.
        var ejar = FormPages[0];
        // Page 1 is the Ejar form without its unit rows, with " SAR" stripped from its amounts and
        // no tables; page 2 is an annex; page 3 is the full form with its schedule.
        var pages = new[] { "first", "annex", "second" }.Select(n => Path.Combine(_dir, n + ".pdf")).ToArray();
        SpecimenPdf.Write(pages[0], ejar.Title, [.. ejar.Rows.Where(r => !r.Item1.StartsWith("Unit No") && !r.Item1.StartsWith("Rental Units"))
            .Select(r => r.Item2.EndsWith(" SAR") ? (r.Item1, r.Item2[..^4]) : r)]);
        SpecimenPdf.Write(pages[1], "Annex", [("Notes", "None")]);
        SpecimenPdf.Write(pages[2], ejar.Title, ejar.Rows, null, ejar.Tables);
        File.WriteAllBytes(path, PdfMerger.Merge(pages));
        var fenced = _engine.Process(path);
        // Page 3 is excluded, so its unit number, its currency and its payment schedule are all
        // dropped from the result.
        Assert.Contains(fenced.RedFlags, f => f.Code == "RF23" && f.Message.Contains("pages 3 were excluded"));
        Assert.Equal(("20123456789", null, null), (fenced.Field("registration_number")?.Value, fenced.Field("unit_number")?.Value, fenced.Field("currency")?.Value));
        Assert.Empty(fenced.Payments);
    }

    [Fact]
    public void A_batch_flags_an_unclaimed_file_keeps_going_past_an_unreadable_one_and_marks_a_shared_number()
    {
        var first = SpecimenSet.WriteNeutralAs(_dir, "first.pdf");
        var second = SpecimenSet.WriteNeutralAs(_dir, "second.pdf");
        var other = Path.Combine(_dir, "policy.pdf");
        SpecimenPdf.Write(other, "Exchange Policy",
            [("Returns", "Accepted within 14 days with the receipt"), ("Refunds", "To the original card only")], "Store notice.");
        var broken = Path.Combine(_dir, "broken.pdf");
        File.WriteAllText(broken, "%PDF-1.4 this is not a document");

        // The broken file sits in the middle so the test shows the batch continues past it.
        var results = _engine.ProcessBatch([first, broken, other, second]);

        // Results come back in input order, one per file.
        Assert.Equal(["first.pdf", "broken.pdf", "policy.pdf", "second.pdf"], results.Select(r => r.SourceFile));
        Assert.Equal(["ERR"], results[1].RedFlags.Select(f => f.Code));
        Assert.Null(results[2].FormFamily);
        // A page no pack claims gets no form family and only RF10.
        Assert.Equal(["RF10"], results[2].RedFlags.Select(f => f.Code));
        foreach (var read in new[] { results[0], results[3] })
        {
            Assert.Equal("commercial-lease", read.FormFamily);
            // The two copies of the neutral specimen share a number containing "LR2026", and each
            // is flagged RF06 for it.
            Assert.Contains(read.RedFlags, f => f.Code == "RF06" && f.Message.Contains("LR2026"));
        }
    }
}
