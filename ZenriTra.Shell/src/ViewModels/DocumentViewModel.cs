using ZenriTra.Core;
using ZenriTra.Core.Schema;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace ZenriTra.Shell.ViewModels;

/// <summary>
/// The UI state of one document in the session: file, engine output, field
/// review cells, payment rows.
/// </summary>
public sealed class DocumentViewModel : ObservableObject
{
    public DocumentViewModel(DocumentResult result, string fullPath)
    {
        SourcePath = fullPath;
        SourceFile = result.SourceFile;
        FormFamily = result.FormFamily ?? "generic";
        Tier = result.Tier;
        Route = result.Route;
        RedFlags = result.RedFlags;
        // Field models are built once here; the handlers below are attached only to these, so
        // fields added later would not update the document state.
        Fields = new ObservableCollection<FieldViewModel>(result.Fields.Select(f => new FieldViewModel(f)));
        // Internal holding fields (HoldingBuilder) stay in Fields — the sole source
        // of the generated-payments base rent — but never show or count as review.
        ReviewFields = new ObservableCollection<FieldViewModel>(
            Fields.Where(f => !ContractSchema.IsInternal(f.Name)));
        Payments = new ObservableCollection<PaymentRowViewModel>(result.Payments.Select(p => new PaymentRowViewModel(p)));
        // A payment row added, removed or edited is review work as much as a field is, so it
        // marks the review unsaved too.
        void Edited() => ReviewEdited?.Invoke(this, EventArgs.Empty);
        foreach (var row in Payments) row.PropertyChanged += (_, _) => Edited();
        Payments.CollectionChanged += (_, e) =>
        {
            foreach (PaymentRowViewModel row in e.NewItems ?? Array.Empty<PaymentRowViewModel>()) row.PropertyChanged += (_, _) => Edited();
            Edited();
        };
        IsProcessed = true;
        foreach (var field in Fields)
        {
            // NeedsReview on a field changes with every value or acceptance change, so it is the
            // single trigger for refreshing the document's derived lines.
            field.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(FieldViewModel.NeedsReview))
                {
                    Raise(nameof(NeedsReview));
                    Raise(nameof(ReviewSummary));
                    Raise(nameof(SubLine));
                    Raise(nameof(Group));
                    Raise(nameof(GroupLabel));
                    ReviewEdited?.Invoke(this, EventArgs.Empty);
                }
            };
        }
    }

    /// <summary>An OCR-pending row: path known, no engine output yet.</summary>
    public DocumentViewModel(string fullPath)
    {
        // A pending document has empty collections and IsProcessed false, so it never reports
        // review work and its group stays ReadyToParse.
        SourcePath = fullPath;
        SourceFile = Path.GetFileName(fullPath);
        FormFamily = "";
        Tier = ExtractionTier.TemplateText;
        Route = ExtractionRoute.Text;
        RedFlags = Array.Empty<RedFlag>();
        Fields = new ObservableCollection<FieldViewModel>();
        ReviewFields = new ObservableCollection<FieldViewModel>();
        Payments = new ObservableCollection<PaymentRowViewModel>();
        IsProcessed = false;
    }

    public event EventHandler? ReviewEdited;

    public string SourcePath { get; }
    public string SourceFile { get; }
    public string FormFamily { get; }
    public ExtractionTier Tier { get; }
    public ExtractionRoute Route { get; }
    public IReadOnlyList<RedFlag> RedFlags { get; }
    /// <summary>Every engine field — the sole source of the generated-payments base rent (HoldingBuilder).</summary>
    public ObservableCollection<FieldViewModel> Fields { get; }
    /// <summary>The fields the review grid and every count show.</summary>
    public ObservableCollection<FieldViewModel> ReviewFields { get; }
    public ObservableCollection<PaymentRowViewModel> Payments { get; }
    public bool IsProcessed { get; }
    public bool FromOcr => Route == ExtractionRoute.Ocr;
    public bool HasRedFlags => RedFlags.Count > 0;
    /// <summary>
    /// Distinct keeps repeated flag codes from repeating in the summary.
    /// </summary>
    public string RedFlagSummary => HasRedFlags ? string.Join(", ", RedFlags.Select(f => f.Code).Distinct()) : "";

    /// <summary>
    /// Red flags alone keep a document in review even with every field settled.
    /// </summary>
    public bool NeedsReview => IsProcessed && (ReviewFields.Any(f => f.NeedsReview) || HasRedFlags);

    public string ReviewSummary {
        get {
            if (!IsProcessed) return Strings.Doc_NotReadYet;
            // A document with no review fields, or only blank untouched ones, reports nothing
            // extracted rather than zero pending.
            if (Group == ReviewGroup.NothingExtracted) return Strings.Doc_NothingExtracted;
            int pending = ReviewFields.Count(f => f.NeedsReview);
            return pending > 0
                ? string.Format(Strings.Summary_ToReview, pending)
                : HasRedFlags ? Strings.Doc_FlagsOnly : Strings.Doc_Clear;
        }
    }

    /// <summary>The document's line under its name: what engine read it (raw token)
    /// and how the review stands.</summary>
    public string SubLine => IsProcessed ? $"{EngineText.FormFamily(FormFamily ?? "")} · {ReviewSummary}" : ReviewSummary;

    public ReviewGroup Group {
        get {
            if (!IsProcessed) return ReviewGroup.ReadyToParse;
            // An accepted or edited blank field counts as touched, so a reviewer clearing every
            // value does not fall back to NothingExtracted.
            if (ReviewFields.Count == 0 || ReviewFields.All(f => string.IsNullOrWhiteSpace(f.Value) && !f.IsAccepted && !f.IsEdited))
                return ReviewGroup.NothingExtracted;
            int visited = ReviewFields.Count(f => f.IsAccepted || f.IsEdited);
            // Visiting every field finishes review; red flags only change which finished group it
            // lands in.
            if (visited == ReviewFields.Count) { return HasRedFlags ? ReviewGroup.AcceptedWithFlags : ReviewGroup.FullyAccepted; }
            return visited == 0 ? ReviewGroup.NeedsReview : ReviewGroup.PartlyAccepted;
        }
    }

    public string GroupLabel => Group switch {
        ReviewGroup.ReadyToParse => Strings.Group_ReadyToParse,
        ReviewGroup.NothingExtracted => Strings.Group_NothingExtracted,
        ReviewGroup.NeedsReview => Strings.Group_NeedsReview,
        ReviewGroup.PartlyAccepted => Strings.Group_PartlyAccepted,
        ReviewGroup.AcceptedWithFlags => Strings.Group_AcceptedWithFlags,
        _ => Strings.Group_FullyAccepted
    };

    /// <summary>Low-confidence fields not yet accepted or edited — the review targets.</summary>
    public IEnumerable<FieldViewModel> FieldsNeedingReview => ReviewFields.Where(f => f.NeedsReview);

    public void AcceptAllHighConfidence()
    {
        // Edited fields are skipped so accepting in bulk never hides a correction under the
        // accepted badge.
        foreach (var f in ReviewFields.Where(f => f.Confidence == Confidence.High && !f.IsEdited))
        {
            f.IsAccepted = true;
        }
    }

    public DocumentResult ToResult() => ToResult(confirmed: null);

    /// <summary>
    /// The document back as an engine result, plus — when asked — what the grid knows for
    /// certain about its own fields: every field that no longer needs review (accepted,
    /// corrected or high-confidence) is added to <paramref name="confirmed"/>.
    /// </summary>
    internal DocumentResult ToResult(ICollection<ExtractedField>? confirmed)
        => new(SourceFile,
            FormFamily is null or "generic" ? null : FormFamily,
            Tier,
            Fields.Select(f => { var field = f.ToField(); if (!f.NeedsReview) { confirmed?.Add(field); } return field; }).ToList(),
            RedFlags,
            Payments.Select(p => p.ToRow()).ToList(),
            Route);

    /// <summary>Appends a manual payment row or rent line.</summary>
    public PaymentRowViewModel AddPaymentRow()
    {
        var row = new PaymentRowViewModel(new PaymentRow(
            Payments.Count == 0 ? 1 : Payments.Max(p => p.Sequence) + 1,
            DueDate: null, Amount: null, Currency: InferredCurrency,
            ChequeNumber: null, BankName: null, Confidence.Low, ChargeType: ChargeTypes.Unknown,
            Origin: PaymentOrigin.Manual));
        Payments.Add(row);
        return row;
    }

    public void RemovePaymentRow(PaymentRowViewModel row) => Payments.Remove(row);

    /// <summary>The contract's currency, for new rows — any row that names it, else none.</summary>
    private string? InferredCurrency => Payments.Select(p => p.Currency).FirstOrDefault(c => c is not null);

    /// <summary>Appends engine-generated schedule rows (GenerateSchedule).</summary>
    public void ApplyGeneratedRows(IReadOnlyList<PaymentRow> rows)
    {
        // Generated rows are renumbered after the highest existing sequence, replacing the 1..N
        // numbering Build gives them.
        int seq = Payments.Count == 0 ? 1 : Payments.Max(p => p.Sequence) + 1;
        foreach (var row in rows)
        {
            Payments.Add(new PaymentRowViewModel(row with { Sequence = seq++ }));
        }
    }
}
