using System.Runtime.InteropServices;
using System.Text;
using ZenriTra.Core.Ingestion;

namespace ZenriTra.Ocr;

/// <summary>
/// ImageIO + CoreGraphics, bound directly.
///
/// Decoding goes through the thumbnail path with kCGImageSourceThumbnail-
/// WithTransform, which applies EXIF orientation while it decodes.
/// MaxPixelSize is the larger side, so the aspect is preserved and the
/// thumbnail is full resolution. The result is drawn onto white in a
/// CoreGraphics bitmap context.
/// </summary>
public sealed class AppleImageDecoder : IImageDecoder
{
    /// <summary>
    /// CFNumber, dictionary and boolean symbols come from CoreFoundation; the keys and thumbnail
    /// calls come from ImageIO.
    /// </summary>
    private const string CF = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string CG = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string IIO = "/System/Library/Frameworks/ImageIO.framework/ImageIO";
    /// <summary>CFNumberType kCFNumberIntType, enum value 9.</summary>
    private const int KCFNumberIntType = 9;
    private const uint KCGImageAlphaPremultipliedFirst = 2; // A in the high byte
    private const uint KCGBitmapByteOrder32Little = 2 << 12; // so the low byte is B

    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct CGRect(
        double X, double Y, double Width, double Height);

    [DllImport(CF)] private static extern nint CFURLCreateFromFileSystemRepresentation(nint alloc, byte[] buffer, nint length, [MarshalAs(UnmanagedType.U1)] bool isDirectory);
    [DllImport(CF)] private static extern nint CFNumberCreate(nint alloc, int type, ref int value);
    [DllImport(CF)] private static extern nint CFDictionaryCreate(nint alloc, nint[] keys, nint[] values, nint count, nint keyCallBacks, nint valueCallBacks);
    [DllImport(CF)] private static extern void CFRelease(nint cf);
    [DllImport(IIO)] private static extern nint CGImageSourceCreateWithURL(nint url, nint options);
    [DllImport(IIO)] private static extern nint CGImageSourceGetCount(nint source);
    [DllImport(IIO)] private static extern nint CGImageSourceCreateImageAtIndex(nint source, nint index, nint options);
    [DllImport(IIO)] private static extern nint CGImageSourceCreateThumbnailAtIndex(nint source, nint index, nint options);
    [DllImport(CG)] private static extern nint CGImageGetWidth(nint image);
    [DllImport(CG)] private static extern nint CGImageGetHeight(nint image);
    [DllImport(CG)] private static extern nint CGColorSpaceCreateDeviceRGB();
    [DllImport(CG)] private static extern nint CGBitmapContextCreate(nint data, nint width, nint height, nint bitsPerComponent, nint bytesPerRow, nint space, uint bitmapInfo);
    [DllImport(CG)] private static extern void CGContextSetRGBFillColor(nint context, double r, double g, double b, double a);
    [DllImport(CG)] private static extern void CGContextFillRect(nint context, CGRect rect);
    [DllImport(CG)] private static extern void CGContextDrawImage(nint context, CGRect rect, nint image);

    private static readonly Dictionary<string, nint> Libs = [];

    private static nint Lib(string path)
    {
        // Decode can run on several threads; the lock keeps each framework loaded once and the
        // cache consistent.
        lock (Libs)
            return Libs.TryGetValue(path, out var h) ? h : Libs[path] = NativeLibrary.Load(path);
    }

    // kCFBooleanTrue and the keys are data symbols: the export is the address
    // of a variable that holds the object pointer. Read the pointer there.
    private static nint Sym(string lib, string name) =>
        Marshal.ReadIntPtr(NativeLibrary.GetExport(Lib(lib), name));

