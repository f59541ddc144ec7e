using ZenriTra.Core.Ingestion;

namespace ZenriTra.Ocr;

/// <summary>One page of raster input, ready for the OCR engine.</summary>
public sealed record RasterPage(int PageNumber, int Width, int Height, float[] Rgb);

/// <summary>
/// Turns a PDF or a photo into RGB pages for OCR. PDFs go through <see cref="Source"/>,
/// and photos go through <see cref="ImageDecoder"/>.
/// </summary>
public static class PageRasterizer
{
    /// <summary>Default render scale: 2.8 x 72 dpi ≈ 202 dpi.</summary>
    public const double Scale = 2.8;

    /// <summary>The render scale the OCR engine uses: 4.2 x 72 dpi ≈ 302 dpi.</summary>
    public const double OcrScale = 4.2;

    /// <summary>
    /// Maps a detector box from raster pixel space to PDF points, moving from a top-left
    /// origin to a bottom-left origin.
    /// </summary>
    public static (double x, double y, double w, double h) RasterBoxToPoints(
        double x, double y, double w, double h, int frameHeightPx, double scale)
        => (x / scale, (frameHeightPx - (y + h)) / scale, w / scale, h / scale);

    /// <summary>Renders the input and preprocesses each page before OCR sees it.</summary>
    public static IEnumerable<RasterPage> Render(string pdfPath)
    {
        // Lazy: each page is rendered and preprocessed only when the caller enumerates it.
        foreach (var raw in RenderRaw(pdfPath))
            yield return Preprocess(raw);
    }

    /// <summary>
    /// Deskews an upright page. A vertical page is returned unchanged, because the engine
    /// reads it in both rotations instead.
    /// </summary>
    public static RasterPage Preprocess(RasterPage raw)
    {
        // A sideways page stays sideways; see `AsOrientation`.
        if (Preprocessing.DetectAxis(raw.Rgb, raw.Width, raw.Height) == PageAxis.Vertical)
            return raw;

        // Only the pixels are replaced. Width and height stay those of raw, so Deskew's output
        // must keep the raw size.
        return raw with { Rgb = Preprocessing.Deskew(raw.Rgb, raw.Width, raw.Height).Item1 };
    }

    /// <summary>The page turned to the given content orientation.</summary>
    public static RasterPage AsOrientation(RasterPage raw, PageOrientation content)
    {
        var (rgb, width, height) = Preprocessing.ApplyOrientation(raw.Rgb, raw.Width, raw.Height, content);
        // The size comes from ApplyOrientation, since a quarter turn can change width and height
        // from those of raw.
        return new RasterPage(raw.PageNumber, width, height, rgb);
    }

    /// <summary>Each page as raw RGB at the given scale, with no preprocessing.</summary>
    public static IEnumerable<RasterPage> RenderRaw(string pdfPath, double scale = Scale)
    {
        // The input decides the source. A photo is decoded by the platform, and anything
        // else goes to the PDF source.
        return ImageFiles.IsImageInput(ImageFiles.Classify(pdfPath))
            ? Photos.Render(pdfPath, scale)
            : Source.Render(pdfPath, scale);
    }

    /// <summary>Where PDF pages come from. It defaults to pdfium and can be replaced.</summary>
    public static IPageSource? Source { get; set; } = new PdfiumPageSource();

    /// <summary>
    /// The photo decoder. On Apple platforms this is the platform decoder; elsewhere it is null.
    /// </summary>
    public static IImageDecoder? ImageDecoder { get; set; } =
        OperatingSystem.IsMacOS() || OperatingSystem.IsIOS() || OperatingSystem.IsMacCatalyst()
            ? new AppleImageDecoder()
            : null;

    // Resolved at call time so the decoder can be assigned alongside `Source`.
    private static readonly ImagePageSource Photos = new(() => ImageDecoder);

    public static float[] BgraToRgbOnWhite(byte[] bgra, int w, int h)
    {
        // Converts BGRA bytes to RGB floats, composited over white by alpha.
        var rgb = new float[w * h * 3];
        int si = 0, di = 0;
        // Runs over the whole byte array, so bgra must hold exactly w*h*4 bytes in BGRA order.
        while (si < bgra.Length)
        {
            byte alpha = bgra[si + 3];
            // Alpha 0 gives white and 255 gives the source colour. For example, R=200 at alpha 128
            // gives 200*0.502 + 255*0.498 ≈ 227.4.
            double a = alpha / 255.0;
            // In BGRA order byte 2 is red and byte 0 is blue, so the channels are swapped into RGB
            // here.
            rgb[di + 0] = (float)(bgra[si + 2] * a + 255.0 * (1.0 - a)); // R
            rgb[di + 1] = (float)(bgra[si + 1] * a + 255.0 * (1.0 - a)); // G
            rgb[di + 2] = (float)(bgra[si + 0] * a + 255.0 * (1.0 - a)); // B
            si += 4;
            di += 3;
        }
        return rgb;
    }
}
