using System.IO;
using System.Text.Json.Serialization;
using ZenriTra.Core;

namespace ZenriTra.Shell.Settings;

/// <summary>
/// What the app remembers between runs.
///
/// The serialized names are a contract, in both directions - what is written
/// out is read back in, and hand-edited keys must still work: renaming a
/// property without the attribute is a break.
/// </summary>
public sealed record AppSettings
{
    /// <summary>How dates are displayed.</summary>
    [JsonPropertyName("dateDisplayFormat")]
    public DateDisplayFormat DateDisplayFormat { get; init; }

    /// <summary>
    /// Where exports are offered by default. Null means ask every time. Missing
    /// is deliberate: a folder the user no longer has, or keeps on a drive that
    /// is not mounted, must not leave anything pointing at nothing.
    /// </summary>
    [JsonPropertyName("defaultExportFolder")]
    public string? DefaultExportFolder { get; init; }

    /// <summary>Which outputs an export produces by default.</summary>
    [JsonPropertyName("defaultExport")]
    public ExportSelection DefaultExport { get; init; }

    /// <summary>Parallel workers for the desktop scan.</summary>
    [JsonPropertyName("cpuUse")]
    public CpuUse CpuUse { get; init; }

    /// <summary>Which engine a scan runs on.</summary>
    [JsonPropertyName("scanEnginePreference")]
    public ScanEnginePreference ScanEnginePreference { get; init; }

    /// <summary>
    /// The interface language, a <see cref="UiLanguage"/> code, or null for
    /// following the operating system.
    /// </summary>
    [JsonPropertyName("interfaceLanguage")]
    public string? InterfaceLanguage { get; init; }

    /// <summary>The language the exported outputs are printed in.</summary>
    [JsonPropertyName("exportLanguage")]
    public ExportLanguage ExportLanguage { get; init; }

    /// <summary>
    /// A fresh instance each read, so callers can never share or alter one copy. Every enum starts
    /// at its zero value and both strings are null, which means ask every time and follow the
    /// operating system.
    /// </summary>
    public static AppSettings Defaults => new();

    /// <summary>
    /// Clamp anything out of the file's reach onto a value that means something.
    /// The enums are checked with <see cref="Enum.IsDefined"/> because they bind
    /// straight from JSON; an undefined value falls back to the enum's default.
    ///
    /// A readable file with one odd value keeps the rest and replaces only the
    /// odd one.
    /// </summary>
    public AppSettings Sanitised() => this with
    {
        DefaultExportFolder = string.IsNullOrWhiteSpace(DefaultExportFolder) || !Directory.Exists(DefaultExportFolder)
            ? null
            : DefaultExportFolder,
        DateDisplayFormat = Enum.IsDefined(DateDisplayFormat) ? DateDisplayFormat : default,
        DefaultExport = Enum.IsDefined(DefaultExport) ? DefaultExport : default,
        CpuUse = Enum.IsDefined(CpuUse) ? CpuUse : default,
        ScanEnginePreference = Enum.IsDefined(ScanEnginePreference)
            ? ScanEnginePreference : default,
        InterfaceLanguage = UiLanguage.Normalise(InterfaceLanguage),
        ExportLanguage = Enum.IsDefined(ExportLanguage) ? ExportLanguage : default,
    };
}