    public DecodedImage Decode(string path, InputKind kind)
    {
        var name = Path.GetFileName(path);
        // Passed as bytes with an explicit length, so no terminator is needed; the full path makes
        // the URL absolute.
        var utf8 = Encoding.UTF8.GetBytes(Path.GetFullPath(path));
        nint url = 0, source = 0, image = 0, thumbnail = 0, options = 0; nint[] keys = [];
        nint maxPixelSize = 0;
        nint colors = 0, context = 0;
        try
        {
            url = CFURLCreateFromFileSystemRepresentation(0, utf8, utf8.Length, false);
            if (url == 0)
                throw new PhotoDecodeException(name, kind, "path");
            source = CGImageSourceCreateWithURL(url, 0);
            // A count of zero means the file holds no image ImageIO can read.
            if (source == 0 || CGImageSourceGetCount(source) == 0)
                throw new PhotoDecodeException(name, kind, null);
            // The full image only gives the size; the thumbnail at that size
            // is what gets drawn, since it applies the EXIF orientation.
            image = CGImageSourceCreateImageAtIndex(source, 0, 0);
            if (image == 0)
                throw new PhotoDecodeException(name, kind, null);
            // For a 3024 x 4032 photo this is 4032, so the thumbnail keeps all 3024 x 4032 pixels
            // rather than being scaled down.
            var maxSide = (int)Math.Max(CGImageGetWidth(image), CGImageGetHeight(image));
            maxPixelSize = CFNumberCreate(0, KCFNumberIntType, ref maxSide);
            keys =
            [
                Sym(IIO, "kCGImageSourceCreateThumbnailFromImageAlways"),
                Sym(IIO, "kCGImageSourceCreateThumbnailWithTransform"),
                Sym(IIO, "kCGImageSourceThumbnailMaxPixelSize"),
            ];
            var yes = Sym(CF, "kCFBooleanTrue");
            var values = new[] { yes, yes, maxPixelSize };
            // The kCFType callbacks make the dictionary retain its keys and values. The callbacks
            // go in by address because the function wants a pointer to the callback struct, which
            // is what the export is.
            options = CFDictionaryCreate(0, keys, values, keys.Length,
                NativeLibrary.GetExport(Lib(CF), "kCFTypeDictionaryKeyCallBacks"),
                NativeLibrary.GetExport(Lib(CF), "kCFTypeDictionaryValueCallBacks"));
            thumbnail = CGImageSourceCreateThumbnailAtIndex(source, 0, options);
            if (thumbnail == 0)
                throw new PhotoDecodeException(name, kind, "orientation");
            // Size is read from the thumbnail, not the full image, because a rotating orientation
            // swaps width and height.
            var width = (int)CGImageGetWidth(thumbnail);
            var height = (int)CGImageGetHeight(thumbnail);
            var bgra = new byte[width * height * 4];
            // Alpha-first premultiplied with 32-bit little endian puts bytes in memory as B, G, R,
            // A, the layout DecodedImage states.
            var premultiplied = KCGImageAlphaPremultipliedFirst | KCGBitmapByteOrder32Little;
            // Pinned so the collector cannot move the buffer while CoreGraphics writes into it;
            // drawing finishes before it is freed.
            var pinned = GCHandle.Alloc(bgra, GCHandleType.Pinned);
            try
            {
                colors = CGColorSpaceCreateDeviceRGB();
                context = CGBitmapContextCreate(pinned.AddrOfPinnedObject(), width, height, 8, width * 4, colors, premultiplied);
                if (context == 0)
                    throw new PhotoDecodeException(name, kind, "bitmap");
                // Fill white first, then draw, so transparency lands on
                // paper rather than black.
                var bounds = new CGRect(0, 0, width, height);
                CGContextSetRGBFillColor(context, 1, 1, 1, 1);
                CGContextFillRect(context, bounds);
                CGContextDrawImage(context, bounds, thumbnail);
            }
            finally { pinned.Free(); }
            return new DecodedImage(width, height, bgra);
        }
        finally
        {
            // Only nonzero handles are released, since CFRelease on null is not allowed. The keys
            // and kCFBooleanTrue are global constants read through Sym, not owned here, so they
            // are left alone.
            foreach (var cf in new[] { context, colors, thumbnail, options, maxPixelSize, image, source, url }.Where(o => o != 0))
                CFRelease(cf);
        }
    }
}
