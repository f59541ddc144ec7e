/*
 * Contracts for decoding an input image and rendering PDF pages to rasters.
 */
using ZenriTra.Core.Ingestion;

namespace ZenriTra.Ocr;

public interface IImageDecoder
{
    DecodedImage Decode(string path, InputKind kind);
}

public interface IPageSource
{
    /// <summary>
    /// PdfiumPageSource yields these lazily, one page at a time.
    /// </summary>
    IEnumerable<RasterPage> Render(string pdfPath, double scale);
}
