namespace ZenriTra.Core;

/// <summary>
/// The document record the desktop edits and diffs in memory, and the CLI's run output.
/// No method rounds, reformats or alters <see cref="ExtractedField.Value"/>, so equality is the
/// provenance round-trip test: a record read back compares equal to the one that was emitted.
/// </summary>
public sealed record DocumentResult(
    string SourceFile,
    string FormFamily,
    ExtractionTier Tier,
    IReadOnlyList<ExtractedField> Fields,
    IReadOnlyList<RedFlag> RedFlags,
    IReadOnlyList<PaymentRow> Payments,
    ExtractionRoute Route = ExtractionRoute.Text)
{
    /// <summary>The field with this name, or null when this family does not capture it.</summary>
    public ExtractedField? Field(string name) => Fields.FirstOrDefault(f => f.Name == name);
}
