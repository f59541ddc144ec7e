using ZenriTra.Core;
using ZenriTra.Core.Batch;
using ZenriTra.Core.Export;
using ZenriTra.Core.Ingestion;
using ZenriTra.Shell.Licensing;
using ZenriTra.Shell.Settings;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace ZenriTra.Shell.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    private readonly Func<string, DocumentResult> _process;
    private readonly TrialLicenseGate _gate;
    private readonly string _journalPath;

    // non-null when a paused batch can be continued
    private BatchJournal? _resumable;
    private CancellationTokenSource? _cts;
    private DocumentViewModel? _selectedDocument;
    private FieldViewModel? _selectedField;
    private PaymentRowViewModel? _selectedPayment;
    private bool _isBusy;
    private int _processedCount;
    private int _totalCount;
    private readonly bool _touchWording;
    private bool _canResume;
    private bool _hasUnsavedReview;

    public Func<string?>? PickInputFolder { get; set; }
    public Func<IReadOnlyList<string>?>? PickInputFiles { get; set; }
    public Func<string?>? PickExportFolder { get; set; }
    public Func<(string Path, string Table)?>? PickAppendTarget { get; set; }
    public Action<string>? Notify { get; set; }
    public Func<CloseChoice>? AskBeforeClosing { get; set; }

    private readonly List<string> _inputs = new();
    private AppSettings _settings = AppSettings.Defaults;

    /// <summary>
    /// Whether loose photos are joined into sets in filename order. Photos found inside a folder
    /// are always taken in filename order. Defaults on.
    /// </summary>
    public bool OrderPhotosByName { get; set; } = true;

    public MainViewModel(
        Func<string, DocumentResult> processor,
        TrialLicenseGate gate,
        string journalPath,
        AppSettings? settings = null)
    {
        _process = processor;
        _gate = gate;
        _gate.Changed += (_, _) =>
        {
            OnLicenceChanged();
        };
        _journalPath = journalPath;
        _settings = (settings ?? AppSettings.Defaults).Sanitised();
        DisplayPreferences.DateFormat = _settings.DateDisplayFormat;
        KeyDates = new KeyDatesViewModel(this);

        RunCommand = new AsyncRelayCommand(() => ProcessAsync(), () => _inputs.Count > 0 && !IsBusy);
        ResumeCommand = new AsyncRelayCommand(ResumeAsync, () => CanResume && !IsBusy);
        StopCommand = new RelayCommand(() => _cts?.Cancel(), () => IsBusy);
        PickFolderCommand = new RelayCommand(() => { var f = PickInputFolder?.Invoke(); if (f is not null) AddInputs([f]); });
        AddFilesCommand = new RelayCommand(() => { var f = PickInputFiles?.Invoke(); if (f is not null) AddInputs(f); });
        ClearCommand = new RelayCommand(ClearBatch, () => (_inputs.Count > 0 || Documents.Count > 0) && !IsBusy);
        AcceptAllHighConfidenceCommand = new RelayCommand(AcceptAllHighConfidence,
            () => HasResults);
        NextFlaggedCommand = new RelayCommand(SelectNextFlagged, () => HasResults);
        ExportCommand = new AsyncRelayCommand(ExportAsync, () => HasResults && !IsBusy);
        AppendCommand = new AsyncRelayCommand(AppendAsync, () => HasResults && !IsBusy);
        TrySampleCommand = new AsyncRelayCommand(TrySampleAsync, () => Documents.Count == 0 && !IsBusy);

        TryLoadResumable();
    }

    public ObservableCollection<DocumentViewModel> Documents { get; } = new();

    public DocumentViewModel? SelectedDocument
    {
        get => _selectedDocument;
        set
        {
            // Clearing the selection while the old document is still listed is refused: the
            // binding is told the value is unchanged so it reads the old one back. Only once the
            // document has left Documents (or there was none) can the selection become null.
            if (value is null && _selectedDocument is not null && Documents.Contains(_selectedDocument))
            {
                Raise(nameof(SelectedDocument));
                return;
            }

            if (Set(ref _selectedDocument, value))
                Raise(nameof(SelectedFieldsView));
        }
    }

    public FieldViewModel? SelectedField { get => _selectedField; set => Set(ref _selectedField, value); }
    public PaymentRowViewModel? SelectedPayment { get => _selectedPayment; set => Set(ref _selectedPayment, value); }
    public IReadOnlyList<FieldViewModel> SelectedFieldsView =>
        (IReadOnlyList<FieldViewModel>?)SelectedDocument?.ReviewFields ?? Array.Empty<FieldViewModel>();

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (Set(ref _isBusy, value))
                RaiseCommandStates();
        }
    }
    public int ProcessedCount { get => _processedCount; private set { if (Set(ref _processedCount, value)) Raise(nameof(ProgressText)); } }
    public int TotalCount { get => _totalCount; private set { if (Set(ref _totalCount, value)) Raise(nameof(ProgressText)); } }
    public string ProgressText => TotalCount == 0 ? "" : $"{ProcessedCount} / {TotalCount}";

    /// <summary>
    /// Pairs with the vocabulary shift: when the window already carries Touch's language, so must
    /// the instructions inside it.
    /// </summary>
    public bool TouchWording
    {
        get => _touchWording;
        init
        {
            _touchWording = value;
            // Only the starting message is swapped; an init accessor runs before any other message
            // can be set.
            if (value && _statusMessage == Strings.Status_DropToBegin)
                _statusMessage = Strings.Status_OpenToBegin;
        }
    }

    private string _statusMessage = Strings.Status_DropToBegin;
    private readonly System.Threading.SynchronizationContext? _uiContext =
        System.Threading.SynchronizationContext.Current;

    public string StatusMessage { get => _statusMessage; private set => Set(ref _statusMessage, value); }

    /// <summary>
    /// Shows a plain-language line in the status bar without running a batch.
    /// </summary>
    public void Say(string message) => StatusMessage = message;
    public bool CanResume
    {
        get => _canResume;
        private set
        {
            if (Set(ref _canResume, value))
                RaiseCommandStates();
        }
    }

    /// <summary>
    /// Takes new preferences, e.g. after the settings window closes. Display formatting is global,
    /// so refresh every already-loaded date too rather than leaving the grid and preferences drifting.
    /// </summary>
    public void ApplySettings(AppSettings settings)
    {
        _settings = settings.Sanitised();
        DisplayPreferences.DateFormat = _settings.DateDisplayFormat;
        foreach (var field in Documents.SelectMany(static d => d.Fields))
            field.RefreshDisplay();
    }

    public AppSettings Settings => _settings;

    /// <summary>
    /// Whether this user is presently on the trial.
    /// </summary>
    public bool IsTrial => _gate.IsTrial;

    /// <summary>
    /// The product's entitlements, so other windows can draw their lock pills from the same gate.
    /// </summary>
    public ILicenseGate LicenseGate => _gate;

    public string TrialBanner => _gate.IsTrial
        ? string.Format(Strings.Main_TrialBanner, TrialLicenseGate.TrialBatchLimit)
        : "";

    private void OnLicenceChanged()
    {
        // The gate can raise Changed on another thread; the change is then posted to the UI
        // context captured when this object was built, because bound properties must be raised
        // there.
        if (_uiContext is not null &&
            !ReferenceEquals(System.Threading.SynchronizationContext.Current, _uiContext))
            _uiContext.Post(_ => ApplyLicenceChange(), null);
        else
            ApplyLicenceChange();
    }

    private void ApplyLicenceChange()
    {
        Raise(nameof(IsTrial));
        Raise(nameof(TrialBanner));
        // During a run TotalCount follows the journal, so a new limit is only applied while idle.
        if (!IsBusy && _inputs.Count > 0)
            TotalCount = EffectiveCount();
    }

    public IReadOnlyList<DocumentViewModel> ProcessedDocuments => Documents.Where(d => d.IsProcessed).ToList();
    public int TotalDocuments => Documents.Count(d => d.IsProcessed);
    public int DocumentsReadyToParse => Documents.Count(d => !d.IsProcessed);
    public int DocumentsNeedingReview => Documents.Count(d => d.NeedsReview);
    public int TotalRedFlags => Documents.Sum(d => d.RedFlags.Count);
    public bool HasResults => Documents.Any(d => d.IsProcessed);
    public string HeadlineSummary
    {
        get
        {
            var parts = new List<string>();
            if (DocumentsReadyToParse > 0)
                parts.Add(string.Format(Strings.Summary_ReadyToParse, DocumentsReadyToParse));
            if (TotalDocuments > 0)
            {
                parts.Add(Plural.Format("Summary_DocsReadOne", TotalDocuments));
                parts.Add(string.Format(Strings.Summary_ToReview, DocumentsNeedingReview));
                parts.Add(Plural.Format("Summary_FlagsOne", TotalRedFlags));
            }
            return string.Join(" · ", parts);
        }
    }

    public AsyncRelayCommand RunCommand { get; }
    public AsyncRelayCommand ResumeCommand { get; }
    public RelayCommand StopCommand { get; }
    public RelayCommand PickFolderCommand { get; }
    public RelayCommand AddFilesCommand { get; }
    public RelayCommand ClearCommand { get; }
    public RelayCommand AcceptAllHighConfidenceCommand { get; }
    public RelayCommand NextFlaggedCommand { get; }
    public AsyncRelayCommand ExportCommand { get; }
    public AsyncRelayCommand AppendCommand { get; }
    public AsyncRelayCommand TrySampleCommand { get; }

    /// <summary>Adds whatever was offered: files, folders, or a mixture from a drop operation. Duplicates are ignored.</summary>
    public void AddInputs(IEnumerable<string> paths)
    {
        // Duplicates are found without regard to case, both against files already waiting and
        // within this drop.
        var existing = _inputs.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var addedCount = 0;
        foreach (var path in InputDocuments(paths))
        {
            if (!existing.Add(path)) continue;
            _inputs.Add(path);
            Documents.Add(new DocumentViewModel(path));
            addedCount++;
        }

        if (addedCount == 0)
        {
            Notify?.Invoke(InputText.NothingNew);
            return;
        }

        TotalCount = EffectiveCount();
        // The two counts differ only when the trial limit holds some files back; then the message
        // gives both numbers.
        StatusMessage = _inputs.Count == TotalCount
            ? string.Format(_touchWording ? Strings.Status_QueuedTouch : Strings.Status_Queued, _inputs.Count)
            : string.Format(_touchWording ? Strings.Status_QueuedTrialTouch : Strings.Status_QueuedTrial,
                _inputs.Count, TotalCount);
        // An existing selection is kept; only an empty one moves to the first document.
        SelectedDocument ??= Documents.FirstOrDefault();
        RaiseReviewStats();
        RaiseCommandStates();
    }

    /// <summary>
    /// A first run should put something on the screen rather than asking the user to find a PDF.
    /// The samples are written beside the journal, away from the user's own folder, so a sample is
    /// never confused with a contract.
    /// </summary>
    internal string SampleFolder =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_journalPath)) ?? ".", "samples");

    internal async Task TrySampleAsync()
    {
        AddInputs(SampleContracts.Write(SampleFolder));
        await ProcessAsync();
    }

    /// <summary>How many files are waiting, before the trial limit is applied.</summary>
    public int PendingInputCount => _inputs.Count;

    /// <summary>How many of the waiting files the current offer would actually process.</summary>
    private int EffectiveCount()
    {
        var limit = _gate.BatchDocumentLimit;
        // A null limit means no cap. For example, a limit of 3 with 5 files waiting gives 3.
        return limit is int n ? Math.Min(n, _inputs.Count) : _inputs.Count;
    }

    /// <summary>
    /// The files a run is allowed to do. Everything waits in <see cref="_inputs"/> regardless, so
    /// the user can still see what they dropped and adding a licence keeps the rest in place.
    /// </summary>
    private IReadOnlyList<string> EffectiveInputs()
    {
        var cap = _gate.BatchDocumentLimit;
        // Take keeps the first files in the order they were added, so the files held back are
        // always the most recent ones.
        return cap is null ? _inputs.ToList() : _inputs.Take(cap.Value).ToList();
    }

    /// <summary>
    /// Empties the batch and everything it produced. An unsaved review is discarded; a saved one is
    /// already on disk.
    /// </summary>
    private void ClearBatch()
    {
        _inputs.Clear();
        Documents.Clear();
        SelectedDocument = null;
        SelectedField = null;
        ProcessedCount = 0;
        TotalCount = 0;
        HasUnsavedReview = false;
        RaiseReviewStats();
        StatusMessage = _touchWording ? Strings.Status_ClearedTouch : Strings.Status_Cleared;
        RaiseCommandStates();
    }

    /// <summary>
    /// Whether any reviewed value has changed since the last export. The window uses this to refuse
    /// to close rather than silently discarding the reviewer's work.
    /// </summary>
    public bool HasUnsavedReview { get => _hasUnsavedReview; private set => Set(ref _hasUnsavedReview, value); }

    private DocumentViewModel Track(DocumentViewModel doc)
    {
        doc.ReviewEdited += (_, _) => { HasUnsavedReview = true; RaiseReviewStats(); };
        return doc;
    }

    /// <summary>
    /// Decides what closing the window must not do by surprise.
    /// </summary>
    public async Task<bool> RequestCloseAsync()
    {
        if (!HasUnsavedReview) return true;
        // With no handler set, closing goes ahead and discards the unsaved review.
        return (AskBeforeClosing?.Invoke() ?? CloseChoice.Discard) switch
        {
            CloseChoice.Export => await SaveThenReturnWhetherSavedAsync(),
            CloseChoice.Cancel => false,
            _ => true
        };
    }

    private async Task<bool> SaveThenReturnWhetherSavedAsync()
    {
        await ExportAsync();
        // ExportAsync reports failure by leaving HasUnsavedReview set, including when the folder
        // picker is cancelled, so that flag is the only sign of success here.
        return !HasUnsavedReview;
    }

    public Task ProcessAsync(bool resume = false)
    {
        if (_inputs.Count == 0)
        {
            Notify?.Invoke(Strings.Notice_NothingToProcess);
            return Task.CompletedTask;
        }

        // A run only takes the files the current licence allows.
        var wanted = EffectiveInputs();
        // Resuming reuses a journal for these files when there is one, so finished files are not
        // read again; a fresh run always starts a new journal at the same path.
        var journal = resume
            ? BatchJournal.OpenOrCreate(_journalPath, wanted)
            : BatchJournal.Create(_journalPath, wanted);
        return RunJournalAsync(journal);
    }

    public Task ResumeAsync()
    {
        if (_resumable is null)
        {
            Notify?.Invoke(Strings.Notice_NoResumableBatch);
            return Task.CompletedTask;
        }

        // Resume replaces the waiting list with the journal's inputs, so files added since the
        // pause are dropped.
        _inputs.Clear();
        _inputs.AddRange(_resumable.Inputs);
        return RunJournalAsync(_resumable);
    }

    private async Task RunJournalAsync(BatchJournal journal)
    {
        IsBusy = true;
        _cts = new CancellationTokenSource();
        TotalCount = journal.Inputs.Count;
        ProcessedCount = journal.CompletedResults.Count;
        StatusMessage = journal.CompletedResults.Count > 0
            ? string.Format(Strings.Status_Resuming, journal.CompletedResults.Count)
            : Strings.Status_Processing;

        var runner = new BatchRunner(_process);
        var progress = new Progress<BatchProgress>(p =>
        {
            ProcessedCount = p.Index;
            StatusMessage = string.Format(
                p.Resumed ? Strings.Status_ProgressResumed : Strings.Status_ProgressProcessed,
                Path.GetFileName(p.Source));
        });

        try
        {
            // The same token goes to Task.Run and to the runner, so a Stop pressed before the work
            // starts still ends the run through the OperationCanceledException branch below.
            var results = await Task.Run(() => runner.Run(journal, progress, _cts.Token), _cts.Token);

            // Matched without regard to case, the same rule AddInputs uses for duplicates, so a
            // path cased differently in the journal is not counted twice.
            var read = journal.Inputs.ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Inputs the licence held back stay listed, unprocessed.
            var deferred = _inputs.Where(p => !read.Contains(p)).ToList();

            // The list is rebuilt from the journal rather than patched, so the order always
            // matches the journal's inputs, with held-back files after them. Zip stops at the
            // shorter list, so a result without a source, or a source without a result, is
            // dropped.
            Documents.Clear();
            foreach (var (source, result) in journal.Inputs.Zip(results))
                Documents.Add(Track(new DocumentViewModel(result, source)));
            foreach (var source in deferred)
                Documents.Add(new DocumentViewModel(source));

            // A fresh result set starts with nothing unsaved, because the edits it would count
            // have not happened yet.
            HasUnsavedReview = false;
            SelectedDocument = Documents.FirstOrDefault();
            SelectedField = SelectedDocument?.Fields.FirstOrDefault();
            ProcessedCount = TotalCount;
            CanResume = false;
            _resumable = null;
            // IsBusy is cleared before the summary is read, so the command states already show the
            // finished batch while the status line is built.
            IsBusy = false;
            RaiseReviewStats();
            var unfinished = DocumentsNeedingReview;
            StatusMessage = _touchWording
                ? (unfinished == 0
                    ? string.Format(Strings.Status_DoneTouchClear, DocumentCount(TotalDocuments))
                    : string.Format(Strings.Status_DoneTouchReview, unfinished, TotalDocuments))
                : (unfinished == 0
                    ? string.Format(Strings.Status_DoneClear, TotalDocuments)
                    : string.Format(Strings.Status_DoneReview, unfinished, TotalDocuments));
        }
        catch (OperationCanceledException)
        {
            IsBusy = false;
            // A stop leaves a journal behind that is not complete, so reloading it turns Resume on
            // and shows how far the batch got.
            TryLoadResumable();
            StatusMessage = Strings.Status_Stopped;
        }
        catch (Exception ex)
        {
            IsBusy = false;
            Notify?.Invoke(string.Format(Strings.Notice_BatchFailed, ex.Message));
            StatusMessage = Strings.Status_BatchFailed;
        }
    }

    /// <summary>Singular/plural document count. Its own key, so it can't borrow one meaning per noun.</summary>
    private static string DocumentCount(int n) => Plural.Format("Count_DocumentOne", n);

    private void TryLoadResumable()
    {
        // Open returns null when there is no journal to continue; both that and a completed
        // journal leave CanResume off.
        _resumable = BatchJournal.Open(_journalPath);
        // only a batch that was actually interrupted can be continued; a finished one is history
        if (_resumable is not null && !_resumable.IsComplete)
        {
            CanResume = true;
            StatusMessage = string.Format(Strings.Status_ResumableFound,
                _resumable.CompletedResults.Count, _resumable.Inputs.Count);
        }
        else
        {
            CanResume = false;
            // At this point the journal is null or complete, so this always sets _resumable to
            // null. The pattern keeps the rule that only an unfinished journal is ever held.
            _resumable = _resumable is { IsComplete: false } ? _resumable : null;
        }
    }

    /// <summary>
    /// Accepts every high-confidence value still awaiting review, across the whole batch.
    /// Medium and low values — and anything the engine couldn't map — are left alone, so the
    /// reviewer's attention stays on the cells that actually need it.
    /// </summary>
    private void AcceptAllHighConfidence()
    {
        var accepted = 0;
        var alreadyAccepted = 0;
        var totalValues = 0;
        foreach (var doc in ProcessedDocuments)
        {
            totalValues += doc.Fields.Count;
            // This counts high-confidence values whether or not they were already accepted. It is
            // only read when nothing new was accepted, and then it stands for the high values a
            // reviewer had already dealt with.
            alreadyAccepted += doc.Fields.Count(f => f.Confidence == Confidence.High);
            var beforeDoc = doc.Fields.Count(f => f.IsAccepted);
            doc.AcceptAllHighConfidence();
            // The difference in accepted values before and after counts only what this call
            // changed. For example, 5 accepted before and 9 after adds 4.
            accepted += doc.Fields.Count(f => f.IsAccepted) - beforeDoc;
        }

        RaiseReviewStats();
        var remaining = ProcessedDocuments.Sum(d => d.Fields.Count(f => f.NeedsReview));
        // The cases are checked in order: something accepted; no values at all; no high-confidence
        // values; every high value already settled.
        StatusMessage = accepted > 0
            ? string.Format(Strings.Status_AcceptedHigh, accepted, DocumentsNeedingReview)
            : totalValues == 0
                ? string.Format(Strings.Status_AcceptNothingExtracted, TotalDocuments)
                : alreadyAccepted == 0
                    ? string.Format(_touchWording
                        ? Strings.Status_AcceptNoneHighTouch : Strings.Status_AcceptNoneHigh, totalValues, remaining)
                    : string.Format(_touchWording
                        ? Strings.Status_AcceptAlreadyDoneTouch : Strings.Status_AcceptAlreadyDone, alreadyAccepted, remaining);
        Notify?.Invoke(StatusMessage);
    }

    /// <summary>
    /// Moves the review context to the next value that still needs a decision,
    /// across all documents, wrapping to the first. Values already accepted or
    /// corrected are skipped — "next flagged" means next thing to check.
    /// </summary>
    public void SelectNextFlagged()
    {
        var all = ProcessedDocuments
            .SelectMany(d => d.FieldsNeedingReview.Select(f => (Document: d, Field: f)))
            .ToList();
        if (all.Count == 0)
        {
            StatusMessage = Strings.Status_NoCellsNeedReview;
            Notify?.Invoke(Strings.Status_NoCellsNeedReview);
            return;
        }

        var startIndex = 0;
        // A selection that is no longer flagged, for example just accepted, gives -1, and the
        // search starts again from the first flagged value instead of moving past it.
        if (SelectedField is not null)
        {
            var current = all.FindIndex(w => ReferenceEquals(w.Field, SelectedField));
            // Wraps round: with 4 flagged values and the last one selected, (3 + 1) % 4 = 0 goes
            // back to the first.
            startIndex = current < 0 ? 0 : (current + 1) % all.Count;
        }

        var (doc, field) = all[startIndex];
        // The document is set before the field, so the field grid already shows that document's
        // fields when the field becomes selected.
        SelectedDocument = doc;
        SelectedField = field;
        StatusMessage = string.Format(Strings.Status_ReviewField, field.Name, doc.SourceFile, field.Confidence);
    }
    public async Task ExportAsync()
    {
        // A configured folder wins; otherwise the user is asked.
        var target = _settings.DefaultExportFolder
                     ?? PickExportFolder?.Invoke();
        if (target is null) return;

        await ExportToAsync(target, _settings.DefaultExport);
    }

    /// <summary>
    /// Writes exactly the chosen files and nothing else.
    /// </summary>
    public async Task<IReadOnlyList<string>?> ExportToAsync(
        string folder, ExportSelection selection, string? destination = null)
    {
        // The dataset is taken on the UI thread before the work moves to the background, so later
        // edits cannot change a half-written export.
        var data = CurrentDataset();
        var labels = ExportText.For(_settings);
        try
        {
            await Task.Run(() =>
            {
                Directory.CreateDirectory(folder);
                // Checked before anything is written, and for every chosen file: one locked
                // workbook must not leave its neighbours half done.
                ExportGuard.EnsureAllWritable(IntendedOutputs(folder, selection));
                if (Wants(selection, ExportSelection.CsvPair))
                {
                    CsvExporter.Write(data, folder, labels);
                    // The CSV selection writes three files through CsvExporter and a fourth here.
                    // IntendedOutputs lists all four and must keep matching these names.
                    BatchReport.Write(data, Path.Combine(folder, "batch-report.csv"), labels);
                }

                if (Wants(selection, ExportSelection.ContractsWorkbook))
                    XlsxExporter.WriteNew(data, Path.Combine(folder, "contracts.xlsx"), labels);

                if (Wants(selection, ExportSelection.DldPreset))
                    DldPreset.Write(data, Path.Combine(folder, "dld-bulk.xlsx"));

                if (Wants(selection, ExportSelection.RentRoll))
                    RentRollReport.Write(data, Path.Combine(folder, "rent-roll.xlsx"),
                        labels: labels);
            });

            // Only once every chosen file is actually on disk: a failed export must leave the
            // review flagged as unsaved.
            HasUnsavedReview = false;
            StatusMessage = selection == ExportSelection.Everything
                ? string.Format(Strings.Status_ExportedEverything, destination ?? folder)
                : string.Format(Strings.Status_Exported, Describe(selection), destination ?? folder);
            Notify?.Invoke(Strings.Notice_ExportComplete);
            CountExport(fellBack: false);
            // A second, separate enumeration of the same lazy sequence gives the caller the list
            // of files written.
            return IntendedOutputs(folder, selection).ToList();
        }
        catch (ExportBlockedException ex)
        {
            Notify?.Invoke(EngineText.Sentence(ex.Message));
            StatusMessage = EngineText.Sentence(ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            Notify?.Invoke(string.Format(Strings.Notice_ExportFailed, ex.Message));
            return null;
        }
    }

    /// <summary>
    /// Every file the selection would write. The export guard and the caller's report both use
    /// this one list, which keeps the two from disagreeing.
    /// </summary>
    internal static IEnumerable<string> IntendedOutputs(string folder, ExportSelection selection)
    {
        if (Wants(selection, ExportSelection.CsvPair))
        {
            yield return Path.Combine(folder, "contracts.csv");
            yield return Path.Combine(folder, "payments.csv");
            yield return Path.Combine(folder, "key-dates.csv");
            yield return Path.Combine(folder, "batch-report.csv");
        }
        if (Wants(selection, ExportSelection.ContractsWorkbook))
            yield return Path.Combine(folder, "contracts.xlsx");
        if (Wants(selection, ExportSelection.DldPreset))
            yield return Path.Combine(folder, "dld-bulk.xlsx");
        if (Wants(selection, ExportSelection.RentRoll))
            yield return Path.Combine(folder, "rent-roll.xlsx");
    }

    /// <summary>
    /// Everything counts as every single choice; otherwise a selection is one value compared
    /// exactly, not a set of flags.
    /// </summary>
    private static bool Wants(ExportSelection chosen, ExportSelection one)
        => chosen == ExportSelection.Everything || chosen == one;

    private static string Describe(ExportSelection s) => s switch
    {
        ExportSelection.CsvPair => Strings.Export_DescribeCsvPair,
        ExportSelection.ContractsWorkbook => Strings.Export_DescribeContractsWorkbook,
        ExportSelection.DldPreset => Strings.Export_DescribeDldPreset,
        ExportSelection.RentRoll => Strings.Export_DescribeRentRoll,
        _ => Strings.Export_DescribeEverything,
    };

    public async Task AppendAsync()
    {
        var target = PickAppendTarget?.Invoke();
        if (target is null) return;
        var data = CurrentDataset();
        try
        {
            // off the UI thread: this reads and rewrites the whole chosen sheet
            var result = await Task.Run(() => AppendExporter.AppendContracts(
                data, target.Value.Path, target.Value.Table, ExportText.For(_settings)));
            // Every outcome but a refusal wrote the review somewhere, so only a refusal keeps the
            // work marked unsaved.
            if (result.Outcome != AppendOutcome.RefusedLocked) HasUnsavedReview = false;
            StatusMessage = result.Outcome switch
            {
                AppendOutcome.Appended => string.Format(Strings.Status_Appended, target.Value.Table, result.BackupPath),
                AppendOutcome.FellBackNewSheet => string.Format(Strings.Status_AppendNewSheet, result.BackupPath),
                AppendOutcome.FellBackNewBook => string.Format(Strings.Status_AppendNewBook, result.WrittenPath),
                AppendOutcome.RefusedLocked => result.Detail is null ? Strings.Status_AppendRefused : EngineText.Sentence(result.Detail),
                _ => result.Detail is null ? Strings.Status_AppendFinished : EngineText.Sentence(result.Detail),
            };
            Notify?.Invoke(StatusMessage);
            if (result.Outcome is AppendOutcome.Appended or AppendOutcome.FellBackNewSheet or AppendOutcome.FellBackNewBook)
                CountExport(fellBack: result.Outcome != AppendOutcome.Appended);
        }
        catch (Exception ex)
        {
            Notify?.Invoke(string.Format(Strings.Notice_AppendFailed, ex.Message));
        }
    }

    public Rating.RatingPrompt? Rating { get; set; }

    /// <summary>Fires when the prompt is actually shown, so the window can draw it.</summary>
    public event EventHandler? RatingArmed;

    /// <summary>What the rating feature can see right now.</summary>
    public Rating.RatingMoment RatingMomentNow(bool fellBack = false) => new(
        StoreInstalled: Rating?.StoreInstalled == true,
        Busy: IsBusy,
        UnderReview: HasUnsavedReview || ProcessedDocuments.Any(d => d.ReviewFields.Any(f => f.NeedsReview)),
        FailedDocument: ProcessedDocuments.Any(IsFailed),
        FellBack: fellBack);

    /// <summary>Called by the window once the reviewer has left the Batch tab.</summary>
    public bool RatingIdle() => Rating?.Idle(RatingMomentNow()) ?? false;

    /// <summary>
    /// Counts one successful export and, when the rating prompt says so, asks the UI to show it.
    /// </summary>
    private void CountExport(bool fellBack)
    {
        if (Rating is null) return;
        var documents = ProcessedDocuments.Count(d => !IsFailed(d));
        if (Rating.ExportFinished(documents, RatingMomentNow(fellBack)))
            RatingArmed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A document counts as failed when any of its red flags carries the code "ERR".
    /// </summary>
    private static bool IsFailed(DocumentViewModel d) => d.RedFlags.Any(f => f.Code == "ERR");

    /// <summary>
    /// What the review has become. Export, append and the payments-file export all read this, so
    /// every output of a session agrees about which cells carry the reviewer's value.
    /// </summary>
    public BatchDataset CurrentDataset()
    {
        var batch = ReviewedBatch.Of(ProcessedDocuments);
        return BatchDataset.From(batch.Results, batch.Confirmation);
    }

    /// <summary>The currently selected display names, for callers that print the result themselves.</summary>
    public ExportLabels CurrentExportLabels() => ExportText.For(_settings);

    public KeyDatesViewModel KeyDates { get; }

    private void RaiseReviewStats()
    {
        Raise(nameof(TotalDocuments));
        Raise(nameof(DocumentsReadyToParse));
        Raise(nameof(DocumentsNeedingReview));
        Raise(nameof(TotalRedFlags));
        Raise(nameof(HasResults));
        Raise(nameof(ProcessedDocuments));
        Raise(nameof(HeadlineSummary));
    }

    private void RaiseCommandStates()
    {
        RunCommand.RaiseCanExecuteChanged();
        ResumeCommand.RaiseCanExecuteChanged();
        StopCommand.RaiseCanExecuteChanged();
        ClearCommand.RaiseCanExecuteChanged();
        ExportCommand.RaiseCanExecuteChanged();
        AppendCommand.RaiseCanExecuteChanged();
        AcceptAllHighConfidenceCommand.RaiseCanExecuteChanged();
        NextFlaggedCommand.RaiseCanExecuteChanged();
        TrySampleCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// A folder turns into every offered image inside it; a single offered image or photo-set
    /// descriptor is passed through as it is.
    /// </summary>
    public static IEnumerable<string> Expand(string input)
    {
        // Something that is not a folder passes only when it exists and is an offered image or a
        // .lrphotos file; anything else gives an empty list, which AddInputs reports as nothing
        // new.
        if (!Directory.Exists(input))
            return File.Exists(input) && (ImageFiles.HasOfferedExtension(input)
                || input.EndsWith(PhotoSet.Extension, StringComparison.OrdinalIgnoreCase))
                ? new[] { input } : Array.Empty<string>();
        // Every subfolder is searched, but only image extensions are kept here, so a .lrphotos
        // file inside a folder is not picked up.
        return Directory.EnumerateFiles(input, "*", new EnumerationOptions { RecurseSubdirectories = true })
            .Where(ImageFiles.HasOfferedExtension);
    }

    internal string PhotoSetFolder => Path.Combine(
        Path.GetDirectoryName(Path.GetFullPath(_journalPath)) ?? ".", "photo-sets");

    private IReadOnlyList<string> InputDocuments(IEnumerable<string> paths)
    {
        var results = new List<string>();
        var loose = new List<string>();
        foreach (var path in paths)
        {
            // Files from a folder are grouped by the folder that holds them, and folders are taken
            // in case-insensitive path order, so photos from different subfolders never end up in
            // the same set.
            if (Directory.Exists(path))
                foreach (var folder in Expand(path)
                    .GroupBy(p => Path.GetDirectoryName(p) ?? "")
                    .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
                    results.AddRange(PhotoSet.Group(
                        folder.OrderBy(f => f, StringComparer.OrdinalIgnoreCase), PhotoSetFolder,
                        orderPhotosByName: true));
            else
                loose.AddRange(Expand(path));
        }
        // Loose files from every path given are grouped together in one call, so photos dropped
        // together can form a set; only these follow OrderPhotosByName.
        results.AddRange(PhotoSet.Group(loose, PhotoSetFolder, orderPhotosByName: OrderPhotosByName));
        return results;
    }
}
