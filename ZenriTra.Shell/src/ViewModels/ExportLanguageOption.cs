using ZenriTra.Shell.Settings;

namespace ZenriTra.Shell.ViewModels;

/// <summary>One row of the export language picker: the value saved and the label shown.</summary>
public sealed record ExportLanguageOption(ExportLanguage Value, string Label)
{
    /// <summary>
    /// The picker control displays an item through ToString, so the label is what shows rather than
    /// the record's generated text.
    /// </summary>
    public override string ToString() => Label;
}
