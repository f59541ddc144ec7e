// Stand-in for Windows' WIC photo decoder (003 WicImageDecoder), which cannot run off Windows.
// It hands JPEG and PNG on to StbImageSharp and refuses everything else the way WIC refuses a
// format without an installed codec. It does not apply EXIF orientation, which WIC does.
using StbImageSharp;
using ZenriTra.Core.Ingestion;
using ZenriTra.Ocr;

namespace ZenriTra.Stubs;

/// <summary>
/// <see cref="IImageDecoder"/> over StbImageSharp: BGRA8 pixels, top-down, straight alpha, as
/// WicImageDecoder returns them. Throws <see cref="PhotoDecodeException"/> for what it cannot decode.
/// </summary>
public sealed class StbPhotoDecoder : IImageDecoder
{
    public DecodedImage Decode(string path, InputKind kind)
    {
        var fileName = Path.GetFileName(path);
        // Only the two formats WIC always has a codec for; HEIC and the rest are refused.
        if (kind is not (InputKind.Jpeg or InputKind.Png))
            throw new PhotoDecodeException(fileName, kind, "codec not installed");

        ImageResult image;
        try
        {
            using var file = File.OpenRead(path);
            image = ImageResult.FromStream(file, ColorComponents.RedGreenBlueAlpha);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // As in WicImageDecoder, a corrupt file reports the exception type name.
            throw new PhotoDecodeException(fileName, kind, ex.GetType().Name);
        }

        // RGBA to BGRA: swap the red and blue bytes of every pixel in place.
        var bgra = image.Data;
        for (var i = 0; i < bgra.Length; i += 4)
            (bgra[i], bgra[i + 2]) = (bgra[i + 2], bgra[i]);
        return new DecodedImage(image.Width, image.Height, bgra);
    }
}
