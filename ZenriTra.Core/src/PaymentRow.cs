namespace ZenriTra.Core;

/// <summary>
/// One row of a schedule of rent payable under a lease. Dates are kept as the exact text
/// found in the document (typically dd/mm/yyyy), since schedules frequently abbreviate
/// month names and <see cref="DateTime.TryParse(string, out DateTime)"/> behaves inconsistently
/// across cultures. <see cref="Extraction.PaymentDateParser"/> handles the normalisation.
///
/// Amounts are kept as exact decimal strings rather than <see cref="decimal"/> or
/// floating-point numbers. Lease schedules were typed before floating-point was considered;
/// an amount of 2258.46 must remain exactly that value, never 2258.459999. See
/// <see cref="Extraction.CurrencyAmountParser"/>.
/// </summary>
public sealed record PaymentRow(
    int Sequence,
    string DueDate,
    string Amount,
    string Currency,
    string ChequeNumber,
    string BankName,
    Confidence Confidence,
    // Normalised charge type — `Wire.Charges.ChargeRegister.TypeOf` — stamped once,
    // downstream. `unknown` is the normal state for a payment schedule: most rows are
    // rent and the type comes from <see cref="ChargeLabel"/> or is left open.
    string ChargeType = Schema.ChargeTypes.Unknown,
    /// <summary>The lease's own wording for what this row charges.</summary>
    string? ChargeLabel = null,
    /// <summary>The period a payment-schedule row relates to, as printed — e.g.
    /// "Year 1: 08/02/2017 - 07/02/2018" or "15 May 2023 - 16 August 2023".</summary>
    string? PeriodLabel = null,
    /// <summary>Start of the period this row covers, when known —
    /// `null` where the schedule names a year but no dates.</summary>
    string? CoveredFrom = null,
    string? CoveredTo = null,
    /// <summary>VAT for this row's period, when separately shown. Preserved, not
    /// discarded; the role rentals / service charge 1 it supports is carried by
    /// <see cref="Wire.Charges.ChargeRow.SupportsRole"/>, which is not in the document.</summary>
    string? VatAmount = null,
    /// <summary>Total shown alongside this row, when one is.</summary>
    string? TotalAmount = null,
    /// <summary>Whether this row was extracted or assembled from the lease's definition of
    /// rent — see <see cref="PaymentOrigin"/>.</summary>
    PaymentOrigin Origin = PaymentOrigin.Extracted,
    /// <summary>Whether the covered period was carried forward from grounded period
    /// wording rather than read — see <see cref="PriorDates.PriorDateHoisting"/>. The row can
    /// tell a caller the extracted text is not a verbatim quote; without this flag that
    /// knowledge was lost at the boundary.</summary>
    bool CoveredPeriodDerived = false);
