using System.Globalization;
using System.Resources;

namespace ZenriTra.Shell;

/// <summary>
/// Which language the interface speaks, and the tables behind it. English, Arabic, Spanish and French
/// are the supported set; a language is offered only when its table is present.
/// </summary>
public static class UiLanguage
{
    /// <summary>The languages this application is built with.</summary>
    public static readonly IReadOnlyList<string> Known = ["en", "ar", "es", "fr"];

    /// <summary>
    /// Taken from the active resource table, so it follows whichever culture the resources resolved
    /// to.
    /// </summary>
    public static string Code => Strings.Meta_Language;

    public static bool IsNeutral => Code == "en";

    /// <summary>
    /// English short-circuits to left-to-right without a culture lookup; any other code uses its
    /// culture's text direction.
    /// </summary>
    public static bool IsRightToLeft => !IsNeutral && CultureInfo.GetCultureInfo(Code).TextInfo.IsRightToLeft;

    /// <summary>
    /// Cached because neither a culture name nor whether a table exists can change while the
    /// application is running.
    /// </summary>
    private static IReadOnlyList<string>? _available;

    /// <summary>
    /// The languages this application can actually speak: English, plus each known language whose table
    /// is present. The selector is built from this rather than from <see cref="Known"/>.
    /// </summary>
    public static IReadOnlyList<string> Available => _available ??= Known.Where(c => c == "en" || HasTable(c)).ToList();

    /// <summary>
    /// Asks for the exact culture's set with no parent fallback (tryParents false), so a neutral
    /// table never counts as the language's own.
    /// </summary>
    internal static bool HasTable(string code)
    {
        try
        {
            // GetCultureInfo throws on a name it does not recognise; that is treated as no table.
            return Strings.ResourceManager.GetResourceSet(CultureInfo.GetCultureInfo(code), true, false) is not null;
        }
        catch (Exception)
        {
            // Any failure means the language is not offered, rather than failing the selector.
            return false;
        }
    }

    /// <summary>
    /// The supported choice this string denotes, or null when it is not one this build offers
    /// (including "system", which is the absence of a choice rather than a choice). The code is
    /// compared exactly as listed.
    /// </summary>
    public static string? Normalise(string? choice) =>
        choice is not null && Available.Contains(choice) ? choice : null;

    /// <summary>
    /// The system's two-letter code when this build has a table for it, otherwise English. An unsupported
    /// Windows language is a normal state and simply falls back.
    /// </summary>
    public static string SystemResolves =>
        Available.Contains(SystemCulture.TwoLetterISOLanguageName) ? SystemCulture.TwoLetterISOLanguageName : "en";

    /// <summary>What a preference resolves to: a supported value, or "system" and anything unrecognised.</summary>
    public static string Resolve(string? choice) => Normalise(choice) ?? SystemResolves;

    /// <summary>One of <see cref="Available"/>, or null when following the system culture.</summary>
    public static string? Running { get; private set; }

    /// <summary>
    /// The machine's own culture, captured before <see cref="Apply"/> overrides the process culture, so
    /// that following the system still means what Windows is set to.
    /// </summary>
    public static CultureInfo SystemCulture { get; internal set; } = CultureInfo.CurrentUICulture;

    /// <summary>
    /// Normalise runs first, so "system", null or an unknown code all fall back to SystemCulture,
    /// and Running becomes null.
    /// </summary>
    public static void Apply(string? choice)
    {
        var language = Normalise(choice);
        var culture = language is null ? SystemCulture : CultureInfo.GetCultureInfo(language);

        // Both the current thread and the default for threads created later are set, so new
        // threads pick up the language too.
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Running = language;
    }

    /// <summary>
    /// The natively spelled name for a supported code, for the Settings list. Each name is written out in
    /// its own script.
    /// </summary>
    public static string NativeName(string code) => code switch
    {
        "en" => "English",
        "ar" => "العربية",
        "es" => "Español",
        "fr" => "Français",
        _ => code,
    };
}
