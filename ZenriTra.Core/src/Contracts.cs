namespace ZenriTra.Core;

public enum Confidence
{
    Low,
    Medium,
    High,
}

// Limit on documents per batch; null means no limit.
public interface ILicenseGate
{
    /// <summary>
    /// A value of zero would allow no documents at all.
    /// </summary>
    int? BatchDocumentLimit { get; }
}

public interface IOcrEngine
{
    string Name { get; }
    IReadOnlyList<TextLine> Recognize(string pdfPath);
}

public interface ITextSource
{
    SourceDocument Read(string pdfPath);
}

// Where a payment row came from.
public enum PaymentOrigin
{
    Extracted,
    Derived,
    Manual,
}

public enum ScanEngineChoice
{
    Bundled,
    HighAccuracyPack,
}

public enum ScanEnginePreference
{
    Auto,
    ForceBundled,
    ForceHighAccuracyPack,
}
