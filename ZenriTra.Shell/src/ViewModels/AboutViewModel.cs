using ZenriTra.Core;
using ZenriTra.Core.Schema;
using ZenriTra.Shell.Settings;
using System.Linq;
using System.Reflection;

namespace ZenriTra.Shell.ViewModels;

public sealed class AboutViewModel
{
    private readonly ILicenseGate _gate;
    private readonly AppSettings _settings;
    private readonly string? _rateLink;
    private readonly string? _latestLink;
    private readonly string? _storeName;

    /// <summary>
    /// Whether the high-accuracy pack is on disk. Production uses the
    /// <see cref="Packs.PackDownloader.IsInstalled"/> probe; a test can pass its own
    /// answer so it need not touch `%LOCALAPPDATA%`.
    /// </summary>
    private readonly Func<bool> _packInstalled;

    /// <param name="packInstalled">
    /// Whether the pack is installed. Production leaves it null and falls back to
    /// <see cref="Packs.PackDownloader.IsInstalled"/>; a test need not touch
    /// `%LOCALAPPDATA%`.
    /// </param>
    public AboutViewModel(ILicenseGate gate, AppSettings settings, Func<bool>? packInstalled = null, string? rateLink = null, string? latestLink = null, string? storeName = null) {
        _gate = gate;
        _settings = settings;
        _rateLink = rateLink;
        _latestLink = latestLink;
        _storeName = storeName;
        // The probe is deferred in a lambda, so the pack directory is only touched when EngineLine
        // is read, not when the window model is built.
        _packInstalled = packInstalled ?? (() => Packs.PackDownloader.IsInstalled(ShellPaths.PacksRoot, Probe()));
    }

    /// <summary>
    /// The absolute URL behind the Rate button, or <c>null</c> when the build has not
    /// named its store and the button is absent.
    /// </summary>
    public string? RateLink => _rateLink;

    /// <summary>False on a build with no declared store, so the window draws no button at all rather than a dead one.</summary>
    public bool CanRate => _rateLink is not null;

    /// <summary>
    /// Where a tester on the store track reaches the latest build, or <c>null</c> when
    /// no such address was given.
    /// </summary>
    public string? LatestLink => _latestLink;

    /// <summary>False when there is no address, so the button appears only once there is a real address to put behind it.</summary>
    public bool CanGetLatest => _latestLink is not null;

    /// <summary>
    /// The shell's display name, <c>ZenriTra</c>.
    /// </summary>
    public string ProductName => "ZenriTra";

    /// <summary>
    /// What this build reports — the informational version, which is the one a human
    /// reads.
    /// </summary>
    public string Version {
        get {
            // The *informational* version, not the assembly version, which carries no
            // build stamp.
            string? informational = System.Reflection.Assembly.GetExecutingAssembly()
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // GetCustomAttribute returns null when the assembly carries no informational version,
            // so the fallback covers that case too.
            if (informational is null) {
                // Without the attribute, fall back to the assembly version rather than
                // showing nothing.
                informational = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            }
            // A null from both sources still reaches Describe, which turns it into the unversioned
            // text.
            return Describe(informational);
        }
    }

    /// <summary>
    /// Shapes the build stamp into what the window shows.
    ///
    /// The informational version of a built shell is
    /// <c>0.4.0+4b0468e8cc6e20102f577ebecc0ec852aecb24e2</c> — build metadata that is
    /// correctly SemVer (everything after <c>+</c> is commentary) but unreadable on a
    /// widget. The part a person matches against a release is the seven-character
    /// prefix, so the build metadata is cut to that.
    ///
    /// A stamp without build metadata — a raw <c>0.2.0</c> from <c>dotnet run</c> — is
    /// left alone. Shorter <c>+</c> suffixes are dropped: no commit hash is that short,
    /// and showing something unrecognized as one would invent it.
    /// </summary>
    internal static string Describe(string? informational) {
        // Null, empty and whitespace stamps all show the unversioned text instead of an empty
        // version.
        if (string.IsNullOrWhiteSpace(informational)) {
            return Strings.About_Unversioned;
        }

        // Only the first plus sign splits the stamp; any later plus stays inside the build part.
        int plus = informational.IndexOf('+', StringComparison.Ordinal);
        if (plus < 0) {
            return string.Format(Strings.About_Version, informational);
        }

        // For "0.4.0+4b0468e..." part is "0.4.0" and build is the hash, which is then cut to
        // "4b0468e".
        string part = informational[..plus];
        string build = informational[(plus + 1)..];
        // A build part under seven characters, including an empty one after a trailing plus, is
        // dropped and only the version shows.
        if (build.Length < 7) {
            return string.Format(Strings.About_Version, part);
        }

        return string.Format(Strings.About_VersionBuild, part, build[..7]);
    }

    /// <summary>
    /// The licence state: the trial's document limit, or the purchased line when there
    /// is no limit.
    /// </summary>
    public string LicenceLine {
        get {
            // A null limit means no trial cap, so the purchased line shows.
            int? limit = _gate.BatchDocumentLimit;
            return limit.HasValue
                ? string.Format(Strings.About_LicenceTrial, limit.Value)
                : Strings.About_LicencePurchased;
        }
    }

    /// <summary>
    /// Which engine the selector picks for this machine and preference, and why.
    /// </summary>
    public string EngineLine {
        get {
            // The pack probe and machine probe run on every read, so the line reflects the disk
            // and settings at the moment it is drawn.
            ScanEngineDecision decision = ScanEngineSelector.Select(_packInstalled(),
                MachineCapability.Probe(), _settings.ScanEnginePreference);
            return $"{Describe(decision.Choice)} {EngineText.Sentence(decision.Reason)}";
        }
    }

    public string RouteLine => Strings.About_RouteLine;

    public string PrivacyLine => EngineText.Privacy(SettingsViewModel.ShipsAPack, _storeName);

    public string NoticesText => Notices.Text;

    private static string Describe(ScanEngineChoice choice) => choice switch {
        ScanEngineChoice.HighAccuracyPack => Strings.About_EngineHighAccuracy,
        _ => Strings.About_EngineBundled
    };

    /// <summary>
    /// This entry only serves as the probe argument for the installed check, which is why its
    /// numeric and text values stay empty or zero.
    /// </summary>
    private static Packs.PackEntry Probe() => new("high-accuracy", "High-accuracy scan engine", "0", 0, "", "");
}
