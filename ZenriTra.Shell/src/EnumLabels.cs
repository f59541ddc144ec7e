using System.Globalization;
using ZenriTra.Core;
using ZenriTra.Core.Export;

namespace ZenriTra.Shell
{
    /// <summary>
    /// Every enum the user can read labelled here: one key, <c>Enum_{Name}</c>, read from
    /// <c>Strings.resx</c>, falling back to the bare member name.
    /// </summary>
    public static class EnumLabels
    {
        /// <summary>
        /// Keys are Enum_ plus the member name, e.g. Enum_{Name}.
        /// </summary>
        internal const string KeyPrefix = "Enum_";

        /// <summary>What a value of any of the converted enums is called on screen, in <see cref="Strings.Culture"/>.</summary>
        public static string For(object? value)
        {
            // Null shows as empty text, not as a key lookup.
            if (value is null) return "";
            // A value with no single member name (a combination or bare number) formats
            // differently, finds no key and is shown as that text.
            var name = value.ToString()!;
            // An empty translation counts as missing.
            return Strings.ResourceManager.GetString(KeyPrefix + name, Strings.Culture) is { Length: > 0 } s ? s : name;
        }
    }

    /// <summary>
    /// Export labels are English unless the setting asks for the interface language and that
    /// language is not neutral.
    /// </summary>
    public static class ExportText
    {
        /// <summary>What a register conversion is written in, under the current export-language setting.</summary>
        public static ExportLabels For(Shell.Settings.AppSettings settings)
            => settings.ExportLanguage != Shell.Settings.ExportLanguage.Interface || UiLanguage.IsNeutral
                ? ExportLabels.English
                : In(System.Globalization.CultureInfo.CurrentUICulture);

        /// <summary>
        /// The culture is passed explicitly, so labels can be built for a culture other than the
        /// current one.
        /// </summary>
        internal static ExportLabels In(CultureInfo culture)
            => ExportLabels.From(key => Strings.ResourceManager.GetString(key, culture));
    }
}
