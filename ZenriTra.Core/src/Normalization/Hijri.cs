using System.Globalization;

namespace ZenriTra.Core.Normalization;

/// <summary>Ambient-calendar (Umm al-Qura) normalization. Deterministic; no AI, no API.</summary>
public static class Hijri
{
    private static readonly UmAlQuraCalendar Cal = new();

    /// <summary>Normalize a PRINTED Hijri date to ISO <c>yyyy-MM-dd</c>. Handles the numeric gateway shapes
    /// of the source corpus: 1443-07-01, 01-07-1443 and 1/1/1436. Year-first when the first part has four
    /// digits, otherwise day-first. null = unparseable.</summary>
    public static string? NormalizePrinted(string? raw)
    {
        // Digits are folded first, so Arabic-Indic dates go through the same numeric checks as
        // ASCII ones.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var digits = ArabicText.NormalizeDigits(raw);
        var parts = digits.Trim().Replace('/', '-').Split('-');
        if (parts.Length != 3 ||
            !int.TryParse(parts[0], out var a) || !int.TryParse(parts[1], out var b) || !int.TryParse(parts[2], out var c))
            return null;
        int year, month, day;
        // Only a first part of exactly four characters means year-first; for example, "1/1/1436"
        // is read as day 1, month 1, year 1436.
        if (parts[0].Length == 4) { year = a; month = b; day = c; }
        else { day = a; month = b; year = c; }
        // Out-of-range values and impossible days return null rather than throwing, and the output
        // is zero-padded; for example, 1443-7-1 becomes "1443-07-01".
        return IsValidHijri(year, month, day) ? $"{year:D4}-{month:D2}-{day:D2}" : null;
    }

    /// <summary>Ambient-calendar -> Gregorian. Never used for source_file labels.</summary>
    public static string? ToGregorian(string? hijriIso)
    {
        if (string.IsNullOrWhiteSpace(hijriIso)) return null;
        var parts = hijriIso.Split('-');
        if (parts.Length != 3 || !int.TryParse(parts[0], out var y) || !int.TryParse(parts[1], out var m) || !int.TryParse(parts[2], out var d)
            || !IsValidHijri(y, m, d))
            return null;
        // This runs only after IsValidHijri, so ToDateTime gets a year, month and day the calendar
        // supports.
        return Cal.ToDateTime(y, m, d, 0, 0, 0, 0).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private static bool IsValidHijri(int y, int m, int d)
    {
        // The year must fall inside the Umm al-Qura calendar's supported range, so GetDaysInMonth
        // below cannot throw.
        if (y < Cal.GetYear(Cal.MinSupportedDateTime) || y > Cal.GetYear(Cal.MaxSupportedDateTime)) return false;
        if (m is < 1 or > 12) return false;
        return d >= 1 && d <= Cal.GetDaysInMonth(y, m);
    }
}
