namespace ZenriTra.Core;

/// <summary>
/// One way this product can, in principle, reach the network. The invariant is a fixed,
/// finite list: this product's only distributed code paths are these, and each is user-initiated
/// except the Store licence check, which the Store's own runtime performs on the product's behalf.
/// </summary>
/// <param name="Assembly">The assembly that owns it, because the list is audited per assembly.</param>
/// <param name="UserFacingNoun">The plain phrase the Privacy notice and the About surface use.</param>
/// <param name="Rationale">Why a reader of the privacy notice can trust the line.</param>
/// <param name="Built">
/// False only where this build does not yet contain the code, so that the Privacy notice does not
/// claim a check that is not there. The Store licence check is the only false value in this list:
/// it is not built yet.
/// </param>
public sealed record NetworkTouchpoint(
    string Assembly,
    string UserFacingNoun,
    string Rationale,
    bool Built);

/// <summary>
/// The network-touchpoint list, which is the standing networking invariant and therefore
/// something this product can state about itself rather than assert. Two uses share one list so
/// they cannot disagree: the Privacy notice (<see cref="PrivacySentence"/>, before any `list`/`run`
/// output) and the About surface (<see cref="ForAbout"/>).
/// </summary>
public static class NetworkTouchpoints
{
    /// <summary>Every touchpoint, in a fixed order.</summary>
    public static readonly IReadOnlyList<NetworkTouchpoint> All =
    [
        new(
            Assembly: "ZenriTra.Packs",
            UserFacingNoun: "the optional engine-pack download, started by you",
            Rationale: "the model-pack downloader, the only downloader "
                       + "in the product",
            Built: true),
        new(
            Assembly: "ZenriTra.Licensing",
            UserFacingNoun: "checking your Microsoft Store licence",
            Rationale: "Store licensing through the platform wrapper. NOT "
                       + "BUILT",
            Built: false),
    ];

    /// <summary>The Store check's noun. It cannot live in <see cref="All"/> because it names the
    /// store, which depends on the `[Application]` argument.</summary>
    public static NetworkTouchpoint Store(string storeName) => new(
        Assembly: "Store",
        UserFacingNoun: storeName + "'s own licence check and updates",
        Rationale: "the store's licensing and update runtime, run by the store, not by this "
                   + "product",
        Built: true);

    /// <summary>
    /// What the About surface lists as network touchpoints. It is the same list as
    /// the Privacy notice, except that a touchpoint whose product has not been added to the file is
    /// not offered, because no command can reach it.
    /// </summary>
    public static IReadOnlyList<NetworkTouchpoint> ForAbout(bool packOffered, string? storeName) =>
    [
        .. Built.Where(t => packOffered || t.Assembly != "ZenriTra.Packs"),
        .. storeName is null ? [] : new[] { Store(storeName) },
    ];

    /// <summary>
    /// Only what is actually in this build. A touchpoint is added and its text is
    /// extended in the same change, so the list never claims a check that is not there.
    /// </summary>
    public static IReadOnlyList<NetworkTouchpoint> Built => [.. All.Where(t => t.Built)];

    /// <summary>The privacy notice this build shows, composed from <see cref="Built"/>.</summary>
    public static string PrivacySentence => Compose(Built);

    /// <summary>
    /// The touchpoint notice, composed only from the passed list. When a product's touchpoints
    /// have been removed from the list, the sentence names what remains and is still true.
    /// </summary>
    public static string Compose(IReadOnlyList<NetworkTouchpoint> touchpoints)
    {
        // The sentence always ends with the no-telemetry clause, so each branch below writes only
        // the part about what network access remains.
        var sentence = new System.Text.StringBuilder();

        // An empty list is still a true sentence. ForAbout can filter every touchpoint out, and
        // Compose must not claim access that none of the passed touchpoints gives.
        if (touchpoints.Count == 0)
            sentence.Append(
                "Every document is read on this machine, and this product performs no network "
                + "access at all.");
        else if (touchpoints.Count == 1)
            sentence.Append("Every document is read on this machine. The only network access ")
                .Append("this product can perform is ")
                .Append(touchpoints[0].UserFacingNoun)
                .Append(", and nothing else.");
        else
            sentence.Append("Every document is read on this machine. This product can perform ")
                .Append("network access for ")
                .Append(Count(touchpoints.Count))
                .Append(" things only, and nothing else: ")
                .Append(JoinWithAnd(touchpoints))
                .Append('.');

        // This clause is appended whatever the count, so it has to stay true even when the list is
        // empty.
        return sentence
            .Append(" There is no telemetry, no document contents and no usage statistics.")
            .ToString();
    }

    /// <summary>
    /// Only two to four are spelled out; five or more falls back to digits, so a fifth touchpoint
    /// reads as "5 things only".
    /// </summary>
    private static string Count(int n) => n switch
    {
        2 => "two",
        3 => "three",
        4 => "four",
        _ => n.ToString(),
    };

    /// <summary>
    /// Semicolons separate the nouns because a noun can itself contain a comma, as the engine-pack
    /// one does.
    /// </summary>
    private static string JoinWithAnd(IReadOnlyList<NetworkTouchpoint> touchpoints)
    {
        var parts = touchpoints.Select(t => t.UserFacingNoun).ToList();

        // Needs at least two entries, since parts[^1] throws on an empty list; Compose only calls
        // this when the count is two or more. Three nouns A, B, C give "A; B; and C", and two give
        // "A; and B".
        return string.Join("; ", parts.Take(parts.Count - 1)) + "; and " + parts[^1];
    }
}
