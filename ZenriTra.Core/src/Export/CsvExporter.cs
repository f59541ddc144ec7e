using System.Text;
using ZenriTra.Core.Schema;

namespace ZenriTra.Core.Export;

/// <summary>
/// The CSV set: contracts.csv, payments.csv and key-dates.csv, headed by the labels, UTF-8 with a
/// byte-order mark so spreadsheet programs read Arabic names correctly.
/// </summary>
public static class CsvExporter
{
    public static void Write(BatchDataset data, string folder, ExportLabels labels)
    {
        string contracts = Path.Combine(folder, "contracts.csv"), payments = Path.Combine(folder, "payments.csv"),
            keyDates = Path.Combine(folder, "key-dates.csv");
        // All three are checked before the first is written, so a blocked one leaves none half done.
        ExportGuard.EnsureAllWritable(new[] { contracts, payments, keyDates });
        WriteTable(contracts, ContractSchema.Columns, data.Contracts, labels);
        WriteTable(payments, ContractSchema.PaymentColumns, data.Payments, labels);
        WriteTable(keyDates, ContractSchema.KeyDateColumns, data.KeyDates, labels);
    }

    internal static void WriteTable(string path, IReadOnlyList<string> columns,
        IEnumerable<IReadOnlyDictionary<string, string>> rows, ExportLabels labels)
    {
        ExportGuard.EnsureWritable(path);
        var sb = new StringBuilder();
        sb.AppendJoin(',', columns.Select(c => Quote(labels.Column(c)))).Append("\r\n");
        foreach (var row in rows)
            sb.AppendJoin(',', columns.Select(c => Quote(row.TryGetValue(c, out var v) ? v : ""))).Append("\r\n");
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    /// <summary>RFC 4180: a value holding a comma, quote or line break is quoted, quotes doubled.</summary>
    private static string Quote(string value)
        => value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
}
