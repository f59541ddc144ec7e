using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace ZenriTra.Ocr.Windows;

/// <summary>
/// Production <see cref="IPageSource"/> on <c>Windows.Data.Pdf</c>: renders each page to PNG
/// in-process, unpacks to BGRA, and converts the buffer to an RGB <see cref="RasterPage"/>.
/// </summary>
public sealed class WindowsPdfPageSource : IPageSource
{
    // Both render dimensions are always passed explicitly.
    private const double PointsPerDip = 0.75;

    /// <summary>
    /// Ratio between the rendered PNG width and the requested width, measured once on the
    /// first mismatch. Later requests are divided by it so the rendered PNG lands on the
    /// intended pixel dimensions.
    /// </summary>
    private double? _displayFactor;

    public IEnumerable<RasterPage> Render(string pdfPath, double scale)
    {
        using var file = File.OpenRead(pdfPath);
        using var stream = file.AsRandomAccessStream();
        var document = PdfDocument.LoadFromStreamAsync(stream).AsTask().GetAwaiter().GetResult();

        // Pages are produced lazily, so the file and document stay open until enumeration finishes
        // or is disposed.
        for (uint i = 0; i < document.PageCount; i++)
        {
            int intendedWidth;
            int intendedHeight;
            byte[] bgra;
            using (var page = document.GetPage(i))
            {
                // Page size is in DIPs; 0.75 converts to points, so a 816-DIP-wide page at scale 2
                // gives 1224 pixels.
                intendedWidth = (int)Math.Round(page.Size.Width * PointsPerDip * scale);
                intendedHeight = (int)Math.Round(page.Size.Height * PointsPerDip * scale);
                var (pngStream, decoder) = RenderAt(page, intendedWidth, intendedHeight);

                // Calibration happens at most once per instance; after that, a width mismatch is
                // absorbed by the scaled unpack below instead of another render.
                if (intendedWidth != (int)decoder.PixelWidth && _displayFactor is null)
                {
                    // For example, an intended width of 1000 that comes back as 1500 stores 1.5,
                    // and later requests ask for 1000 / 1.5 ≈ 667.
                    _displayFactor = (double)decoder.PixelWidth / intendedWidth;
                    // The first PNG has the wrong size, so it is released before the page is
                    // rendered again with the new factor.
                    pngStream.Dispose();
                    (pngStream, decoder) = RenderAt(page, intendedWidth, intendedHeight); // recalibrated
                }

                // The stream stays open until pixel data is detached, because the decoder reads
                // from it lazily.
                using (var rendered = pngStream)
                {
                    var transform = new BitmapTransform
                    {
                        // The product may still return a display-pixel PNG; unpack to the
                        // intended dimensions.
                        ScaledWidth = (uint)intendedWidth,
                        ScaledHeight = (uint)intendedHeight,
                        InterpolationMode = BitmapInterpolationMode.Fant,
                    };
                    bgra = decoder
                        .GetPixelDataAsync(
                            BitmapPixelFormat.Bgra8,
                            BitmapAlphaMode.Straight,
                            transform,
                            ExifOrientationMode.IgnoreExifOrientation,
                            ColorManagementMode.DoNotColorManage)
                        .AsTask()
                        .GetAwaiter()
                        .GetResult()
                        .DetachPixelData();
                }
            }

            // Page numbers are one-based for callers, while the PDF API index is zero-based.
            yield return new RasterPage(
                (int)i + 1,
                intendedWidth,
                intendedHeight,
                PageRasterizer.BgraToRgbOnWhite(bgra, intendedWidth, intendedHeight));
        }
    }

    /// <summary>
    /// Returns the process's current page renderer.
    /// ARM64 keeps WindowsPdfPageSource; other architectures use the PDFium source.
    /// </summary>
    public static IPageSource ForThisProcess() =>
        RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? new WindowsPdfPageSource()
            : new PdfiumPageSource();

    private (InMemoryRandomAccessStream PngStream, BitmapDecoder Decoder) RenderAt(
        PdfPage page,
        int intendedWidth,
        int intendedHeight)
    {
        var factor = _displayFactor ?? 1.0;
        var options = new PdfPageRenderOptions
        {
            DestinationWidth = (uint)Math.Round(intendedWidth / factor),
            DestinationHeight = (uint)Math.Round(intendedHeight / factor),
            BackgroundColor = global::Windows.UI.Color.FromArgb(byte.MaxValue, byte.MaxValue, byte.MaxValue, byte.MaxValue),
        };

        var pngStream = new InMemoryRandomAccessStream();
        Wait(page.RenderToStreamAsync(pngStream, options));
        var decoder = Wait(BitmapDecoder.CreateAsync(pngStream));
        return (pngStream, decoder);
    }

    /// <summary>
    /// These helpers block synchronously, so callers must not run on a thread that the async
    /// completion needs.
    /// </summary>
    private static T Wait<T>(global::Windows.Foundation.IAsyncOperation<T> op) => op.AsTask().GetAwaiter().GetResult();
    private static void Wait(global::Windows.Foundation.IAsyncAction op) => op.AsTask().GetAwaiter().GetResult();
}
