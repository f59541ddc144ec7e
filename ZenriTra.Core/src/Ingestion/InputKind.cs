/*
 * Lists the input kinds, with Unknown first as the default, plus a constant photo-input switch.
 */
namespace ZenriTra.Core.Ingestion;

public enum InputKind
{
    Unknown,
    Pdf,
    Jpeg,
    Png,
    Heic,
    PhotoSet,
}

public static class PhotoInput
{
    public const bool Enabled = true;
}
