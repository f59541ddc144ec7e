using ZenriTra.Core.Schema;

namespace ZenriTra.Core.Export;

/// <summary>
/// batch-report.csv: one row per document, saying how it was read (form family, tier), its row
/// confidence, or ERR when it could not be read, its red-flag codes and their messages.
/// </summary>
public static class BatchReport
{
    private static readonly string[] Columns = { "source_file", "form_family", "tier", "status", "red_flags", "detail" };

    public static void Write(BatchDataset data, string path, ExportLabels labels)
    {
        var rows = data.Results.Select(doc => new Dictionary<string, string>
        {
            ["source_file"] = doc.SourceFile,
            ["form_family"] = doc.FormFamily ?? "",
            ["tier"] = doc.Tier.ToString(),
            ["status"] = doc.RedFlags.Any(f => f.Code == "ERR") ? "ERR" : ContractSchema.RowConfidence(doc).ToString(),
            ["red_flags"] = string.Join(";", doc.RedFlags.Select(f => f.Code).Distinct()),
            ["detail"] = string.Join(" ", doc.RedFlags.Select(f => f.Message)),
        });
        CsvExporter.WriteTable(path, Columns, rows, labels);
    }
}
