/*
 * Resolves every export caption through one lookup function. English reads the built-in table
 * directly, and From wraps a caller's lookup so that a missing or empty text falls back to that
 * table. The sheet, report and key-date properties resolve fixed keys through Text, which shows
 * the key itself when even English has no entry. Column, ReportHeader and KeyDateKind build their
 * keys from a prefix and a name. ReportHeader tries the rent-roll header key first and then the
 * plain column header, so a report column without its own key still gets a readable label.
 */
namespace ZenriTra.Core.Export;

/// <summary>
/// The words an export is written in: sheet names, column headers, report captions and key-date
/// names. English is the built-in table; <see cref="From"/> takes another language's table by key
/// (the Shell's <c>Strings.resx</c> keys) and falls back to English for any key it lacks.
/// </summary>
public sealed class ExportLabels
{
    /// <summary>The rent roll's columns, in sheet order; each has an <c>ExportReport_H_</c> header.</summary>
    public static IReadOnlyList<string> RentRollColumns { get; } = new[]
    {
        "contract_id", "registration_number", "tenant_name_en", "landlord_name_en", "building_name", "unit_number",
        "start_date", "end_date", "annual_rent", "currency", "security_deposit", "needs_review", "red_flags",
    };

    /// <summary>
    /// The lookups below build keys by concatenation: ExportCol_ plus a canonical column,
    /// ExportReport_H_ plus a column, and ExportKeyDate_ plus a KeyDateKind member name. A new
    /// column or kind needs its key here, or it falls back to its raw name. The texts holding {0}
    /// and {1} are composite format strings, not finished captions.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EnglishTexts = new Dictionary<string, string>
    {
        ["ExportSheet_Contracts"] = "Contracts",
        ["ExportSheet_Payments"] = "Payments",
        ["ExportSheet_KeyDates"] = "Key Dates",
        ["ExportSheet_RentRoll"] = "Rent roll",
        ["ExportSheet_Summary"] = "Summary",
        ["ExportSheet_Import"] = "Import",
        ["ExportReport_Title"] = "Portfolio summary",
        ["ExportReport_Generated"] = "Generated {0}",
        ["ExportReport_Contracts"] = "Contracts",
        ["ExportReport_Unspecified"] = "Unspecified currency",
        ["ExportReport_RentByCurrency"] = "Annual rent by currency",
        ["ExportReport_Expiring90"] = "Expiring within 90 days",
        ["ExportReport_Expiring180"] = "Expiring within 180 days",
        ["ExportReport_Flagged"] = "Flagged for review",
        ["ExportReport_RedFlags"] = "Red flags",
        ["ExportReport_H_contract_id"] = "Contract ID",
        ["ExportReport_H_registration_number"] = "Registration no",
        ["ExportReport_H_tenant_name_en"] = "Tenant",
        ["ExportReport_H_landlord_name_en"] = "Landlord",
        ["ExportReport_H_building_name"] = "Building",
        ["ExportReport_H_unit_number"] = "Unit",
        ["ExportReport_H_start_date"] = "Start date",
        ["ExportReport_H_end_date"] = "End date",
        ["ExportReport_H_annual_rent"] = "Annual rent",
        ["ExportReport_H_currency"] = "Currency",
        ["ExportReport_H_security_deposit"] = "Security deposit",
        ["ExportReport_H_needs_review"] = "Needs review",
        ["ExportReport_H_red_flags"] = "Red flags",
        ["ExportKeyDate_Start"] = "Start",
        ["ExportKeyDate_End"] = "End",
        ["ExportKeyDate_NoticeBy"] = "Notice by",
        ["ExportKeyDate_PaymentDue"] = "Payment due",
        ["ExportKeyDate_Payment"] = "Payment {0}",
        ["ExportKeyDate_Title"] = "{0}: {1}",
        ["ExportKeyDate_NoticeBasis"] = "End date {0} less {1} days' notice",
        ["ExportCol_contract_id"] = "Contract ID",
        ["ExportCol_form_type"] = "Document type",
        ["ExportCol_registration_number"] = "Registration number",
        ["ExportCol_landlord_name_en"] = "Landlord",
        ["ExportCol_landlord_name_ar"] = "Landlord (Arabic)",
        ["ExportCol_tenant_name_en"] = "Tenant",
        ["ExportCol_tenant_name_ar"] = "Tenant (Arabic)",
        ["ExportCol_property_location"] = "Property location",
        ["ExportCol_building_name"] = "Building",
        ["ExportCol_unit_number"] = "Unit",
        ["ExportCol_property_type"] = "Property type",
        ["ExportCol_start_date"] = "Start date",
        ["ExportCol_start_date_hijri"] = "Start date (Hijri)",
        ["ExportCol_end_date"] = "End date",
        ["ExportCol_end_date_hijri"] = "End date (Hijri)",
        ["ExportCol_contract_period_months"] = "Contract period (months)",
        ["ExportCol_annual_rent"] = "Annual rent",
        ["ExportCol_currency"] = "Currency",
        ["ExportCol_contract_value"] = "Contract value",
        ["ExportCol_security_deposit"] = "Security deposit",
        ["ExportCol_cheque_count"] = "Cheques",
        ["ExportCol_renewal_notice_days"] = "Renewal notice period (days)",
        ["ExportCol_renewal_terms"] = "Renewal terms",
        ["ExportCol_source_file"] = "Source file",
        ["ExportCol_source_pages"] = "Source pages",
        ["ExportCol_extraction_tier"] = "Extraction tier",
        ["ExportCol_row_confidence"] = "Row confidence",
        ["ExportCol_needs_review"] = "Needs review",
        ["ExportCol_red_flags"] = "Red flags",
        ["ExportCol_contract_date"] = "Contract date",
        ["ExportCol_extraction_route"] = "Extraction route",
        ["ExportCol_fields_from_second_document"] = "Fields from a second document",
        ["ExportCol_property_usage"] = "Property usage",
        ["ExportCol_seq"] = "#",
        ["ExportCol_due_date"] = "Due date",
        ["ExportCol_due_date_hijri"] = "Due date (Hijri)",
        ["ExportCol_amount"] = "Amount",
        ["ExportCol_cheque_number"] = "Cheque number",
        ["ExportCol_bank_name"] = "Bank",
        ["ExportCol_confidence"] = "Confidence",
        ["ExportCol_charge_type"] = "Charge type",
        ["ExportCol_charge_label"] = "Charge",
        ["ExportCol_period_label"] = "Period",
        ["ExportCol_covered_from"] = "Covered from",
        ["ExportCol_covered_to"] = "Covered to",
        ["ExportCol_vat_amount"] = "VAT",
        ["ExportCol_total_amount"] = "Total",
        ["ExportCol_origin"] = "Origin",
        ["ExportCol_contract_reference"] = "Contract reference",
        ["ExportCol_kind"] = "Kind",
        ["ExportCol_key_date"] = "Key date",
        ["ExportCol_payment_seq"] = "Payment #",
        ["ExportCol_calculated_from"] = "Calculated from",
        ["ExportCol_form_family"] = "Form family",
        ["ExportCol_tier"] = "Tier",
        ["ExportCol_status"] = "Status",
        ["ExportCol_detail"] = "Detail",
    };

