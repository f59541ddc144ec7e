using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZenriTra.Shell;

/// <summary>
/// The one place that turns a count into a message, since resource strings cannot vary by number
/// on their own. The cardinal-number categories follow CLDR's names.
/// </summary>
public static class Plural
{
    /// <summary>The cardinal category for a language, as CLDR names it:
    /// zero, one, two, few, many or other (other is every remainder the language has).</summary>
    public static string Category(string lang, long n)
    {
        // Negative counts take the positive count's form; long.MinValue has no positive value and
        // makes Math.Abs throw OverflowException.
        n = Math.Abs(n);
        switch (lang)
        {
            // ar: zero, one, two, few (3-10 mod 100), many (11-99 mod 100), other.
            case "ar":
                // Zero, one and two are tested exactly, before any modulo.
                if (n == 0) return "zero";
                if (n == 1) return "one";
                if (n == 2) return "two";
                // Only the last two digits decide: 103 gives few, 111 many, 100 and 200 other.
                var mod = n % 100;
                return mod is >= 3 and <= 10 ? "few" : mod is >= 11 and <= 99 ? "many" : "other";

            // fr: 0 and 1 are one; exact millions are many.
            case "fr":
                // 0 and 1 are caught first, so 0 never reaches the million test; 2000000 is many,
                // 2000001 other.
                return n <= 1 ? "one" : n % 1_000_000 == 0 ? "many" : "other";
            // es: 1 is one; exact millions are many.
            case "es":
                // 0 is excluded by hand because 0 % 1000000 is 0 and would otherwise be many.
                return n == 1 ? "one" : n != 0 && n % 1_000_000 == 0 ? "many" : "other";
            default:
                // Every other language, English included: only exactly 1 is one, and 0 is other.
                return n == 1 ? "one" : "other";
        }
    }

    /// <summary>
    /// The key a count's message is bound by, given the English plural-aware key (always
    /// <c>…One</c>): in another language the form its language calls for, falling back to the
    /// form that one keeps (a key is added where its translation needs telling apart).
    /// </summary>
    public static string Key(string oneKey, long n, string? lang = null)
    {
        // The first "One" is the one replaced, so the stem before the form must not itself contain
        // "One".
        var at = oneKey.IndexOf("One", StringComparison.Ordinal);
        if (at < 0) throw new ArgumentException(oneKey + " names no One form", nameof(oneKey));
        var form = Category(lang ?? UiLanguage.Code, n) switch
        {
            "zero" => "Zero", "one" => "One", "two" => "Two", "few" => "Few",
            "many" => "Many", _ => "Other",
        };
        // The form a language does not have rides on the form it has: 'Other' where its key exists,
        // 'Many' otherwise; a missing key falls back to 'One' for one and 'Many' for the rest.
        if (form == "Other" && !HasKey(Swap(oneKey, at, "Other"))) form = "Many";
        // fr with n = 2: "…Other" if that key exists, else "…Many". HasKey goes through culture
        // fallback, so a key present only in English counts.
        var key = Swap(oneKey, at, form);
        // When even that key is absent, one stays One and every other form becomes Many.
        return HasKey(key) ? key : Swap(oneKey, at, form == "One" ? "One" : "Many");
    }

    /// <summary>The six form names a plural key can end in.</summary>
    public static IReadOnlyList<string> FormWords => Forms;
    private static readonly string[] Forms = ["Zero", "One", "Two", "Few", "Many", "Other"];

    /// <summary>
    /// 3 is the length of "One".
    /// </summary>
    private static string Swap(string oneKey, int at, string form) => oneKey[..at] + form + oneKey[(at + 3)..];
    private static bool HasKey(string key)
        => Strings.ResourceManager.GetString(key, Strings.Culture) is not null;

    /// <summary>
    /// <c>{n}</c> in the form's words: the value first, then the same arguments the other
    /// languages' strings take, so a translator can move <c>{n}</c> without losing a place.
    /// </summary>
    public static string Format(string oneKey, long n, params object[] more)
        => string.Format(CultureInfo.CurrentCulture, Strings.ResourceManager.GetString(Key(oneKey, n), Strings.Culture)
            ?? throw new InvalidOperationException($"{oneKey}: no text for {n}"), [n, .. more]);
}
