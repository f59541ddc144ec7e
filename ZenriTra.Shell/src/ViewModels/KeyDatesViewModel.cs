using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using ZenriTra.Core;
using ZenriTra.Core.Export;
using ZenriTra.Core.KeyDates;

namespace ZenriTra.Shell.ViewModels;

/// <summary>
/// One dated thing, ready for binding.
///
/// What it adds over <see cref="KeyDate"/> is words and a way back: the
/// label in this interface's language, the contract's reference, the basis
/// of a calculated date, and a hint when the date is unconfirmed.
/// </summary>
public sealed class KeyDateRowViewModel
{
    internal KeyDateRowViewModel(KeyDate date, DocumentViewModel document, ExportLabels words)
    {
        Date = date;
        Document = document;

        // The date goes through the invariant ISO form before the display preference formats it,
        // so the result never depends on the current culture; a null result becomes an empty
        // string.
        DateText = ZenriTra.Shell.Settings.DisplayPreferences.Format(date.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) ?? "";
        // A payment with a sequence number is named by that number, for example the third payment;
        // a payment without one falls back to the kind's name like any other date.
        What = date.Kind == KeyDateKind.PaymentDue && date.PaymentSequence is { } n
            ? string.Format(CultureInfo.CurrentCulture, words.KeyDatePayment, n)
            : words.KeyDateKind(date.Kind);
        Contract = date.ContractReference;

        // The basis is only written when all three parts are present: a calculated date that lacks
        // an end date or a notice period shows no basis, and HasBasis is then false.
        Basis = date is { IsCalculated: true, EndDate: { } end, NoticeDays: { } days }
            ? string.Format(CultureInfo.CurrentCulture, words.KeyDateNoticeBasis,
                ZenriTra.Shell.Settings.DisplayPreferences.Format(end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), days)
            : "";

        Hint = date.IsConfirmed ? "" : Strings.KeyDates_Unconfirmed;
    }

    public KeyDate Date { get; }
    public DocumentViewModel Document { get; }

    /// <summary>The date, in the user's display format.</summary>
    public string DateText { get; }

    /// <summary>The payment's number for a series, otherwise the kind's name.</summary>
    public string What { get; }

    public string Contract { get; }

    /// <summary>End date and notice period, for a date that is a calculation.</summary>
    public string Basis { get; }

    public string Hint { get; }

    public bool IsConfirmed => Date.IsConfirmed;
    public bool IsCalculated => Date.IsCalculated;
    public bool HasBasis => Basis.Length > 0;
}