    /// <summary>
    /// Returns the text for a key, or null when there is none. Every caption goes through it, and
    /// in both kinds of instance the English fallback is already built in.
    /// </summary>
    private readonly Func<string, string?> _lookup;

    /// <summary>
    /// Private, so the only instances are English and those made by From.
    /// </summary>
    private ExportLabels(Func<string, string?> lookup) => _lookup = lookup;

    /// <summary>
    /// GetValueOrDefault returns null for an absent key, which Text, Column and the other accessors
    /// turn into the key or the column name.
    /// </summary>
    public static ExportLabels English { get; } = new(key => EnglishTexts.GetValueOrDefault(key));

    /// <summary>Labels from another table; a key it lacks (or leaves empty) reads as English.</summary>
    public static ExportLabels From(Func<string, string?> lookup)
        => new(key => lookup(key) is { Length: > 0 } text ? text : EnglishTexts.GetValueOrDefault(key));

    /// <summary>
    /// A key absent even from English shows as the key itself; a missing ExportSheet_Summary would
    /// read ExportSheet_Summary, so the gap shows in the output.
    /// </summary>
    private string Text(string key) => _lookup(key) ?? key;

    /// <summary>
    /// Each property calls the lookup on every read; nothing is cached.
    /// </summary>
    public string SheetContracts => Text("ExportSheet_Contracts");
    public string SheetPayments => Text("ExportSheet_Payments");
    public string SheetKeyDates => Text("ExportSheet_KeyDates");
    public string SheetRentRoll => Text("ExportSheet_RentRoll");
    public string SheetSummary => Text("ExportSheet_Summary");
    public string SheetImport => Text("ExportSheet_Import");
    /// <summary>
    /// In the English table ReportGenerated holds a {0} placeholder, while the other report
    /// captions are plain text.
    /// </summary>
    public string ReportTitle => Text("ExportReport_Title");
    public string ReportGenerated => Text("ExportReport_Generated");
    public string ReportContracts => Text("ExportReport_Contracts");
    public string ReportUnspecified => Text("ExportReport_Unspecified");
    public string ReportRentByCurrency => Text("ExportReport_RentByCurrency");
    public string ReportExpiring90 => Text("ExportReport_Expiring90");
    public string ReportExpiring180 => Text("ExportReport_Expiring180");
    public string ReportFlagged => Text("ExportReport_Flagged");
    public string ReportRedFlags => Text("ExportReport_RedFlags");
    /// <summary>Format: {0} is the payment's sequence number.</summary>
    public string KeyDatePayment => Text("ExportKeyDate_Payment");
    /// <summary>Format: {0} is the contract reference, {1} what the date is.</summary>
    public string KeyDateTitle => Text("ExportKeyDate_Title");
    /// <summary>Format: {0} is the end date, {1} the notice period in days.</summary>
    public string KeyDateNoticeBasis => Text("ExportKeyDate_NoticeBasis");

    /// <summary>The header of a canonical column; an unknown column is headed by its own name.</summary>
    public string Column(string canonicalColumn) => _lookup("ExportCol_" + canonicalColumn) ?? canonicalColumn;

    /// <summary>
    /// Tries ExportReport_H_ first, then falls through to the ExportCol_ header, and finally to the
    /// bare column name. For example, annual_rent reads Annual rent from its report key, and
    /// form_type, which has no report key, reads Document type.
    /// </summary>
    public string ReportHeader(string column) => _lookup("ExportReport_H_" + column) ?? Column(column);

    /// <summary>
    /// The key is built from the enum member's name, so a member with no matching ExportKeyDate_
    /// entry in either table is captioned by that name.
    /// </summary>
    public string KeyDateKind(ZenriTra.Core.KeyDates.KeyDateKind kind) => _lookup("ExportKeyDate_" + kind) ?? kind.ToString();
}
