using System.Globalization;

namespace ZenriTra.Core.Normalization;

/// <summary>Deterministic per-field normalization:
/// day-first dates, comma-stripped amounts, currency by token, scope kept explicit.
/// NOT a specific pack's anchor cues — those are the pack's slots table.</summary>
public static class Values
{
    /// <summary>Source values as printed are Arabic-primary. Digits are folded to
    /// ASCII — the documented extension point for an Arabic-primary corpus.</summary>
    private static readonly string[] DateFormats =
    {
        "dd/MM/yyyy", "dd-MM-yyyy", "yyyy-MM-dd", "yyyy/MM/dd", "d/M/yyyy", "dd.MM.yyyy",
        "dd-MMM-yyyy", "d-MMM-yyyy", "dd MMM yyyy", "d MMM yyyy", "dd-MMMM-yyyy", "d-MMMM-yyyy", "dd MMMM yyyy", "d MMMM yyyy",
    };

    public static string? Date(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var s = ArabicText.NormalizeDigits(raw).Trim();
        // Formats are tried in their listed order and the first match wins; day-first formats come
        // before year-first ones.
        foreach (var f in DateFormats)
            if (DateTime.TryParseExact(s, f, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return null;
    }

    public static string? Amount(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Everything except digits, commas and periods is dropped, so currency text and spaces
        // disappear; for example, "AED 12,000.50" becomes "12,000.50".
        var s = new string(ArabicText.NormalizeDigits(raw).Where(c => char.IsAsciiDigit(c) || c == ',' || c == '.').ToArray());
        if (s.Length == 0) return null;
        // Comma (English) and period (Arabic render of the same template) are BOTH group separators;
        // the declared contract is the period one — NOT one Arabic-locale heuristic.
        var grouped = PeriodGroupedFigure(s);
        // Only a figure that fits the period-grouped shape is rewritten; otherwise commas are
        // treated as group separators and the period as the decimal point.
        if (grouped is not null) s = grouped;
        else s = s.Replace(",", "");
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
            ? d.ToString("0.####", CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>Contract period-group samples: values rendered dot-grouped. Valid ONLY as period groups
    /// (1-3 digits leading, exactly 3 per inner group, 1-2 trailing decimals or a last group of 3), so a genuine single decimal ("1234.5")
    /// and every document in the comma corpus are unaffected.</summary>
    private static string? PeriodGroupedFigure(string digits)
    {
        // A comma anywhere means the comma convention, so the period is left as the decimal point.
        if (digits.Contains(',')) return null;
        var parts = digits.Split('.');
        // At least two periods are required; for example, "1.234.567" becomes "1234567" and
        // "12.000.50" becomes "12000.50", while "1234.5" is left unchanged.
        if (parts.Length < 3) return null;
        if (parts[0].Length is < 1 or > 3 || !parts[0].All(char.IsAsciiDigit)) return null;
        for (int i = 1; i < parts.Length - 1; i++)
            if (parts[i].Length != 3 || !parts[i].All(char.IsAsciiDigit)) return null;
        var last = parts[^1];
        // A last group of three digits is one more group of a whole figure.
        if (last.Length == 3 && last.All(char.IsAsciiDigit)) return string.Concat(parts);
        if (last.Length is < 1 or > 2 || !last.All(char.IsAsciiDigit)) return null;
        // All groups but the last are joined together and the last is kept as the decimal part.
        return string.Concat(parts[..^1]) + "." + last;
    }

    // Arabic corpora write currency tokens Arabic-script (درهم/ريال/دينار) just as often as Latin
    // (AED/SAR/BHD). Whole-word tokens match only as whole words after splitting at non-letters, so SR inside
    // "BROKER" is no currency; the others match anywhere in the upper-cased text.
    /// <summary>(token, ISO, wholeWord, generic). Generic entries (euro, Mexican peso, Chilean peso,
    /// Panamanian balboa) are considered only on a generic lookup.</summary>
    private static readonly (string Token, string Iso, bool Whole, bool Generic)[] CurrencyTokenTable =
    {
        ("AED", "AED", true, false), ("DHS", "AED", true, false), ("DH", "AED", true, false),
        ("SAR", "SAR", true, false), ("SR", "SAR", true, false), ("QAR", "QAR", true, false),
        ("BHD", "BHD", true, false), ("USD", "USD", true, false), ("$", "USD", false, false),
        ("درهم", "AED", false, false), ("ريال", "SAR", false, false), ("دينار", "BHD", false, false),
        // Tokens only; never a cue.
        ("EUR", "EUR", true, true), ("EURO", "EUR", true, true), ("EUROS", "EUR", true, true),
        ("€", "EUR", false, true),
        ("MXN", "MXN", true, true), ("M.N.", "MXN", false, true), ("PESOS MEXICANOS", "MXN", false, true),
        ("CLP", "CLP", true, true), ("PESOS CHILENOS", "CLP", false, true),
        // PAB: ISO code, the B/. abbreviation and the spelled-out name.
        ("PAB", "PAB", true, true), ("B/.", "PAB", false, true), ("BALBOAS", "PAB", true, true), ("BALBOA", "PAB", true, true),
    };

    private static readonly string[] CurrencyPrecedence = { "AED", "SAR", "QAR", "BHD", "USD", "EUR", "MXN", "CLP", "PAB" };
    private static readonly HashSet<string> GulfAbbreviations = new(StringComparer.Ordinal) { "SR", "DH", "DHS" };

    public static IReadOnlyList<string> CurrencyTokens(string? raw) => Tokens(raw, generic: false, bareDollar: true);

    /// <returns>Distinct tokens found, as written (for an honest source_value).</returns>
    private static List<string> Tokens(string? raw, bool generic, bool bareDollar)
    {
        if (string.IsNullOrWhiteSpace(raw)) return new List<string>();
        var upper = raw.ToUpperInvariant();
        // Splitting at non-letters makes the whole-word tokens match only whole words; tokens such
        // as "B/." and "M.N." contain punctuation, which is why they use the substring test.
        var w = upper.Split(c => !char.IsLetter(c));
        var found = new List<string>();
        foreach (var e in CurrencyTokenTable)
        {
            if (e.Generic && !generic) continue;   // generic tokens only on a generic lookup
            if (e.Token == "$" && !bareDollar) continue;
            if (generic && GulfAbbreviations.Contains(e.Token)) continue;
            // Each token is added at most once and in table order, not in the order it appears in
            // the text.
            var hit = e.Whole ? w.Contains(e.Token) : upper.Contains(e.Token, StringComparison.Ordinal);
            if (hit && !found.Contains(e.Token)) found.Add(e.Token);
        }
        return found;
    }

    public static string? Currency(string? raw) => Resolve(CurrencyTokens(raw));

    private static string? Resolve(IReadOnlyList<string> tokens)
    {
        if (tokens.Count == 0) return null;
        var isos = tokens.Select(t => CurrencyTokenTable.First(e => e.Token == t).Iso).ToHashSet(StringComparer.Ordinal);
        // When several currencies appear, the first ISO code in CurrencyPrecedence wins; for
        // example, text holding both USD and درهم resolves to AED.
        return CurrencyPrecedence.FirstOrDefault(isos.Contains);
    }

    // Language is routing, not normalization: the language-taking overloads delegate unchanged.
    public static IReadOnlyList<string> CurrencyTokens(string? raw, string? language) => CurrencyTokens(raw);

    public static string? Currency(string? raw, string? language) => Resolve(CurrencyTokens(raw, language));

    public static string? Date(string? raw, string? language) => Date(raw);

    /// <summary>
    /// The language and currency arguments are ignored; this simply calls Amount(raw).
    /// </summary>
    public static string? Amount(string? raw, string? language, string? currency = null) => Amount(raw);

    /// <summary>Split at separator runs, dropping empty pieces.</summary>
    private static string[] Split(this string s, Func<char, bool> isSeparator)
    {
        var result = new List<string>();
        int start = -1;
        for (int i = 0; i < s.Length; i++)
            if (isSeparator(s[i]))
            {
                // A run of several separators is closed only once, so no empty pieces are
                // produced.
                if (start >= 0) { result.Add(s[start..i]); start = -1; }
            }
            else if (start < 0) start = i;
        if (start >= 0) result.Add(s[start..]);
        return result.ToArray();
    }

    public static string? DigitRun(string? raw, int minLength)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // All digits in the text are joined into one string, whatever separates them; for example,
        // "12-34 5" becomes "12345".
        var digits = new string(ArabicText.NormalizeDigits(raw).Where(char.IsAsciiDigit).ToArray());
        return digits.Length >= minLength ? digits : null;
    }
}
