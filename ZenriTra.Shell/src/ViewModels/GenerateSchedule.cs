using ZenriTra.Core;
using ZenriTra.Core.Schema;
using System.Globalization;

namespace ZenriTra.Shell.ViewModels;

/// <summary>A fixed payment period: N months, one step per period.</summary>
public static class ScheduleFrequencyExtensions
{
    public static int MonthsPerPeriod(this ScheduleFrequency f) => f switch
    {
        ScheduleFrequency.Monthly => 1,
        ScheduleFrequency.Quarterly => 3,
        ScheduleFrequency.SemiAnnual => 6,
        ScheduleFrequency.Annual => 12,
        _ => throw new ArgumentOutOfRangeException(nameof(f))
    };
}

/// <summary>
/// Engine-computed payment schedule generation (the engine may
/// generate obvious rows when sufficient input is available). Computation, not
/// document reading — the reading engine stays structurally barred.
/// </summary>
public static class GenerateSchedule
{
    /// <summary>
    /// Builds <paramref name="count"/> rows from <paramref name="firstDate"/> at the
    /// given frequency; <paramref name="total"/> is split evenly with the rounding
    /// remainder on the last row, so the rows sum exactly to the stated lump.
    /// </summary>
    public static IReadOnlyList<PaymentRow> Build(string chargeType,
        ScheduleFrequency frequency, int count, DateTime firstDate, decimal total)
    {
        if (count < 1) throw new ArgumentOutOfRangeException(nameof(count), "count must be at least 1");
        if (total <= 0m) throw new ArgumentOutOfRangeException(nameof(total), "total must be positive");
        var rows = new List<PaymentRow>(count);
        decimal assigned = 0m;
        int step = frequency.MonthsPerPeriod();
        for (int i = 0; i < count; i++)
        {
            decimal amount;
            if (i == count - 1)
            {
                // The last row takes whatever is left: 100 over 3 gives 33.33, 33.33 and 33.34,
                // summing exactly to 100.
                amount = total - assigned;
            }
            else
            {
                // The even share is cut to cents, never rounded up, so the earlier rows cannot use
                // more than the total and the last row is never zero or below.
                amount = Math.Round(total / count, 2, MidpointRounding.ToZero);
                assigned += amount;
            }
            // Each date is offset from the first rather than chained, so a 31 January start gives
            // 28 or 29 February then 31 March, not a drifting 28th.
            DateTime due = firstDate.AddMonths(step * i);
            rows.Add(new PaymentRow(
                Sequence: i + 1,
                DueDate: due.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Amount: amount.ToString("0.####", CultureInfo.InvariantCulture),
                Currency: null, ChequeNumber: null, BankName: null,
                Confidence: Confidence.Low, chargeType,
                Origin: PaymentOrigin.Derived));
        }
        return rows;
    }
}

/// <summary>State for the review's schedule-generation control.</summary>
public sealed class GeneratorViewModel : ObservableObject
{
    private string _chargeType = ChargeTypes.BaseRent;
    private ScheduleFrequency _frequency;
    private int _count = 4;
    private DateTime? _firstDate = DateTime.Today;
    private string _totalText = "";
    private string? _validationMessage;

    public IReadOnlyList<string> ChargeTypeOptions { get; } = ChargeTypes.All;
    public IReadOnlyList<ScheduleFrequency> FrequencyOptions { get; } =
        new[] { ScheduleFrequency.Monthly, ScheduleFrequency.Quarterly, ScheduleFrequency.SemiAnnual, ScheduleFrequency.Annual };

    public string ChargeType { get => _chargeType; set => Set(ref _chargeType, value); }
    public ScheduleFrequency Frequency { get => _frequency; set => Set(ref _frequency, value); }
    public int Count { get => _count; set => Set(ref _count, value); }
    public DateTime? FirstDate { get => _firstDate; set => Set(ref _firstDate, value); }
    /// <summary>Lump amount for the whole series — an engine-read amount, never a guess.</summary>
    public string TotalText { get => _totalText; set => Set(ref _totalText, value); }
    public string? ValidationMessage { get => _validationMessage; set { if (Set(ref _validationMessage, value)) Raise(nameof(HasValidationMessage)); } }
    public bool HasValidationMessage => !string.IsNullOrEmpty(ValidationMessage);

    /// <summary>Validates the controls and produces the schedule, or sets <see cref="ValidationMessage"/>.</summary>
    public bool TryBuild(out IReadOnlyList<PaymentRow> rows)
    {
        if (Count < 1) { ValidationMessage = Strings.Generator_CountTooLow; rows = Array.Empty<PaymentRow>(); return false; }
        if (FirstDate is null) { ValidationMessage = Strings.Generator_PickFirstDate; rows = Array.Empty<PaymentRow>(); return false; }
        // Parsing is invariant: a dot is the decimal separator and commas pass as group
        // separators, whatever the machine culture.
        if (!decimal.TryParse(TotalText, NumberStyles.Number, CultureInfo.InvariantCulture, out var total) || total <= 0m)
        {
            ValidationMessage = Strings.Generator_TotalNotPositive; rows = Array.Empty<PaymentRow>(); return false;
        }
        // A stale message is cleared only once every check passes, so a failed attempt keeps its
        // message shown.
        ValidationMessage = null;
        rows = GenerateSchedule.Build(ChargeType, Frequency, Count, FirstDate.Value, total);
        return true;
    }
}
