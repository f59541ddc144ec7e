/*
 * Writes specimen tenancy-contract PDFs from fixed label/value tables through SpecimenPdf.Write,
 * and pairs each file with an Expectation listing the fields that should be found, those that
 * should not, and the red-flag codes expected. Write produces the three Ejari-style specimens in
 * the order of Expected and returns the placed boxes of the first one only. The WriteNeutral
 * methods produce the commercial lease, which carries two embedded schedules, plus copies of it
 * with some rows changed or removed. ComposedShowcase needs the boxes returned by Write, so Write
 * must run before it.
 */
using ZenriTra.Core;
using ZenriTra.Packs;

namespace ZenriTra.Shell;

/// <summary>
/// The showcase specimens, described once. The PDFs are written from this, and for each file and
/// each field it states what should be found. It checks the printed behaviour and never a real
/// contract.
/// </summary>
internal static class SpecimenSet
{
    private const string Header =
        "Ejari Tenancy Contract Registration, Land Department, Real Estate Regulatory Agency (RERA)";

    /// <summary>Stamped near each specimen so it cannot be mistaken for a real contract.</summary>
    private const string Subtitle =
        "GENERATED SPECIMEN. Not a real contract. Every name, number and amount on this page is invented.";

    /// <summary>
    /// FileName links an expectation to the file that Write or WriteNeutral creates. The three
    /// arrays are compared against the result by field name and by red-flag code.
    /// </summary>
    internal sealed record Expectation(
        string FileName,
        string[] FoundFields,
        string[] NotFoundFields,
        string[] RedFlagCodes);

    /// <summary>
    /// None of the three Ejari label tables carries an Arabic name row, so every Ejari expectation
    /// lists both names as not found.
    /// </summary>
    private static readonly string[] ArabicNames = ["landlord_name_ar", "tenant_name_ar"];

    /// <summary>The ordinary case's full core set; specimen 1 finds all of it, specimen 2 all but tenant_name_en.</summary>
    private static readonly string[] CoreFound =
    [
        "registration_number", "contract_date", "start_date", "end_date", "contract_value", "annual_rent",
        "security_deposit", "landlord_name_en", "tenant_name_en", "building_name", "currency"
    ];

    /// <summary>
    /// Row order matters. ComposedShowcase reads the placed boxes by position: 0 is the contract
    /// number, 4 the contract amount, 7 and 8 the owner and tenant, and 9 the building. Inserting
    /// or reordering rows here shifts every box it points at.
    /// </summary>
    private static readonly (string Label, string Value)[] Clean =
    [
        ("Contract No:", "9900000000000002"),
        ("Registration Date:", "03/03/2026"),
        ("Start Date", "01/04/2026"),
        ("End Date", "31/03/2027"),
        ("Contract Amount", "96,000.00 AED"),
        ("Annual Amount", "96,000.00 AED"),
        ("Security Deposit", "4,800.00 AED"),
        ("Owner Name", "SPECIMEN HOLDINGS FZE"),
        ("Tenant Name", "SPECIMEN TENANT TWO"),
        ("Building Name", "SPECIMEN RESIDENCES 4"),
    ];

    /// <summary>
    /// There is no Tenant Name row, which is why tenant_name_en is moved to the not-found list. The
    /// deposit is 60,000 against 240,000, a quarter of the rent, whereas Clean has 4,800 against
    /// 96,000, which is 5%.
    /// </summary>
    private static readonly (string Label, string Value)[] Flagged =
    [
        ("Contract No:", "9900000000000003"),
        ("Registration Date:", "10/05/2026"),
        ("Start Date", "01/06/2026"),
        ("End Date", "31/05/2027"),
        ("Contract Amount", "240,000.00 AED"),
        ("Annual Amount", "240,000.00 AED"),
        ("Security Deposit", "60,000.00 AED"),
        ("Owner Name", "SPECIMEN PROPERTIES LLC"),
        ("Building Name", "SPECIMEN PLAZA 7"),
    ];

    /// <summary>
    /// The end date 30/06/2026 falls one day before the start date 01/07/2026. The other rows
    /// mirror Clean's shape, so that inverted range is the only thing that distinguishes this
    /// specimen.
    /// </summary>
    private static readonly (string Label, string Value)[] Dates =
    [
        ("Contract No:", "9900000000000004"),
        ("Registration Date:", "12/06/2026"),
        ("Start Date", "01/07/2026"),
        ("End Date", "30/06/2026"),
        ("Contract Amount", "150,000.00 AED"),
        ("Annual Amount", "150,000.00 AED"),
        ("Security Deposit", "7,500.00 AED"),
        ("Owner Name", "SPECIMEN VENTURES DMCC"),
        ("Tenant Name", "SPECIMEN TENANT FOUR"),
        ("Building Name", "SPECIMEN COURT 9"),
    ];

