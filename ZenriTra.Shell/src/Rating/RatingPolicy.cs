using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ZenriTra.Shell.Rating;

/// <summary>
/// The rating nudge's memory. A small ledger with no opinion about presentation, so the rule
/// that gates it is one testable function rather than timers and dialogs.
/// </summary>
public sealed record RatingState
{
    /// <summary>
    /// Cumulative documents produced by a successful export. It is only ever added to: a row
    /// someone later removes is still a document ZenriTra produced, and counting it down would
    /// meter housekeeping.
    /// </summary>
    [JsonPropertyName("exportedDocuments")]
    public int ExportedDocuments { get; init; }

    /// <summary>Local days on which an export produced at least one document. Two exports on one office afternoon are one day.</summary>
    [JsonPropertyName("exportDays")]
    public int ExportDays { get; init; }

    /// <summary>The last day counted into <see cref="ExportDays"/> — the mark that collapses a day to one.</summary>
    [JsonPropertyName("lastExportDay")]
    public DateOnly? LastExportDay { get; init; }

    /// <summary>When the ask was shown in the last year. The allowance is rolling, never a reset date, so the dates are kept rather than counted down.</summary>
    [JsonPropertyName("prompts")]
    public IReadOnlyList<DateTimeOffset>? Prompts { get; init; } = [];

    /// <summary>The product version the user has already been asked about. A new version is fresh evidence, not permission to ask again.</summary>
    [JsonPropertyName("lastPromptedVersion")]
    public string? LastPromptedVersion { get; init; }

    /// <summary>
    /// A fresh instance each call, so a caller's "with" copy can never alter a shared empty value.
    /// </summary>
    public static RatingState Empty => new();

    /// <summary>
    /// Defends the values this ledger itself writes. Anything about what they mean has
    /// to be decided by <see cref="RatingPolicy"/>, not hoped for here.
    /// </summary>
    public RatingState Sanitised() => this with
    {
        ExportedDocuments = Math.Max(0, ExportedDocuments),
        ExportDays = Math.Max(0, ExportDays),
        Prompts = Prompts ?? [],
    };
}

/// <summary>
/// The circumstances an ask would interrupt.
/// </summary>
public readonly record struct RatingMoment(
    bool StoreInstalled,
    bool Busy,
    bool UnderReview,
    bool FailedDocument,
    bool FellBack = false)
{
    /// <summary>The gate as a whole.</summary>
    public bool Clean => StoreInstalled && !Busy && !UnderReview && !FailedDocument && !FellBack;
}

public static class RatingPolicy
{
    /// <summary>
    /// Both thresholds must be met: 15 documents in one day still fail the three-day rule.
    /// </summary>
    public const int DocumentsNeeded = 15;
    public const int DaysNeeded = 3;

    public const int AsksPerYear = 3;
    /// <summary>
    /// Fixed at 365 days, so a leap year shifts the window by one day; the allowance is
    /// approximate, not a calendar year.
    /// </summary>
    public static readonly TimeSpan Year = TimeSpan.FromDays(365);

    /// <summary>A quiet spell, not a timer.</summary>
    public static readonly TimeSpan IdleBeforeAsk = TimeSpan.FromSeconds(3);

    public static RatingState RecordExport(RatingState state, int documents, DateOnly today)
    {
        // Zero or negative counts leave even the day mark alone, so an empty export never counts a
        // day.
        if (documents <= 0)
        {
            return state;
        }

        // Compares against the last counted day only; going back to an earlier day, such as after
        // a clock change, counts as a new day.
        var sameDayAsBefore = state.LastExportDay == today;
        return state with
        {
            ExportedDocuments = Saturating(state.ExportedDocuments, documents),
            ExportDays = sameDayAsBefore ? state.ExportDays : Saturating(state.ExportDays, 1),
            LastExportDay = today,
        };
    }

    /// <summary>
    /// The whole decision. Milestone, days, a rolling allowance, and no earlier ask for
    /// this exact version.
    /// </summary>
    public static bool Earned(RatingState state, DateTimeOffset now, string version) =>
        state.ExportedDocuments >= DocumentsNeeded
        && state.ExportDays >= DaysNeeded
        && !string.Equals(state.LastPromptedVersion, version, StringComparison.Ordinal)
        && AsksInLastYear(state, now) < AsksPerYear;

    /// <summary>
    /// The moment is checked first, so the state is read only when nothing would be interrupted.
    /// </summary>
    public static bool ShouldAsk(
        RatingState state,
        RatingMoment moment,
        DateTimeOffset now,
        string version) =>
        moment.Clean && Earned(state, now, version);

    /// <summary>
    /// Records that the ask was shown. The allowance is counted from these entries, so there is
    /// no date anywhere that the allowance could roll over.
    /// </summary>
    public static RatingState RecordAsk(RatingState state, DateTimeOffset now, string version) =>
        state with
        {
            Prompts = state.Prompts!
                .Where(p => now - p < Year)
                .Append(now)
                .ToList(),
            LastPromptedVersion = version,
        };

    /// <summary>How many asks fall within the last year.</summary>
    public static int AsksInLastYear(RatingState state, DateTimeOffset now) =>
        state.Prompts!.Count(p => now - p < Year);

    /// <summary>
    /// Collapses the build metadata the assembly carries ("0.2.0+abc123"). The SDK appends the
    /// commit as SourceRevisionId when <c>IncludeSourceRevisionInInformationalVersion</c> is on,
    /// and a prompt that fires again on every build would defeat the once-per-version guard.
    /// </summary>
    public static string VersionKey(string? informational)
    {
        // Any missing version shares one key, so unversioned builds ask at most once between them.
        if (string.IsNullOrWhiteSpace(informational))
        {
            return "unversioned";
        }

        var plus = informational.IndexOf('+', StringComparison.Ordinal);
        // "0.2.0+abc123" gives "0.2.0"; "0.2.0" has no '+' and is returned unchanged.
        return plus < 0 ? informational : informational[..plus];
    }

    /// <summary>
    /// Clamps at int.MaxValue rather than wrapping negative; callers only pass positive b.
    /// </summary>
    private static int Saturating(int a, int b) => a > int.MaxValue - b ? int.MaxValue : a + b;
}
