/*
 * Flattens a batch of document results into the string-keyed rows the exporters read. From builds
 * contract and payment rows from each document's position in the batch, so a payment joins its
 * contract through the same contract_id. It keeps only the confirmed key dates from
 * KeyDateCalculator. The results stay attached for exports that need per-document detail.
 */
using System.Globalization;
using ZenriTra.Core.KeyDates;
using ZenriTra.Core.Schema;

namespace ZenriTra.Core.Export;

/// <summary>
/// A batch as the exporters read it: contract, payment and key-date rows keyed by the canonical
/// columns of <see cref="ContractSchema"/>. Contract ids are C0001, C0002… in batch order. Key
/// dates are the confirmed ones only, as in the calendar.
/// </summary>
public sealed record BatchDataset(
    IReadOnlyList<DocumentResult> Results,
    IReadOnlyList<IReadOnlyDictionary<string, string>> Contracts,
    IReadOnlyList<IReadOnlyDictionary<string, string>> Payments,
    IReadOnlyList<IReadOnlyDictionary<string, string>> KeyDates)
{
    public static BatchDataset From(IReadOnlyList<DocumentResult> results, KeyDateConfirmation confirmation)
    {
        // Select's index overload gives each document its zero-based position, which ContractId
        // turns into its id.
        var contracts = results.Select((doc, i) => ContractSchema.ToContractRow(doc, ContractId(i), doc.RedFlags)).ToList();
        var payments = results.SelectMany((doc, i) => doc.Payments.Select(p => PaymentRowOf(ContractId(i), p))).ToList();
        // Only key dates whose IsConfirmed is true become rows; the rest are computed but dropped.
        var keyDates = KeyDateCalculator.ForBatch(results, confirmation).Where(d => d.IsConfirmed).Select(KeyDateRowOf).ToList();
        return new BatchDataset(results, contracts, payments, keyDates);
    }

    /// <summary>
    /// Index 0 gives C0001 and index 41 gives C0042; D4 pads to four digits but does not cap, so
    /// index 9999 gives C10000.
    /// </summary>
    private static string ContractId(int index) => $"C{index + 1:D4}";

    /// <summary>
    /// Null fields become empty strings so each row carries every key; due_date_hijri is always
    /// left empty.
    /// </summary>
    private static IReadOnlyDictionary<string, string> PaymentRowOf(string contractId, PaymentRow p) => new Dictionary<string, string>
    {
        ["contract_id"] = contractId,
        ["seq"] = p.Sequence.ToString(CultureInfo.InvariantCulture),
        ["due_date"] = p.DueDate ?? "",
        ["due_date_hijri"] = "",
        ["amount"] = p.Amount ?? "",
        ["currency"] = p.Currency ?? "",
        ["cheque_number"] = p.ChequeNumber ?? "",
        ["bank_name"] = p.BankName ?? "",
        ["confidence"] = p.Confidence.ToString(),
        ["charge_type"] = p.ChargeType,
        ["charge_label"] = p.ChargeLabel ?? "",
        ["period_label"] = p.PeriodLabel ?? "",
        ["covered_from"] = p.CoveredFrom ?? "",
        ["covered_to"] = p.CoveredTo ?? "",
        ["vat_amount"] = p.VatAmount ?? "",
        ["total_amount"] = p.TotalAmount ?? "",
        ["origin"] = p.Origin.ToString(),
    };

    /// <summary>
    /// The date is ISO yyyy-MM-dd under the invariant culture; calculated_from joins the inputs
    /// with semicolons only when the date is calculated.
    /// </summary>
    private static IReadOnlyDictionary<string, string> KeyDateRowOf(KeyDate d) => new Dictionary<string, string>
    {
        ["contract_id"] = d.ContractId,
        ["contract_reference"] = d.ContractReference,
        ["kind"] = KeyDateTokens.Of(d.Kind),
        ["key_date"] = d.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        ["payment_seq"] = d.PaymentSequence?.ToString(CultureInfo.InvariantCulture) ?? "",
        ["calculated_from"] = d.IsCalculated ? string.Join(";", d.Inputs) : "",
        ["source_file"] = d.SourceFile,
    };
}
