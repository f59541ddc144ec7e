/*
 * One extracted field: its name, possibly null value, raw text, confidence, location, tier and
 * optional source family.
 */
namespace ZenriTra.Core;

public sealed record ExtractedField(
    string Name,
    string? Value,
    string RawText,
    Confidence Confidence,
    Provenance Provenance,
    ExtractionTier Tier,
    string? SourceFamily = null);