    /// <summary>
    /// Write looks up file names by index 0, 1 and 2, so these entries must stay in the same order
    /// as the Clean, Flagged and Dates tables. The flagged entry removes tenant_name_en from
    /// CoreFound, leaving ten fields, and adds it to the not-found list.
    /// </summary>
    internal static readonly IReadOnlyList<Expectation> Expected =
    [
        new(
            "specimen-ejari-clean.pdf",
            CoreFound,
            ArabicNames,
            ["RF11"]),

        new(
            "specimen-ejari-flagged.pdf",
            [.. CoreFound.Where(f => f != "tenant_name_en")],
            [.. ArabicNames, "tenant_name_en"],
            ["RF03", "RF05", "RF11"]),

        new(
            "specimen-ejari-dates.pdf",
            CoreFound,
            ArabicNames,
            ["RF01", "RF11"]),
    ];

    // Specimen 4: the commercial lease, with its particulars and two embedded schedules.
    private static readonly (string Label, string Value)[] NeutralCommercial =
    [
        ("Reference No.", "LR2026   01-April-2026"),
        ("Unit Reference No:", "Suite 14"),
        ("Contract Type:", "Fixed Term, Renewable"),
        ("Lessor Name:", "SPECIMEN HOLDINGS LTD"),
        ("Lessee Name:", "SPECIMEN TENANT ONE"),
        ("Property:", "Meridian Business Park, Building 4"),
        ("Lease Type:", "Office"),
        ("Rent Commencement:", "01-April-2026"),
        ("Expiration Date:", "31-March-2027"),
        ("Total Base Rent", "96,000.00"),
        ("Security Deposit", "4,800.00"),
    ];

    private const string CommercialHeader = "Particulars of Lease";

    // Column centres of the embedded schedules.
    private const double BrCharge = 56, BrPeriod = 115, BrFrom = 152, BrTo = 211,
        BrArea = 270, BrAnnual = 316, BrCalc = 366, BrEsc = 421;

    /// <summary>
    /// Each cell in the tables below pairs one of these x positions with its text. A row can
    /// therefore leave columns empty, as both totals rows do, placing their labels under the Per
    /// Area or Cheque Date column.
    /// </summary>
    private const double PsPeriod = 56, PsNo = 93, PsCharge = 152, PsDue = 233,
        PsAmount = 292, PsVat = 342, PsTotal = 388;

    /// <summary>
    /// The figures are kept consistent by hand. The net column is 4 × 24,000 + 4,800 + 2,400 +
    /// 1,000 = 104,200. The VAT column is 4 × 1,200 + 0 + 120 + 50 = 4,970. Together these give
    /// 109,170, and the four rent rows also add up to the 96,000 base rent.
    /// </summary>
    private static readonly IReadOnlyList<SpecimenPdf.SpecimenTable> CommercialTables =
    [
        new SpecimenPdf.SpecimenTable(
                "Base Rent Schedule",
                [
                    [(BrCharge, "Charge Desc"), (BrPeriod, "Period"), (BrFrom, "From Date"), (BrTo, "To Date"),
                     (BrArea, "Per Area"), (BrAnnual, "Annual"), (BrCalc, "Calculated"), (BrEsc, "Escalation")],
                    [(BrCharge, "Basic Rent"), (BrPeriod, "Year 1"), (BrFrom, "01-Apr-2026"), (BrTo, "31-Mar-2027"),
                     (BrArea, "12.50"), (BrAnnual, "96,000.00"), (BrCalc, "96,000.00"), (BrEsc, "-")],
                    [(BrArea, "Total Base Rent"), (BrCalc, "96,000.00")],
                ]),
        new SpecimenPdf.SpecimenTable(
                "Payment Schedule",
                [
                    [(PsPeriod, "Period"), (PsNo, "Payment No"), (PsCharge, "Payment Against"),
                     (PsDue, "Cheque Date"), (PsAmount, "Amount"), (PsVat, "VAT"), (PsTotal, "Total")],
                    Rent("1st Payment", "01-Apr-2026"),
                    Rent("2nd Payment", "01-Jul-2026"),
                    Rent("3rd Payment", "01-Oct-2026"),
                    Rent("4th Payment", "01-Jan-2027"),
                    OneTime("Security Deposit", "4,800.00", "0.00", "4,800.00"),
                    OneTime("Commission", "2,400.00", "120.00", "2,520.00"),
                    OneTime("Registration Fee", "1,000.00", "50.00", "1,050.00"),
                    [(PsDue, "Grand Total"), (PsAmount, "104,200.00"), (PsVat, "4,970.00"), (PsTotal, "109,170.00")],
                ]),
    ];

