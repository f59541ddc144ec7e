using System.Runtime.InteropServices.WindowsRuntime;
using ZenriTra.Core.Ingestion;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace ZenriTra.Ocr.Windows;

/// <summary>
/// Production <see cref="IImageDecoder"/>: WIC with EXIF-oriented BGRA8 pixels. Throws
/// <see cref="PhotoDecodeException"/> for formats without an installed codec (WEBP/HEIC).
/// </summary>
public sealed class WicImageDecoder : IImageDecoder
{
    public DecodedImage Decode(string path, InputKind kind)
    {
        var fileName = Path.GetFileName(path);

        try
        {
            using var file = File.OpenRead(path);
            using var stream = file.AsRandomAccessStream();

            var decoder = CreateDecoder(stream);
            var pixels = decoder.GetPixelDataAsync(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Straight,
                    new BitmapTransform(),
                    ExifOrientationMode.RespectExifOrientation,
                    ColorManagementMode.ColorManageToSRgb)
                .AsTask()
                .GetAwaiter()
                .GetResult();

            // Oriented dimensions are used because EXIF rotation may swap width and height
            // relative to the stored pixel size.
            return new DecodedImage((int)decoder.OrientedPixelWidth, (int)decoder.OrientedPixelHeight, pixels.DetachPixelData());
        }
        catch (PhotoDecodeException)
        {
            throw;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Only a missing codec gets a named reason; other failures report just the exception
            // type name, so a corrupt file is not mislabelled as unsupported.
            var reason = ex.HResult == WicCodecNotInstalled ? "codec not installed" : ex.GetType().Name;
            throw new PhotoDecodeException(fileName, kind, reason);
        }
    }

    // WINCODEC_ERR_COMPONENTNOTFOUND: the format's decoder isn't present on this system —
    // "unsupported", not "corrupt".
    private const int WicCodecNotInstalled = unchecked((int)0x88982F50);

    // Blocks synchronously on the decoder factory.
    internal static BitmapDecoder CreateDecoder(IRandomAccessStream stream) => BitmapDecoder.CreateAsync(stream).AsTask().GetAwaiter().GetResult();
}
