using System.IO.Compression;
using System.Linq;
using ZenriTra.Core;
using ZenriTra.Packs;
using ZenriTra.Shell.Licensing;
using ZenriTra.Shell.Maintenance;
using ZenriTra.Shell.Settings;

namespace ZenriTra.Shell.ViewModels;

/// <summary>
/// Backs the Settings page: the saved preferences, the OCR pack, the licence
/// and its unlock, and the temporary files.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly SettingsStore _store;
    private readonly ILicenseGate _gate;
    private readonly Func<PackCatalog?> _catalog;
    private readonly Func<bool> _hasResumableBatch;
    private AppSettings _settings;

    /// <summary>
    /// The key form's door, or null where the unlock is a store transaction
    /// instead.
    /// </summary>
    private IKeyDoor? _keyDoor;

    public IReadOnlyList<DateDisplayFormat> DateFormats { get; } = Enum.GetValues<DateDisplayFormat>();
    public IReadOnlyList<ExportSelection> ExportSelections { get; } = Enum.GetValues<ExportSelection>();
    public IReadOnlyList<CpuUse> CpuUses { get; } = Enum.GetValues<CpuUse>();
    public IReadOnlyList<ScanEnginePreference> EnginePreferences { get; } = Enum.GetValues<ScanEnginePreference>();

    public SettingsViewModel(SettingsStore store, ILicenseGate gate,
        Func<PackCatalog?>? catalog = null, Func<bool>? hasResumableBatch = null)
    {
        _store = store;
        _gate = gate;
        // Without a supplied catalogue the shipped file is read again on every access, so
        // installing a pack shows up without rebuilding this page.
        _catalog = catalog ?? LoadShippedCatalog;
        // By default a batch counts as resumable exactly while the current journal file exists.
        _hasResumableBatch = hasResumableBatch ?? (() => File.Exists(ShellPaths.CurrentJournal));

        // A load that had a problem still yields settings to work with; the problem only becomes
        // the opening status line.
        _settings = _store.Load(out var loadProblem);
        if (loadProblem is not null)
            StatusMessage = loadProblem;

        ChooseExportFolderCommand = new RelayCommand(ChooseExportFolder);
        ClearExportFolderCommand = new RelayCommand(() => DefaultExportFolder = null);
        ClearTemporaryFilesCommand = new RelayCommand(ClearTemporaryFiles);
        SaveCommand = new RelayCommand(Save);
        // The async commands are fire and forget; each method catches its own failures and reports
        // them through the status line.
        PurchaseCommand = new RelayCommand(() => _ = PurchaseAsync());
        RestoreCommand = new RelayCommand(() => _ = RestoreAsync());
        UnlockKeyCommand = new RelayCommand(() => _ = UnlockKeyAsync());
        DownloadPackCommand = new RelayCommand(() => _ = DownloadPackAsync());
        RemovePackCommand = new RelayCommand(RemovePack);

        Language = new LanguageChoiceViewModel(
            () => _settings.InterfaceLanguage,
            code => _settings = _settings with { InterfaceLanguage = code });
        Language.Picked += (_, _) => StatusMessage = Language.Feedback;
    }

    /// The interface language, as its own control. A pick lands in the settings
    /// and its feedback is shown as the status line.
    public LanguageChoiceViewModel Language { get; }

    /// True where the interface language is not the neutral one, so the
    /// export language is chosen here as well.
    public bool ShowExportLanguage => !UiLanguage.IsNeutral;

    /// The two export languages. An empty list wherever the interface language
    /// is the neutral one.
    public IReadOnlyList<ExportLanguageOption> ExportLanguages { get; }
        = UiLanguage.IsNeutral
            ? Array.Empty<ExportLanguageOption>()
            : new[]
            {
                new ExportLanguageOption(ExportLanguage.English, UiLanguage.NativeName("en")),
                new ExportLanguageOption(ExportLanguage.Interface, UiLanguage.NativeName(UiLanguage.Code)),
            };

    /// The export language, by record equality so the control's own option is
    /// selected. Leaves the interface language untouched.
    public ExportLanguageOption? SelectedExportLanguage
    {
        // Null whenever the list is empty, which is the case under the neutral interface language.
        get => ExportLanguages.FirstOrDefault(o => o.Value == _settings.ExportLanguage);
        set
        {
            // A null pick happens when the control clears its selection, and it must not overwrite
            // the saved choice.
            if (value is null || value.Value == _settings.ExportLanguage)
                return;

            _settings = _settings with { ExportLanguage = value.Value };
            Changed(nameof(SelectedExportLanguage));
        }
    }

    public string ExportLanguageCaption => Strings.Settings_ExportLanguageCaption;

    /// Supplies the folder picker. Null means there is no UI attached to ask
    /// with, and choosing a folder is a quiet no-op rather than a crash.
    public Func<string?>? PickExportFolder { get; set; }

    /// Supplies the confirmation for clearing the temporary files. Null means
    /// there is no UI attached to ask with, and the clear runs without asking.
    public Func<string, bool>? Confirm { get; set; }

    /// The settings as they stand on this page.
    public AppSettings Current => _settings;

    /// The gate, for the shell to pass where it builds the viewer and the
    /// splitter. Reading it back as well means those are always built against
    /// the same gate rather than a second one that could disagree.
    public ILicenseGate Gate => _gate;

    public DateDisplayFormat DateDisplayFormat
    {
        get => _settings.DateDisplayFormat;
        set
        {
            // The equality check keeps a re-selected value from raising a change and looping back
            // through the binding.
            if (value == _settings.DateDisplayFormat) return;
            _settings = _settings with { DateDisplayFormat = value };
            Changed(nameof(DateDisplayFormat));
        }
    }

    /// Null when exports are to be asked for every time.
    public string? DefaultExportFolder
    {
        get => _settings.DefaultExportFolder;
        set
        {
            if (value == _settings.DefaultExportFolder) return;
            _settings = _settings with { DefaultExportFolder = value };
            // The caption is derived from the folder, so it has to be raised along with it.
            Changed(nameof(DefaultExportFolder), nameof(ExportFolderCaption));
        }
    }

    public string ExportFolderCaption =>
        DefaultExportFolder ?? Strings.Settings_AskEveryTimeDefault;

    public ExportSelection DefaultExport
    {
        get => _settings.DefaultExport;
        set
        {
            if (value == _settings.DefaultExport) return;
            _settings = _settings with { DefaultExport = value };
            Changed(nameof(DefaultExport));
        }
    }

    public CpuUse CpuUse
    {
        get => _settings.CpuUse;
        set
        {
            if (value == _settings.CpuUse) return;
            _settings = _settings with { CpuUse = value };
            // The engine caption depends on both CPU use and the engine preference, so either
            // change raises it.
            Changed(nameof(CpuUse), nameof(EngineCaption));
        }
    }

    public ScanEnginePreference ScanEnginePreference
    {
        get => _settings.ScanEnginePreference;
        set
        {
            if (value == _settings.ScanEnginePreference) return;
            _settings = _settings with { ScanEnginePreference = value };
            Changed(nameof(ScanEnginePreference), nameof(EngineCaption));
        }
    }

    public string DateFormatCaption => Strings.Settings_DateFormatCaption;

    public string CpuCaption => Strings.Settings_CpuCaption;

    /// <summary>
    /// Which engine a scan would use right now, so the choice is not a leap of
    /// faith. Reads the same selector that makes the real decision, at the
    /// preference that would apply - which is why changing a control on this page
    /// updates it immediately, before anything has been saved.
    /// </summary>
    public string EngineCaption => EngineText.Sentence(ScanEngineSelector.Select(
        InstalledPack is not null,
        MachineCapability.Probe(),
        ScanEnginePreference).Reason);

    private PackCatalog? Catalogue => _catalog();

    /// The pack the catalogue this build ships offers, or null when there is
    /// none.
    public PackEntry? OfferedPack => Catalogue?.Packs.FirstOrDefault();

    /// The offered pack, if it is already on this machine and still intact.
    public PackEntry? InstalledPack => Catalogue?.Packs.FirstOrDefault(p =>
        PackDownloader.IsInstalled(ShellPaths.PacksRoot, p));

    public string PackCaption
    {
        get
        {
            if (OfferedPack is { } offered)
                return InstalledPack is null
                    ? string.Format(Strings.Settings_PackAvailable, offered.DisplayName, offered.Version, offered.DisplaySize)
                    : string.Format(Strings.Settings_PackInstalled, offered.DisplayName, offered.Version, offered.DisplaySize);

            return Strings.Settings_PackNone;
        }
    }

    public bool CanManagePack => OfferedPack is not null;

    /// <summary>
    /// A numeric batch limit means the trial; no limit means purchased.
    /// </summary>
    public string LicenceCaption => _gate.BatchDocumentLimit is int limit
        ? string.Format(Strings.Settings_LicenceTrial, limit)
        : Strings.Settings_LicencePurchased;

    /// <summary>What Restore does here: through the store where there is one,
    /// otherwise the other way.</summary>
    public string RestoreCaption => _unlock is not null
        ? Strings.Settings_RestoreCaptionMac
        : Strings.Settings_RestoreCaptionWindows;

    // ---- in-app purchase ---------------------------------------------------

    private IInAppUnlock? _unlock;

    private bool _storeBusy;

    /// <summary>The License page's key form, null where the transaction is the
    /// unlock. Setting it settles <see cref="ShowRestore"/> one way or the
    /// other.</summary>
    public IKeyDoor? KeyDoor
    {
        get => _keyDoor;
        // Raised even when the value is unchanged, which is harmless because the three dependents
        // are only re-read.
        set { _keyDoor = value; RaiseKey(); }
    }

    private string _keyText = "";

    /// <summary>Two-way onto the License page's entry: what the paste lands in,
    /// and where a committed value is read back for verification. Cleared on
    /// success, so a working key does not linger on screen.</summary>
    public string KeyText
    {
        get => _keyText;
        // Null from the binding is stored as empty, keeping the IsNullOrWhiteSpace checks and the
        // copy below meaningful.
        set { if (Set(ref _keyText, value ?? "")) Raise(nameof(CanUnlockKey)); }
    }

    /// <summary>The button's gate: a form to verify against, nothing already in
    /// flight, and something to verify.</summary>
    public bool CanUnlockKey => ShowKeyDoor && !_keyBusy && !string.IsNullOrWhiteSpace(_keyText);

    private bool _keyBusy;

    public RelayCommand UnlockKeyCommand { get; }

    /// <summary>Verify and save the pasted key on a thread of its own and report
    /// the verdict back here.</summary>
    public async Task UnlockKeyAsync()
    {
        // Taking a local copy means a door swapped mid-flight does not change which door this
        // attempt uses.
        var door = _keyDoor;
        if (door is null || _keyBusy || string.IsNullOrWhiteSpace(_keyText))
            return;

        // Set before awaiting, so a second press sees it busy and CanUnlockKey turns the button
        // off at once.
        _keyBusy = true;
        RaiseKey();

        // Anything the door throws is reported as a storage problem.
        var key = _keyText;
        KeyDoorAnswer answer;
        // Run off the UI thread because verifying and saving may block.
        try { answer = await Task.Run(() => door.Unlock(key)); }
        catch { answer = KeyDoorAnswer.Storage; }

        // Everything after the answer touches bound state, so it is applied on the UI context.
        await OnUiAsync(() =>
        {
            _keyBusy = false;
            if (answer == KeyDoorAnswer.Unlocked)
            {
                // A gate that is not the trial gate (a test double) is left as
                // it is, since there is nothing to open.
                if (_gate is TrialLicenseGate open) open.Set(false);
                // The backing field is set directly and raised once, skipping the setter's
                // CanUnlockKey raise because RaiseKey follows anyway.
                _keyText = "";
                Raise(nameof(KeyText));
            }
            StatusMessage = answer switch
            {
                KeyDoorAnswer.Unlocked => Strings.Settings_PurchaseOwned,
                KeyDoorAnswer.BadKey => Strings.Settings_KeyBad,
                _ => Strings.Settings_KeyStorage,
            };
            // The licence line is raised whatever the verdict, because only a success changed the
            // gate but a repeat raise costs nothing.
            RaiseLicence();
            RaiseKey();
        });
    }

    /// <summary>Restore shows exactly where the key form does not.</summary>
    public bool ShowRestore => _keyDoor is null;

    /// <summary>The key door moved: the surface follows it, and so does whether
    /// a restore has anything to do.</summary>
    private void RaiseKey()
    {
        Raise(nameof(ShowRestore));
        Raise(nameof(ShowKeyDoor));
        Raise(nameof(CanUnlockKey));
    }

    /// <summary>
    /// The store to ask, or null on a build with none: those carry the trial
    /// cap and no purchase surface at all. The store answers on a thread of its
    /// own and the answer is applied on this one.
    /// </summary>
    public IInAppUnlock? Unlock
    {
        get => _unlock;
        set
        {
            // Raised before the price arrives, so the label first reads without a price and
            // changes later.
            _unlock = value;
            RaiseLicence();

            // The price is asked for once, as soon as there is a store to ask.
            if (value is not null)
                _ = LoadPriceAsync(value);
        }
    }

    /// <summary>True while there is a store at all and nothing is in flight,
    /// which is exactly when Restore has anything to do.</summary>
    public bool CanRestore => _unlock is not null && !_storeBusy;

    /// Purchasing is offered while the purchase surface shows and nothing is in
    /// flight.
    public bool CanPurchase => ShowPurchase && !_storeBusy;

    /// The purchase button's label, with the store's price once it is known.
    public string PurchaseLabel => _price is null
        ? Strings.Settings_Unlock
        : string.Format(Strings.Settings_UnlockPrice, _price);

    /// The store's own rendering of the price, in the user's currency. Null
    /// until it has been answered.
    private string? _price;

    public RelayCommand PurchaseCommand { get; }
    public RelayCommand RestoreCommand { get; }

    /// <summary>Buy the core unlock. The status reports only what the store
    /// answered.</summary>
    public Task PurchaseAsync() => RunStoreAsync(u => u.Purchase(),
        Strings.Settings_PurchaseOwned, Strings.Settings_PurchaseNotOwned, Strings.Settings_PurchaseUnreadable);

    /// <summary>Restore without spending: also the re-download path on a second
    /// device or after a reinstall.</summary>
    public Task RestoreAsync() => RunStoreAsync(u => u.Restore(),
        Strings.Settings_RestoreOwned, Strings.Settings_RestoreNotOwned, Strings.Settings_RestoreUnreadable);

    /// <summary>
    /// Only one of the two store actions runs at a time, and the buttons show
    /// why they are waiting. A failure to get an answer counts as unreadable.
    /// </summary>
    private async Task RunStoreAsync(Func<IInAppUnlock, bool?> call,
        string owned, string notOwned, string unreadable)
    {
        // As with the key door, the store is captured once so a replacement mid-call does not
        // split one action across two stores.
        var unlock = _unlock;
        if (unlock is null || _storeBusy)
            return;

        // One flag covers both Purchase and Restore, so neither can start while the other is
        // waiting.
        _storeBusy = true;
        RaiseLicence();

        bool? answer;
        // A thrown call becomes null and is reported with the unreadable message, the same as a
        // store that could not answer.
        try { answer = await Task.Run(() => call(unlock)); }
        catch { answer = null; }

        await OnUiAsync(() =>
        {
            _storeBusy = false;
            StatusMessage = answer switch
            {
                true => owned,
                false => notOwned,
                null => unreadable,
            };
            RaiseLicence();
        });
    }

    private async Task LoadPriceAsync(IInAppUnlock unlock)
    {
        string? price;
        // A price that cannot be read leaves the plain unlock label in place rather than failing.
        try { price = await Task.Run(unlock.DisplayPrice); }
        catch { price = null; }

        await OnUiAsync(() =>
        {
            _price = price;
            Raise(nameof(PurchaseLabel));
        });
    }

    /// <summary>A state change re-reads everything that depends on it: the
    /// licence line, what Restore does, and whether there is anything to buy.</summary>
    private void RaiseLicence()
    {
        Raise(nameof(LicenceCaption));
        Raise(nameof(RestoreCaption));
        Raise(nameof(CanRestore));
        Raise(nameof(ShowPurchase));
        Raise(nameof(CanPurchase));
        Raise(nameof(PurchaseLabel));
    }

    /// <summary>
    /// Captured at construction, so the view model must be built on the UI thread for the posting
    /// below to reach it.
    /// </summary>
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;

    private Task OnUiAsync(Action apply)
    {
        // With no context, as in tests, or when already on it, the change is applied inline.
        if (_uiContext is null || SynchronizationContext.Current == _uiContext)
        {
            apply();
            return Task.CompletedTask;
        }

        // Continuations run asynchronously so that whoever awaits this does not resume inside the
        // posted callback on the UI thread.
        var applied = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _uiContext.Post(_ =>
        {
            // An exception inside the posted work surfaces through the task instead of escaping
            // into the UI loop.
            try { apply(); applied.SetResult(); }
            catch (Exception e) { applied.SetException(e); }
        }, null);
        return applied.Task;
    }

    /// <summary>The clear button's own caption, which changes once there is a
    /// batch to resume: it says what the confirmation would protect, so the two
    /// never contradict each other on the same screen.</summary>
    public string TempCaption =>
        string.Format(_hasResumableBatch()
            ? Strings.Settings_TempCaptionKeeping
            : Strings.Settings_TempCaption, TempMaintenance.StaleAfterDays);

    private string _statusMessage = "";
    public string StatusMessage
    {
        get => _statusMessage;
        private set => Set(ref _statusMessage, value);
    }

    public RelayCommand ChooseExportFolderCommand { get; }
    public RelayCommand ClearExportFolderCommand { get; }
    public RelayCommand ClearTemporaryFilesCommand { get; }
    public RelayCommand SaveCommand { get; }

    private void ChooseExportFolder()
    {
        var chosen = PickExportFolder?.Invoke();
        if (chosen is not null) DefaultExportFolder = chosen;
    }

    private void ClearTemporaryFiles()
    {
        // Read once here, so the confirmation text and what the sweep keeps cannot disagree if a
        // journal appears in between.
        var keeping = _hasResumableBatch();

        // A resumable batch may still need what is here, and the confirmation
        // says so before anything is removed.
        if (Confirm is not null && !Confirm(keeping ? Strings.Settings_ClearTempKeeping : Strings.Settings_ClearTemp))
            return;

        var swept = TempMaintenance.ClearNow(keeping);

        StatusMessage = swept.Describe();
        // The caption depends on whether a batch is resumable, which the sweep may have changed.
        Changed(nameof(TempCaption));
    }

    public void Save()
    {
        // Sanitised before saving, so a folder removed since it was chosen is written as null; the
        // raise below shows that on screen too.
        _settings = _settings.Sanitised();
        // A failed save keeps the edits in memory; only the status line reports it.
        StatusMessage = _store.Save(_settings)
            ? Strings.Settings_Saved
            : Strings.Settings_SaveFailed;
        Changed(nameof(ExportFolderCaption), nameof(DefaultExportFolder));
    }

    /// <summary>
    /// Whether this build ships and offers an OCR pack at all. A catalogue that
    /// is present but empty counts the same as no file at all.
    /// </summary>
    public static bool ShipsAPack => LoadShippedCatalog()?.Packs.Count > 0;

    /// <summary>
    /// The models folder scans are read with: the offered pack's, unpacked into its own folder
    /// the first time, when the selector picks the high-accuracy engine as EngineCaption does;
    /// otherwise, or when that folder holds no models, the active folder.
    /// </summary>
    public static string? ScanModelsDir(AppSettings settings, Func<PackCatalog?>? catalog = null)
    {
        var pack = (catalog ?? LoadShippedCatalog)()?.Packs.FirstOrDefault();
        var installed = pack is not null && PackDownloader.IsInstalled(ShellPaths.PacksRoot, pack);
        if (ScanEngineSelector.Select(installed, MachineCapability.Probe(), settings.ScanEnginePreference).Choice
            != ScanEngineChoice.HighAccuracyPack)
            return ShellPaths.ActiveModelsDir;

        var unpacked = PackDownloader.UnpackedDir(ShellPaths.PacksRoot, pack!);
        if (!Directory.Exists(unpacked))
            ZipFile.ExtractToDirectory(PackDownloader.InstalledPath(ShellPaths.PacksRoot, pack!), unpacked);
        return ShellPaths.ResolveModelsDir(unpacked) ?? ShellPaths.ActiveModelsDir;
    }

    /// <summary>The one catalogue this build ships, or null when there is none.
    /// Never throws: a missing or unreadable file means no catalogue.</summary>
    private static PackCatalog? LoadShippedCatalog()
    {
        try
        {
            var path = Path.Combine(ShellPaths.ShippedDir, "packs.json");
            // The existence check keeps the common no-pack build from going through the exception
            // path.
            return File.Exists(path) ? PackCatalog.Load(path) : null;
        }
        catch { return null; }
    }

    /// <summary>Name each of several properties that moved together. Kept to one
    /// line per call site because most settings touch more than one caption.</summary>
    private void Changed(params string[] names)
    {
        // Each name is raised separately, in the order given.
        foreach (var name in names) Raise(name);
    }
}
