namespace ZenriTra.Core;

/// <summary>How much memory and how many logical processors the machine has.</summary>
public sealed record MachineCapability(long TotalRamBytes, int LogicalProcessors)
{
    /// <summary>Reads what the machine actually has — total physical memory and logical
    /// processors. Kept separate from <see cref="ScanEngineSelector.Select"/> so the decision
    /// can be tested with values a developer's machine could never produce.</summary>
    public static MachineCapability Probe() =>
        new(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes, Environment.ProcessorCount);
}

/// <summary>Which engine the scan will use, and why — the why is what the user is shown, so it
/// is plain sentences, not a token.</summary>
public sealed record ScanEngineDecision(ScanEngineChoice Choice, string Reason);

/// <summary>
/// Decides which OCR engine a scan uses. <b>A pure function</b> — every input is a parameter,
/// nothing is read from the environment here — so the morning's largest risk, a variant
/// selected on a machine that cannot run it, is testable without owning such a machine.
///
/// The band defines the <i>recommended</i> variant; the bundled variant is the fallback on
/// every machine — correctness never depends on hardware. An unmet band raises the estimate,
/// it does not block: a block would strand a correct user in a wizard.
/// </summary>
public static class ScanEngineSelector
{
    /// <summary>
    /// Binary gigabytes: 16 × 1024³ = 17179869184 bytes.
    /// </summary>
    public const long MinRamBytes = 16L * 1024 * 1024 * 1024; // 16 GB
    public const int MinLogicalProcessors = 8;

    public static ScanEngineDecision Select(
        bool packInstalled,
        MachineCapability machine,
        ScanEnginePreference preference = ScanEnginePreference.Auto)
    {
        // Choosing a variant is not a preference the machine gets to overrule: the caller is
        // warned up front and told the scan will be slower.
        if (preference == ScanEnginePreference.ForceBundled)
            return new(ScanEngineChoice.Bundled, "Set to the bundled engine in Settings.");

        // A forced pack choice is honoured even below the band; only a missing install downgrades
        // it, because a pack that is not installed cannot run at all.
        if (preference == ScanEnginePreference.ForceHighAccuracyPack)
        {
            if (!packInstalled)
                return new(ScanEngineChoice.Bundled,
                    "The high-accuracy scan engine is selected in Settings but is not installed yet, so the bundled engine is in use.");
            return MeetsBand(machine)
                ? new(ScanEngineChoice.HighAccuracyPack,
                    "The high-accuracy scan engine is selected in Settings.")
                : new(ScanEngineChoice.HighAccuracyPack,
                    "The high-accuracy scan engine is selected in Settings. This machine is below the recommended 16 GB and 8 threads, so pages may take considerably longer.");
        }

        // Auto mode from here on: an installed pack on a machine within the band is the only path
        // that picks it automatically.
        if (!packInstalled)
            return new(ScanEngineChoice.Bundled,
                "Using the bundled scan engine. The high-accuracy engine is not installed.");

        // Below the band Auto falls back rather than blocking, and the reason names the actual
        // figures so the user can judge whether to override in Settings.
        if (!MeetsBand(machine))
            return new(ScanEngineChoice.Bundled,
                $"Using the bundled scan engine. The high-accuracy engine is installed but is recommended for 16 GB and up with 8 threads, and this machine has {Gb(machine.TotalRamBytes)} and {machine.LogicalProcessors} threads. You can select it anyway in Settings.");

        return new(ScanEngineChoice.HighAccuracyPack, "Using the high-accuracy scan engine.");
    }

    /// <summary>
    /// Both limits must hold and both are inclusive: 16 GB with 8 processors passes, while 32 GB
    /// with 4 processors does not.
    /// </summary>
    private static bool MeetsBand(MachineCapability m) =>
        m.TotalRamBytes >= MinRamBytes && m.LogicalProcessors >= MinLogicalProcessors;

    /// <summary>
    /// Rounds to whole gibibytes, e.g. 17179869184 bytes is exactly 16 GB; 12884901888 bytes shows
    /// "12 GB". A machine just short of the band, say 16383 MiB, still reads "16 GB" although it
    /// fails the check.
    /// </summary>
    private static string Gb(long bytes) => $"{bytes / (double)(1024L * 1024 * 1024):F0} GB";
}