    /// <summary>
    /// Each quarterly rent row is 24,000 net with 1,200 VAT, which is 5%, giving 25,200. Only the
    /// ordinal and the cheque date vary.
    /// </summary>
    private static IReadOnlyList<(double X, string Text)> Rent(string ordinal, string date) =>
        [(PsPeriod, "Year 1"), (PsNo, ordinal), (PsCharge, "Base Rent"), (PsDue, date),
         (PsAmount, "24,000.00"), (PsVat, "1,200.00"), (PsTotal, "25,200.00")];

    /// <summary>
    /// No arithmetic happens here: the caller passes net, VAT and total as text. Any change to a
    /// charge must also be made by hand to the Grand Total row.
    /// </summary>
    private static IReadOnlyList<(double X, string Text)> OneTime(string charge, string net, string vat, string total) =>
        [(PsPeriod, "Year 1"), (PsNo, "One Time"), (PsCharge, charge), (PsDue, "Current Dated"),
         (PsAmount, net), (PsVat, vat), (PsTotal, total)];

    /// <summary>
    /// The commercial amounts carry no currency text, unlike the AED-suffixed Ejari values, and
    /// currency is expected to be missing.
    /// </summary>
    internal static readonly Expectation NeutralExpected = new(
        "specimen-commercial-clean.pdf",
        [
            "registration_number", "contract_date", "unit_number", "renewal_terms", "landlord_name_en",
            "tenant_name_en", "property_location", "property_type", "start_date", "end_date",
            "contract_value", "security_deposit", "annual_rent", "annual_rent_basis", "rent_schedule_total",
            "rent_schedule_years_total", "schedule_grand_amount", "schedule_grand_vat", "schedule_grand_total",
        ],
        ["currency"],
        ["RF09", "RF17"]);

