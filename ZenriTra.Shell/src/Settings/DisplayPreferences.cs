/*
 * Converts dates between the stored yyyy-MM-dd form and the display shape chosen in DateFormat.
 * Format turns a stored value into display text, and Parse turns typed text back into the stored
 * form. Both read the one static DateFormat, so setting it changes how values are shown and how
 * typing is read at once.
 */
using System.Globalization;

namespace ZenriTra.Shell.Settings;

public static class DisplayPreferences
{
    public static DateDisplayFormat DateFormat { get; set; }

    public static string Format(string isoValue)
    {
        if (DateFormat == DateDisplayFormat.Iso || string.IsNullOrWhiteSpace(isoValue))
        {
            return isoValue;
        }

        // Only an exact yyyy-MM-dd value is reshaped; any other text is shown as stored.
        if (!DateTime.TryParseExact(
                isoValue,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var date))
        {
            return isoValue;
        }

        return DateFormat switch
        {
            DateDisplayFormat.DayMonthYear => date.ToString(
                "dd/MM/yyyy",
                CultureInfo.InvariantCulture),
            DateDisplayFormat.MonthDayYear => date.ToString(
                "MM/dd/yyyy",
                CultureInfo.InvariantCulture),
            _ => isoValue,
        };
    }

    public static string Parse(string typed)
    {
        if (string.IsNullOrWhiteSpace(typed))
        {
            return typed;
        }

        var expected = DateFormat switch
        {
            DateDisplayFormat.DayMonthYear => "dd/MM/yyyy",
            DateDisplayFormat.MonthDayYear => "MM/dd/yyyy",
            _ => "yyyy-MM-dd",
        };

        // Typed text is trimmed and matched against the chosen display's pattern, with ISO used
        // for Iso and any unlisted value.
        if (DateTime.TryParseExact(
                typed.Trim(),
                expected,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var date))
        {
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        // A date typed in another shape still normalises, whatever display the user chose.
        return ZenriTra.Core.Normalization.Values.Date(typed) ?? typed;
    }
}
