
namespace ZenriTra.Core.Schema;

/// <summary>The ontology, as data. One contract row, one payment row per schedule item; Excel/on-prem are projections of this.
/// The column set is extended by policy columns and fields_from_second_document.</summary>
public static class ContractSchema
{
    /// <summary>Per-row diagnostics present as source/confidence/evidence bundles in the core `field.*` set
    /// — they never become row columns, so consumers must treat them as absent.</summary>
    public static readonly IReadOnlySet<string> InternalDiagnostics = new HashSet<string>
    {
        "schedule_grand_amount", "schedule_grand_vat", "schedule_grand_total", "rent_schedule_total", "rent_schedule_years_total",
        "annual_rent_basis", "rent_schedule_year_spans",
    };

    /// <summary>
    /// Exact, case-sensitive membership test against InternalDiagnostics; SecondDocumentFields uses
    /// it to keep these diagnostics out of the fields_from_second_document list.
    /// </summary>
    public static bool IsInternal(string name) => InternalDiagnostics.Contains(name);

    /// <summary>
    /// Column order here is the row's column order; ToContractRow seeds every name with an empty
    /// string, so each row carries all of them even when nothing was extracted.
    /// </summary>
    public static readonly IReadOnlyList<string> Columns = new[]
    {
        "contract_id", "form_type", "registration_number",
        "landlord_name_en", "landlord_name_ar", "tenant_name_en", "tenant_name_ar",
        "property_location", "building_name", "unit_number", "property_type",
        "start_date", "start_date_hijri", "end_date", "end_date_hijri", "contract_period_months",
        "annual_rent", "currency", "contract_value", "security_deposit", "cheque_count",
        "renewal_notice_days", "renewal_terms",
        "source_file", "source_pages", "extraction_tier", "row_confidence", "needs_review", "red_flags",
        // additions
        "contract_date", "extraction_route", "fields_from_second_document", "property_usage",
    };

    public static readonly IReadOnlyList<string> PaymentColumns = new[]
    {
        "contract_id", "seq", "due_date", "due_date_hijri", "amount", "currency", "cheque_number", "bank_name", "confidence",
        // populated only where the schedule carried the parsed column
        "charge_type", "charge_label", "period_label", "covered_from", "covered_to", "vat_amount", "total_amount", "origin",
    };

    // Additive derived ontology. Unlike the payment/core columns, all are always declared, with
    // empty cells where a row/kind lacks a value — an explicit, legitimate empty, not an absence.
    public static readonly IReadOnlyList<string> KeyDateColumns = new[]
    { "contract_id", "contract_reference", "kind", "key_date", "payment_seq", "calculated_from", "source_file" };

    // Canonical machine forms; everything else passes through verbatim.
    public static readonly IReadOnlySet<string> DateColumns = new HashSet<string>
    {
        "start_date", "end_date", "contract_date", "due_date", "covered_from", "covered_to", "key_date",
    };

    public static readonly IReadOnlySet<string> NumberColumns = new HashSet<string>
    {
        "annual_rent", "contract_value", "security_deposit", "contract_period_months", "cheque_count", "renewal_notice_days",
        "amount", "vat_amount", "total_amount",
    };

    /// <param name="flags">The pack's flags for this contract — part of the row under the producing pack's policy
    /// so the caller supplies them; <c>red_flags</c> and <c>needs_review</c> project from it.</param>
    public static IReadOnlyDictionary<string, string> ToContractRow(DocumentResult doc, string contractId, IReadOnlyList<RedFlag> flags)
    {
        // Every declared column is pre-filled with "" before any value is written, so a field the
        // document lacks still shows up as an empty cell rather than a missing key.
        var row = new Dictionary<string, string>();
        foreach (var c in Columns) row[c] = "";
        row["contract_id"] = contractId;
        row["form_type"] = doc.FormFamily ?? "";
        // A field that is absent and a field whose Value is null both end up as "" in the row.
        string? gv(string n) => doc.Field(n)?.Value;
        var vals = new[]
        {
            "registration_number", "landlord_name_en", "landlord_name_ar", "tenant_name_en", "tenant_name_ar",
            "property_location", "building_name", "unit_number", "property_type", "start_date", "start_date_hijri", "end_date", "end_date_hijri", "contract_period_months",
            "annual_rent", "currency", "contract_value", "security_deposit", "cheque_count", "renewal_notice_days", "renewal_terms", "contract_date", "property_usage",
        };
        foreach (var k in vals) row[k] = gv(k) ?? "";
        row["source_file"] = doc.SourceFile;
        row["source_pages"] = SourcePages(doc);
        row["extraction_tier"] = doc.Tier.ToString();
        row["extraction_route"] = doc.Route.ToString();       // additive, always populated (not schema migration)
        var confidence = RowConfidence(doc);   // a document-wide quality proxy per critical field
        row["row_confidence"] = confidence.ToString();
        // Repeated flag codes are collapsed, but needs_review below uses flags.Count, so duplicate
        // flags still count toward review.
        var names = string.Join(";", flags.Select(f => f.Code).Distinct());
        // Review is forced by anything below High confidence or by any flag at all; for example,
        // High confidence plus one flag gives "true".
        row["needs_review"] = confidence != Confidence.High || flags.Count > 0 ? "true" : "false";
        row["red_flags"] = names;
        row["fields_from_second_document"] = SecondDocumentFields(doc);
        return row;
    }

    private static readonly string[] CriticalFields = { "registration_number", "start_date", "end_date", "annual_rent", "landlord_name_en", "tenant_name_en" };

    /// <summary>Row confidence = the minimum confidence over the CRITICAL fields. Absent critical fields
    /// (none of the critical fields has a value) project Low.</summary>
    public static Confidence RowConfidence(DocumentResult doc)
    {
        // Only critical fields that exist and hold a non-null value are scored, so a missing field
        // does not pull the minimum down; for example, High, Medium and four absent fields give
        // Medium.
        var confidences = CriticalFields.Select(doc.Field).Where(f => f is not null && f!.Value is not null).Select(f => f!.Confidence).ToList();
        // When no critical field has a value, Min would throw on the empty list, so Low is
        // returned instead.
        if (confidences.Count == 0) return Confidence.Low;
        return confidences.Min();
    }

    /// <summary>Names, once each, of the fields the second document of a composite resolved — the
    /// empty string for single packs, exactly as <c>fields_from_second_document</c> always was.</summary>
    private static string SecondDocumentFields(DocumentResult doc)
    {
        // A composite family name is expected to read "A + B"; any other number of parts,
        // including no family at all, gives no second-document list.
        var parts = (doc.FormFamily ?? "").Split(Extraction.BundleMerge.FamilyJoin);
        if (parts.Length != 2) return "";
        var second = parts[1];
        // Names are sorted with ordinal comparison and de-duplicated, so the cell reads the same
        // on every run regardless of field order.
        return string.Join(";", doc.Fields.Where(f => f.Value is not null && string.Equals(f.SourceFamily, second, StringComparison.Ordinal) && !IsInternal(f.Name)).Select(f => f.Name).Distinct().OrderBy(n => n, StringComparer.Ordinal));
    }

    private static string SourcePages(DocumentResult doc)
    {
        // Page numbers are listed once each and in ascending order; for example, fields on pages
        // 3, 1 and 3 give "1,3".
        var pages = doc.Fields.Where(f => f.Provenance is not null).Select(f => f.Provenance!.Page).Distinct().OrderBy(p => p).ToList();
        return pages.Count == 0 ? "" : string.Join(",", pages);
    }
}