    /// <summary>
    /// CreateDirectory does nothing when the folder already exists, so repeated runs overwrite the
    /// file in place.
    /// </summary>
    internal static (string Path, IReadOnlyList<PlacedValue> Boxes) WriteNeutral(string dir)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, NeutralExpected.FileName);
        var boxes = SpecimenPdf.Write(path, CommercialHeader, NeutralCommercial, Subtitle, CommercialTables);
        return (path, boxes);
    }

    /// <summary>The commercial specimen written unchanged under another file name.</summary>
    internal static string WriteNeutralAs(string dir, string fileName)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, fileName);
        SpecimenPdf.Write(path, CommercialHeader, NeutralCommercial, Subtitle, CommercialTables);
        return path;
    }

    /// <summary>
    /// Variant copy of the commercial specimen with replaced header strings: the reference ahead of
    /// the date, the unit and the tenant. The layout stays identical, only that text varies.
    /// </summary>
    internal static string WriteNeutralVariant(string dir, string fileName, string reference, string unit,
        string tenant)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, fileName);
        // Only three labels are replaced, and every other row passes through unchanged. For
        // example, reference "LR2027" becomes "LR2027   01-April-2026", keeping the three-space
        // gap and the date. The tables are shared, so the schedules stay identical across
        // variants.
        var rows = NeutralCommercial
            .Select(r => r.Label switch
            {
                "Reference No." => (r.Label, reference + "   01-April-2026"),
                "Unit Reference No:" => (r.Label, unit),
                "Lessee Name:" => (r.Label, tenant),
                _ => r,
            })
            .ToList();
        SpecimenPdf.Write(path, CommercialHeader, rows, Subtitle, CommercialTables);
        return path;
    }

    /// <summary>Particulars variant without the tenant label, so tenant_name_en is not found.</summary>
    internal static string WriteNeutralMissingTenant(string dir, string fileName)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, fileName);
        // Filtering keeps the remaining rows in their original order. Only the particulars lose
        // the tenant, and the schedules are unchanged.
        var rows = NeutralCommercial.Where(r => r.Label != "Lessee Name:").ToList();
        SpecimenPdf.Write(path, CommercialHeader, rows, Subtitle, CommercialTables);
        return path;
    }

    /// <summary>Writes the three specimens and returns their paths and where each value of the first was placed.</summary>
    internal static (List<string> Paths, IReadOnlyList<PlacedValue> Boxes) Write(string dir)
    {
        Directory.CreateDirectory(dir);
        var paths = new List<string>();
        // Only the first specimen's boxes are kept, because only ComposedShowcase consumes
        // placements. The other two results are discarded.
        var boxes = SpecimenPdf.Write(Path.Combine(dir, Expected[0].FileName), Header, Clean, Subtitle);
        paths.Add(Path.Combine(dir, Expected[0].FileName));
        _ = SpecimenPdf.Write(Path.Combine(dir, Expected[1].FileName), Header, Flagged, Subtitle);
        paths.Add(Path.Combine(dir, Expected[1].FileName));
        _ = SpecimenPdf.Write(Path.Combine(dir, Expected[2].FileName), Header, Dates, Subtitle);
        paths.Add(Path.Combine(dir, Expected[2].FileName));
        return (paths, boxes);
    }

    /// <summary>
    /// A composed result for specimen 1 as the showcase presents it: most values read
    /// <see cref="Confidence.Low"/>, one keeps its Arabic digit raw, and each field points at the
    /// box where its value was placed.
    /// </summary>
    internal static DocumentResult ComposedShowcase(string cleanSpecimenPath, IReadOnlyList<PlacedValue> boxes)
    {
        // Each field names the index of a Clean row's box. The Arabic names reuse boxes 7 and 8 of
        // the English names, so they point at the same place on the page. When raw is null, the
        // placed text is used. security_deposit instead supplies its own raw text, which differs
        // from what was printed.
        var fields = new[]
        {
            Field("registration_number", "9900000000000002", 0, Confidence.Low, raw: null),
            Field("contract_date", "2026-03-03", 1, Confidence.Low, raw: null),
            Field("start_date", "2026-04-01", 2, Confidence.Low, raw: null),
            Field("end_date", "2027-03-31", 3, Confidence.Low, raw: null),
            Field("contract_value", "96000.00", 4, Confidence.Low, raw: null),
            Field("annual_rent", "96000.00", 5, Confidence.Low, raw: null),
            Field("security_deposit", "4800.00", 6, Confidence.Medium, raw: "٤٨٠٠ AED"),
            Field("landlord_name_en", "SPECIMEN HOLDINGS FZE", 7, Confidence.Low, raw: null),
            Field("tenant_name_en", "SPECIMEN TENANT TWO", 8, Confidence.Low, raw: null),
            Field("landlord_name_ar", "شركة النموذج للعقارات ذ.م.م", 7, Confidence.Low, raw: null),
            Field("tenant_name_ar", "نموذج مستأجر تجريبي", 8, Confidence.Medium, raw: null),
            Field("building_name", "برج النموذج Tower 4", 9, Confidence.Low, raw: null),
        };

        // The returned file name is only the leaf of the path. The four payment rows follow the
        // quarterly dates of the commercial schedule, each 24,000.
        return new DocumentResult(
            Path.GetFileName(cleanSpecimenPath),
            "ejari",
            ExtractionTier.TemplateText,
            fields,
            [new RedFlag("RF03", "Composed showcase: a deposit outside the norm band.", "security_deposit")],
            [
                new PaymentRow(1, "2026-04-01", "24000.00", "AED", "000101", "بنك النموذج الوطني", Confidence.Low, "base_rent"),
                new PaymentRow(2, "2026-07-01", "24000.00", "AED", "000102", "بنك النموذج الوطني", Confidence.Low, "base_rent"),
                new PaymentRow(3, "2026-10-01", "24000.00", "AED", "000103", "بنك النموذج الوطني", Confidence.Medium, "base_rent"),
                new PaymentRow(4, "2027-01-01", "24000.00", "AED", "000104", "بنك النموذج الوطني", Confidence.Low, "base_rent"),
            ],
            ExtractionRoute.Text);

        // Field captures boxes from the enclosing method. Every provenance is placed on page 1
        // with the box's X, Y, Width and Height. Indexes 0 to 9 depend on Clean having produced
        // ten boxes.
        ExtractedField Field(string name, string value, int box, Confidence c, string? raw = null) =>
            new(name, value, raw ?? boxes[box].Text, c, new Provenance(1, boxes[box].X, boxes[box].Y, boxes[box].Width, boxes[box].Height), ExtractionTier.TemplateText);
    }
}
