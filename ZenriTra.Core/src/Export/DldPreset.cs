/*
 * Writes the contract rows into a single-sheet workbook, with a header row and then one row per
 * contract. The fixed Layout table sets the English headers and the column order. Each cell is
 * typed through XlsxExporter.SetTyped using its canonical column name, and a contract that lacks a
 * column gets an empty value.
 */
using ClosedXML.Excel;

namespace ZenriTra.Core.Export;

/// <summary>
/// dld-bulk.xlsx: one sheet in the Dubai Land Department tenancy-register layout, one row per
/// contract, taken from the contract rows. The register's headers are its own and stay English.
/// </summary>
public static class DldPreset
{
    /// <summary>
    /// Order here is the sheet's column order; each pair maps a register header to the canonical
    /// contract-row key it reads.
    /// </summary>
    private static readonly (string Header, string Column)[] Layout =
    {
        ("Contract Number", "registration_number"),
        ("Contract Start Date", "start_date"),
        ("Contract End Date", "end_date"),
        ("Annual Amount", "annual_rent"),
        ("Contract Amount", "contract_value"),
        ("Security Deposit Amount", "security_deposit"),
        ("Number of Cheques", "cheque_count"),
        ("Owner Name", "landlord_name_en"),
        ("Tenant Name", "tenant_name_en"),
        ("Property Usage", "property_usage"),
        ("Property Type", "property_type"),
        ("Building Name", "building_name"),
        ("Unit Number", "unit_number"),
        ("Location", "property_location"),
    };

    public static void Write(BatchDataset data, string path)
    {
        // Checked before the workbook is built, so a locked or read-only target throws
        // ExportBlockedException and nothing is saved.
        ExportGuard.EnsureWritable(path);
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Tenancy Register");
        for (var c = 0; c < Layout.Length; c++)
            ws.Cell(1, c + 1).Value = Layout[c].Header;
        for (var r = 0; r < data.Contracts.Count; r++)
            for (var c = 0; c < Layout.Length; c++)
            {
                var col = Layout[c].Column;
                XlsxExporter.SetTyped(ws.Cell(r + 2, c + 1), col, data.Contracts[r].TryGetValue(col, out var v) ? v : "");
            }
        ws.Columns().AdjustToContents();
        wb.SaveAs(path);
    }
}
