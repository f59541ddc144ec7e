namespace ZenriTra.Shell.ViewModels;

using ZenriTra.Shell.Settings;

/// <summary>
/// One value to put behind the language option: the code that is chosen
/// (null for "follow the system"), and what to call it in the list.
/// </summary>
public sealed class LanguageOption : ObservableObject
{
    private bool _isChecked;

    internal LanguageOption(string? code, string label, Action<string?> choose)
    {
        Code = code;
        Label = label;
        ChooseCommand = new RelayCommand(() => choose(code));
    }

    /// <summary>
    /// Null means "whatever the system's language is".
    /// </summary>
    public string? Code { get; }

    public string Label { get; }

    public RelayCommand ChooseCommand { get; }

    public bool IsChecked
    {
        get => _isChecked;
        internal set => Set(ref _isChecked, value);
    }

    public override string ToString() => Label;
}

/// <summary>
/// The settings panel's choice of interface language, with the feedback the
/// user needs.
///
/// It is built over a way to read the choice and a way to write it;
/// <see cref="OverStore"/> builds it over a settings store. The restart it
/// can offer is an Action that the host assigns.
/// </summary>
public sealed class LanguageChoiceViewModel : ObservableObject
{
    private readonly Func<string?> _read;
    private readonly Action<string?> _write;
    private string? _chosen;
    private Action? _restart;

    public LanguageChoiceViewModel(Func<string?> read, Action<string?> write)
    {
        _read = read;
        _write = write;
        // The stored value is normalised before use, so Selected and RestartPending compare like
        // with like.
        _chosen = UiLanguage.Normalise(_read());

        // The follow-the-system entry always comes first, with a null code, and is labelled with
        // the language the system currently resolves to.
        Options = new List<LanguageOption>
        {
            new(null, string.Format(Strings.Language_FollowSystem, UiLanguage.NativeName(UiLanguage.SystemResolves)), Choose),
        }.Concat(UiLanguage.Available.Select(code => new LanguageOption(code, UiLanguage.NativeName(code), Choose))).ToList();

        RestartNowCommand = new RelayCommand(
            () => Restart?.Invoke(),
            () => RestartPending && Restart != null);

        Tick();
    }

    public static LanguageChoiceViewModel OverStore(SettingsStore store) =>
        new(
            read: () => store.Load().InterfaceLanguage,
            write: code => store.Save(store.Load() with { InterfaceLanguage = code }));

    public IReadOnlyList<LanguageOption> Options { get; }

    /// <summary>
    /// What is chosen, normalised; null when the choice is to follow the system.
    /// </summary>
    public string? Chosen => _chosen;

    public LanguageOption Selected
    {
        // First throws if the chosen code matches no option, so a normalised code must be null or
        // one of the available ones.
        get => Options.First(o => o.Code == _chosen);
        // A null assignment, as a list can send while it clears its selection, is ignored rather
        // than treated as follow-the-system.
        set { if (value != null) Choose(value.Code); }
    }

    /// <summary>
    /// Whether the running copy is in a different language to the one chosen,
    /// so the panel says so and offers the restart.
    /// </summary>
    public bool RestartPending => _chosen != UiLanguage.Running;

    public string AppliesCaption => Strings.Language_AppliesOnRestart;

    public string Feedback => RestartPending
        ? string.Format(Strings.Language_ChosenRestart, UiLanguage.NativeName(UiLanguage.Resolve(_chosen)))
        : Strings.Language_ChosenCurrent;

    /// <summary>
    /// Wired by the host, not by this type. The command's enabled state is
    /// reconsidered whenever this is assigned.
    /// </summary>
    public Action? Restart
    {
        get => _restart;
        set { _restart = value; RestartNowCommand.RaiseCanExecuteChanged(); }
    }

    public RelayCommand RestartNowCommand { get; }

    /// <summary>
    /// Raised after the choice has been written and the options reconsidered.
    /// </summary>
    public event EventHandler? Picked;

    private void Choose(string? code)
    {
        // The code is normalised before it is stored and written, so the saved setting matches
        // what Options and Selected compare against.
        code = UiLanguage.Normalise(code);
        _chosen = code;
        _write(code);
        Tick();
        Raise(nameof(Chosen));
        Raise(nameof(Selected));
        Raise(nameof(RestartPending));
        Raise(nameof(Feedback));
        // Both the pending state and the command depend on the choice, so the command is asked
        // again after every change.
        RestartNowCommand.RaiseCanExecuteChanged();
        Picked?.Invoke(this, EventArgs.Empty);
    }

    private void Tick()
    {
        foreach (var o in Options) o.IsChecked = o.Code == _chosen;
    }
}
