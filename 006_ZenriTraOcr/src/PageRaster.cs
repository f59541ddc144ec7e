using ZenriTra.Core.Ingestion;

namespace ZenriTra.Ocr;

/// <summary>One PDF page at the detector's input colourspace.</summary>
public readonly record struct RasterPage(int PageNumber, int Width, int Height, float[] Rgb);

/// <summary>A whole decoded image, held in the detector's colourspace.</summary>
public readonly record struct DecodedImage(float[] Rgb, int Width, int Height);

public interface IImageDecoder
{
    /// <summary>
    /// Decoding is chosen by the given input kind.
    /// </summary>
    DecodedImage Decode(string path, InputKind kind);
}

public interface IPageSource
{
    /// <summary>
    /// Pages come back lazily in order, one per iteration.
    /// </summary>
    IEnumerable<RasterPage> Render(string pdfPath, double scale);
}
