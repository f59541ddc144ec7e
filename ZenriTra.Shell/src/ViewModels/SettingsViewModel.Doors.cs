using ZenriTra.Packs;

namespace ZenriTra.Shell.ViewModels;

public sealed partial class SettingsViewModel
{
    /// <summary>The licence key form shows only where a key door is present.</summary>
    public bool ShowKeyDoor => _keyDoor is not null;

    /// <summary>Something to buy: a store unlock is present and the install is still on the trial.</summary>
    public bool ShowPurchase => _unlock is not null && _gate.BatchDocumentLimit is not null;

    // ---- engine pack -------------------------------------------------------

    private bool _packBusy;

    public RelayCommand DownloadPackCommand { get; }
    public RelayCommand RemovePackCommand { get; }

    /// <summary>Download the offered pack into the packs folder and report the
    /// outcome: the pack's caption once it is installed, otherwise the
    /// downloader's own account of why not.</summary>
    public async Task DownloadPackAsync()
    {
        // Captured once, so a catalogue re-read mid-download cannot change which pack lands.
        var pack = OfferedPack;
        if (pack is null || _packBusy)
            return;

        _packBusy = true;
        PackInstallResult result;
        // A failure the downloader does not sort into an outcome (a folder that cannot be
        // written, an unusable url) is reported like a network failure.
        try { result = await new PackDownloader().InstallAsync(pack, ShellPaths.PacksRoot); }
        catch (Exception e) { result = new(PackInstallOutcome.NetworkFailed, null, 0, e.Message); }

        await OnUiAsync(() =>
        {
            _packBusy = false;
            StatusMessage = result.Outcome is PackInstallOutcome.Installed or PackInstallOutcome.AlreadyInstalled
                ? PackCaption
                : result.Detail ?? result.Outcome.ToString();
            RaisePack();
        });
    }

    /// <summary>Delete the installed pack and any partial download; the
    /// bundled engine takes over again.</summary>
    public void RemovePack()
    {
        if (OfferedPack is not { } pack || _packBusy)
            return;

        try
        {
            PackDownloader.Remove(ShellPaths.PacksRoot, pack);
            StatusMessage = PackCaption;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { StatusMessage = e.Message; }
        RaisePack();
    }

    /// <summary>The pack came or went: its caption and the engine caption, which reads whether it is installed.</summary>
    private void RaisePack() => Changed(nameof(InstalledPack), nameof(PackCaption), nameof(EngineCaption));
}
