using ZenriTra.Core;
using ZenriTra.Core.Schema;
using ZenriTra.Shell.Settings;

namespace ZenriTra.Shell.ViewModels;

public sealed class FieldViewModel : ObservableObject
{
    private string? _value;
    private bool _isAccepted;

    /// <summary>
    /// OriginalValue and _value start equal, so a fresh field is neither edited nor accepted.
    /// </summary>
    public FieldViewModel(ExtractedField f)
    {
        Name = f.Name;
        _value = f.Value;
        OriginalValue = f.Value;
        RawText = f.RawText;
        Confidence = f.Confidence;
        Provenance = f.Provenance;
        Tier = f.Tier;
        SourceFamily = f.SourceFamily;
    }

    public string Name { get; }
    /// <summary>What the engine produced — the edit diff baseline, never changed.</summary>
    public string? OriginalValue { get; }
    public string? RawText { get; }
    public Confidence Confidence { get; }
    public Provenance Provenance { get; }
    public ExtractionTier Tier { get; }
    /// <summary>The family whose document gave this field, in a merged result; carried back on export.</summary>
    public string? SourceFamily { get; }
    public bool FromOcr => Tier == ExtractionTier.TemplateOcr;

    /// <summary>
    /// The field's value as stored. A date column holds its ISO storage form here
    /// and displays per the culture preference through <see cref="DisplayValue"/>.
    /// </summary>
    public string? Value {
        get => _value;
        // Only a real change raises; every property derived from the value is refreshed so badges
        // and counts follow an edit.
        set {
            if (Set(ref _value, value)) {
                Raise(nameof(IsEdited));
                Raise(nameof(NeedsReview));
                Raise(nameof(StatusKind));
                Raise(nameof(DisplayValue));
            }
        }
    }

    /// <summary>The editable face; <see cref="Value"/> stays the stored truth.</summary>
    public string? DisplayValue {
        get => IsDateColumn ? DisplayPreferences.Format(Value) : Value;
        // A date typed in display form is parsed back into storage form before it is stored, so
        // IsEdited compares storage forms.
        set => Value = IsDateColumn ? DisplayPreferences.Parse(value) : value;
    }

    private bool IsDateColumn => ContractSchema.DateColumns.Contains(Name);

    /// <summary>
    /// Lets a culture-preference change redraw the date without touching the stored value.
    /// </summary>
    internal void RefreshDisplay() => Raise(nameof(DisplayValue));

    /// <summary>The reviewer has okayed this field without changing it.</summary>
    public bool IsAccepted {
        get => _isAccepted;
        // Accepting changes both review status and badge, but never IsEdited.
        set { if (Set(ref _isAccepted, value)) { Raise(nameof(NeedsReview)); Raise(nameof(StatusKind)); } }
    }

    /// <summary>True when the reviewer changed the engine's value.</summary>
    public bool IsEdited => !string.Equals(_value, OriginalValue, StringComparison.Ordinal);

    /// <summary>A low-confidence field with nothing done to it yet.</summary>
    public bool NeedsReview => Confidence != Confidence.High && !IsAccepted && !IsEdited;

    /// <summary>Which of the five badges this field shows in the review grid.</summary>
    public FieldStatus StatusKind => IsEdited ? FieldStatus.Edited
        : IsAccepted ? FieldStatus.Accepted
        : Confidence switch {
            Confidence.Medium => FieldStatus.Medium,
            Confidence.High => FieldStatus.High,
            _ => FieldStatus.Low
        };

    /// <summary>
    /// Blank or whitespace values go back as null; the source family rides through.
    /// </summary>
    public ExtractedField ToField() => new(Name,
        string.IsNullOrWhiteSpace(Value) ? null : Value, RawText, Confidence,
        Provenance, Tier, SourceFamily: SourceFamily);
}

/// <summary>
/// A payment/rent schedule row in the review grid. The shell ships no engine
/// enumerator — rows arrive from maintained profiles only, fully
/// reviewable and correctable by hand.
/// </summary>
public sealed class PaymentRowViewModel : ObservableObject
{
    /// <summary>
    /// The source row is the fixed baseline for IsEdited and supplies every member the grid does
    /// not edit.
    /// </summary>
    private readonly PaymentRow _source;
    private string _dueDate;
    private string _amount;
    private string _chargeType;
    private string? _periodLabel;
    private string? _vatAmount;
    private string? _totalAmount;

    public PaymentRowViewModel(PaymentRow p)
    {
        _source = p;
        Sequence = p.Sequence;
        _dueDate = p.DueDate;
        _amount = p.Amount;
        _chargeType = p.ChargeType;
        _periodLabel = p.PeriodLabel;
        _vatAmount = p.VatAmount;
        _totalAmount = p.TotalAmount;
        Currency = p.Currency;
        ChequeNumber = p.ChequeNumber;
        BankName = p.BankName;
        Confidence = p.Confidence;
    }

    public int Sequence { get; }
    public string DueDate { get => _dueDate; set { if (Set(ref _dueDate, value)) Raise(nameof(IsEdited)); } }
    public string Amount { get => _amount; set { if (Set(ref _amount, value)) Raise(nameof(IsEdited)); } }
    public string? Currency { get; }
    public string? ChequeNumber { get; }
    public string? BankName { get; }
    public Confidence Confidence { get; }

    public string ChargeType { get => _chargeType; set { if (Set(ref _chargeType, value)) Raise(nameof(IsEdited)); } }
    public string ChargeLabel => _source.ChargeLabel;
    public string? PeriodLabel { get => _periodLabel; set { if (Set(ref _periodLabel, value)) Raise(nameof(IsEdited)); } }
    public string? VatAmount { get => _vatAmount; set { if (Set(ref _vatAmount, value)) Raise(nameof(IsEdited)); } }
    public string? TotalAmount { get => _totalAmount; set { if (Set(ref _totalAmount, value)) Raise(nameof(IsEdited)); } }
    public PaymentOrigin Origin => _source.Origin;
    /// <summary>
    /// Ordinal, per field: reverting every cell to its source text clears the edited state.
    /// </summary>
    public bool IsEdited => !string.Equals(DueDate, _source.DueDate, StringComparison.Ordinal)
        || !string.Equals(Amount, _source.Amount, StringComparison.Ordinal)
        || !string.Equals(ChargeType, _source.ChargeType, StringComparison.Ordinal)
        || !string.Equals(PeriodLabel, _source.PeriodLabel, StringComparison.Ordinal)
        || !string.Equals(VatAmount, _source.VatAmount, StringComparison.Ordinal)
        || !string.Equals(TotalAmount, _source.TotalAmount, StringComparison.Ordinal);

    /// <summary>
    /// The row as it stands. Edited rows carry <see cref="PaymentOrigin.Manual"/>
    /// so a re-run — which rebuilds the grid over the new engine rows —
    /// reports them Preserved. Every other part of the row rides through the grid
    /// untouched.
    /// </summary>
    public PaymentRow ToRow() => _source with {
        DueDate = DueDate,
        Amount = Amount,
        ChargeType = ChargeType,
        PeriodLabel = PeriodLabel,
        VatAmount = VatAmount,
        TotalAmount = TotalAmount,
        Origin = IsEdited ? PaymentOrigin.Manual : _source.Origin
    };
}
