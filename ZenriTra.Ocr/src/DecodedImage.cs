namespace ZenriTra.Ocr;

/// <summary>
/// BGRA, premultiplied, top-down, tightly packed at Width * 4 bytes per row
/// (no hidden padding).
/// </summary>
public sealed record DecodedImage(int Width, int Height, byte[] Bgra);