/// <summary>
/// The key dates as one reading.
///
/// This is a view of the extraction, not a second extraction: it reads what
/// the processed documents hold and walks back, through the item a row
/// points at, to the field or payment under it.
///
/// A calendar is only written once at least one date is confirmed, and
/// every row says whether its date is.
/// </summary>
public sealed class KeyDatesViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private string _status;

    internal KeyDatesViewModel(MainViewModel main)
    {
        _main = main;

        SaveCalendarCommand = new RelayCommand(SaveCalendar, () => HasConfirmed);
    }

    public ObservableCollection<KeyDateRowViewModel> Rows { get; } = new();
    public ObservableCollection<string> Notes { get; } = new();

    /// <summary>
    /// Injected, so that the moment a calendar is written is a fact about
    /// the run and not about the machine it ran on — and so a test can hold
    /// the rest still.
    /// </summary>
    public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    public RelayCommand SaveCalendarCommand { get; }

    public Func<string?>? PickCalendarPath { get; set; }

    public bool HasRows => Rows.Count > 0;
    public bool IsEmpty => Rows.Count == 0;
    public bool HasConfirmed => Rows.Any(r => r.IsConfirmed);
    public int ConfirmedCount => Rows.Count(r => r.IsConfirmed);
    public int UnconfirmedCount => Rows.Count(r => !r.IsConfirmed);

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public void Refresh()
    {
        var batch = ReviewedBatch.Of(_main.ProcessedDocuments);
        var words = InterfaceWords();

        Rows.Clear();
        Notes.Clear();

        for (int i = 0; i < batch.Results.Count; i++)
        {
            // Contract ids are numbered from the batch position, padded to four digits, so the
            // third result becomes C0003; they change if the order of processed documents changes.
            var contract = KeyDateCalculator.For(batch.Results[i], $"C{i + 1:D4}", batch.Confirmation);

            foreach (var d in contract.Dates)
                Rows.Add(new KeyDateRowViewModel(d, batch.Documents[i], words));

            // A null note means the contract has a notice date, or no reason the switch
            // recognises, so nothing is added.
            var note = NoteFor(contract);
            if (note != null)
                Notes.Add(note);
        }

        // By date first, then contract, then kind, then position.
        var ordered = Rows
            .OrderBy(r => r.Date.Date)
            .ThenBy(r => r.Date.ContractId, System.StringComparer.Ordinal)
            .ThenBy(r => r.Date.Kind)
            .ThenBy(r => r.Date.PaymentSequence ?? 0)
            .ToList();

        Rows.Clear();
        foreach (var r in ordered) Rows.Add(r);

        // The computed properties read Rows but raise nothing on their own, so each one is
        // announced here once the rows are final.
        Raise(nameof(HasRows));
        Raise(nameof(IsEmpty));
        Raise(nameof(HasConfirmed));
        Raise(nameof(ConfirmedCount));
        Raise(nameof(UnconfirmedCount));
        SaveCalendarCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Reveals the evidence behind a date: the payment for a payment date,
    /// otherwise the field the date was worked out from.
    /// </summary>
    public void ShowSource(KeyDateRowViewModel row)
    {
        _main.SelectedDocument = row.Document;

        if (row.Date.Kind == KeyDateKind.PaymentDue)
        {
            // When no payment has this sequence the selection becomes null.
            _main.SelectedPayment = row.Document.Payments
                .FirstOrDefault(p => p.Sequence == row.Date.PaymentSequence);
            return;
        }

        // For a notice date the evidence is the day the contract ends —
        // that is the figure somebody corrects, and the one the date was
        // subtracted from.
        var name = row.Date.Kind == KeyDateKind.NoticeBy ? "end_date" : row.Date.Inputs[0];
        _main.SelectedField = row.Document.Fields.FirstOrDefault(f => f.Name == name);
    }

    /// <summary>
    /// The calendar, as text. Separated from <see cref="SaveCalendar"/> so
    /// that what is written is testable without a file dialog.
    /// </summary>
    public string BuildCalendar()
        => KeyDateCalendar.Build(Rows.Select(r => r.Date), UtcNow(), _main.CurrentExportLabels());

    private void SaveCalendar()
    {
        // Guarded twice: CanExecute keeps the button honest, and this keeps
        // the rule holding for any caller that does not ask first.
        if (!HasConfirmed) { Status = Strings.KeyDates_NoneConfirmed; return; }

        var path = PickCalendarPath?.Invoke();
        // A null path means the dialog was cancelled, or no picker was assigned; nothing is
        // written and the status is left as it was.
        if (path == null) return;

        try
        {
            // UTF-8 without a byte order mark; only IO and access failures become a status
            // message, and any other exception propagates.
            File.WriteAllText(path, BuildCalendar(), new UTF8Encoding(false));
            Status = string.Format(CultureInfo.CurrentCulture, Strings.KeyDates_Saved, ConfirmedCount, path);
        }
        catch (IOException e)
        {
            Status = string.Format(CultureInfo.CurrentCulture, Strings.KeyDates_SaveFailed, path, e.Message);
        }
        catch (UnauthorizedAccessException e)
        {
            Status = string.Format(CultureInfo.CurrentCulture, Strings.KeyDates_SaveFailed, path, e.Message);
        }
    }

    /// <summary>
    /// Why a contract has no notice date, in words — never a made-up date,
    /// and never nothing.
    /// </summary>
    private static string? NoteFor(ContractKeyDates c) => c.NoNoticeDate switch
    {
        NoNoticeDateReason.NoNoticeDays => string.Format(CultureInfo.CurrentCulture, Strings.KeyDates_NoNoticeDays, c.ContractReference),
        NoNoticeDateReason.NoticeDaysUnreadable => string.Format(CultureInfo.CurrentCulture, Strings.KeyDates_NoticeUnreadable, c.ContractReference),
        NoNoticeDateReason.NoEndDate => string.Format(CultureInfo.CurrentCulture, Strings.KeyDates_NoEndDate, c.ContractReference),
        NoNoticeDateReason.EndDateUnreadable => string.Format(CultureInfo.CurrentCulture, Strings.KeyDates_NoEndDate, c.ContractReference),
        _ => null,
    };

    /// <summary>
    /// The words for the rows and the notes are the interface's own whenever
    /// it has a language of its own; otherwise English.
    /// </summary>
    private static ExportLabels InterfaceWords()
        => UiLanguage.IsNeutral
            ? ExportLabels.English
            : ExportLabels.From(key => Strings.ResourceManager.GetString(key, CultureInfo.CurrentUICulture));
}
