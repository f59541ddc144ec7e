namespace ZenriTra.Core.Ingestion;

/// <summary>
/// A decode refusal, carried with the name of the file that could not be read.
/// </summary>
public sealed class PhotoDecodeException : Exception
{
    /// <summary>
    /// The name of the file the decoder refused, carried so the message can point at it.
    /// </summary>
    public string FileName { get; }
    public InputKind Kind { get; }

    public PhotoDecodeException(string fileName, InputKind kind, string? reason)
        : base(reason is null ? $"Could not decode {fileName}." : $"Could not decode {fileName} ({reason}).")
        => (FileName, Kind) = (fileName, kind);
}
