using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace ZenriTra.Ocr;

/// <summary>Renders PDF pages through PDFium (via Docnet.Core) into RGB rasters.</summary>
/// <remarks>
/// One page is rasterised and disposed at a time, so the high-water mark stays at one
/// page's bitmap.
/// </remarks>
public sealed class PdfiumPageSource : IPageSource
{
    public IEnumerable<RasterPage> Render(string pdfPath, double scale)
    {
        // One page is rendered and disposed at a time.
        var bytes = File.ReadAllBytes(pdfPath);

        // PageDimensions(scale) sets the render scale for every page of this reader.
        using var doc = DocLib.Instance.GetDocReader(bytes, new PageDimensions(scale));
        var pageCount = doc.GetPageCount();

        for (var i = 0; i < pageCount; i++)
        {
            // Each page reader is disposed at the end of its iteration, before the next is opened,
            // because this is an iterator that yields one page at a time.
            using var page = doc.GetPageReader(i);
            var w = page.GetPageWidth();
            var h = page.GetPageHeight();

            // The rendered bitmap is BGRA; BgraToRgbOnWhite composites it over white.
            var raw = page.GetImage();

            // Page numbers are 1-based, while the reader index is 0-based.
            yield return new RasterPage(i + 1, w, h, PageRasterizer.BgraToRgbOnWhite(raw, w, h));
        }
    }
}
