namespace ZenriTra.Core;

// Whether a document's text came from its text layer or from OCR.
public enum ExtractionRoute
{
    Text,
    Ocr,
}

// Which extraction tier produced the result.
public enum ExtractionTier
{
    TemplateText,
    TemplateOcr,
    /// <summary>
    /// The crash row in BatchRunner reports TemplateText even though no tier ran.
    /// </summary>
    Generic,
}

// Reads the fields of one source document at a given tier.
public interface IFieldExtractor
{
    DocumentResult Extract(SourceDocument document, ExtractionTier tier);
}
