using System.Linq;
using System.Reflection;

namespace ZenriTra.Shell.Rating;

/// <summary>The seam between the ledger and whatever a particular version offers. The two shells draw the ask differently; the rule they share is the policy.</summary>
public sealed class RatingPrompt
{
    private readonly RatingStore _store;
    private readonly Func<bool> _storeInstalled;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Action _ask;

    public RatingPrompt(
        RatingStore store,
        Func<bool> storeInstalled,
        string version,
        Action ask,
        Func<DateTimeOffset>? clock = null)
    {
        _store = store;
        _storeInstalled = storeInstalled;
        _ask = ask;
        _clock = clock ?? (() => DateTimeOffset.Now);
        Version = version;
    }

    public string Version { get; }

    /// <summary>The running product version, taken from this assembly rather than from a dependency's own metadata.</summary>
    public static string ProductVersion() =>
        RatingPolicy.VersionKey(
            typeof(RatingPrompt).Assembly
                .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), inherit: false)
                .OfType<AssemblyInformationalVersionAttribute>()
                .FirstOrDefault()?
                .InformationalVersion);

    public bool StoreInstalled => _storeInstalled();

    /// <summary>
    /// Counts the export and reports whether this moment is good enough to ask about. The caller
    /// shows the ask only when this is true, so production that quietly failed in the background
    /// can never start a conversation about the user's work.
    /// </summary>
    public bool ExportFinished(int documents, RatingMoment moment)
    {
        // One clock reading serves both the local day counted and the year window checked.
        var now = _clock();
        var state = RatingPolicy.RecordExport(
            _store.Load(),
            documents,
            DateOnly.FromDateTime(now.LocalDateTime));
        // The count is saved whether or not an ask follows, and a failed save is ignored, so the
        // return value can reflect a count that was never persisted.
        _store.Save(state);
        // This only reports eligibility; nothing is recorded as asked here, and Idle checks again.
        return RatingPolicy.ShouldAsk(state, moment, now, Version);
    }

    /// <summary>The idle half of the gate. Called once a quiet spell has elapsed since the work stopped.</summary>
    public bool Idle(RatingMoment moment)
    {
        var now = _clock();
        var state = _store.Load();
        // State is reloaded rather than carried over from the export, since time and other writers
        // may have changed it.
        if (!RatingPolicy.ShouldAsk(state, moment, now, Version))
        {
            return false;
        }

        // Recorded before the surface is shown, so a window that is opened and abandoned still
        // spends the year's allowance. Otherwise an ignored ask could be raised on every idle
        // stretch, which is the nagging this exists to avoid.
        _store.Save(RatingPolicy.RecordAsk(state, now, Version));
        try
        {
            _ask();
        }
        catch
        {
            // A prompt that cannot be shown must never take down the window below it.
        }

        return true;
    }
}
