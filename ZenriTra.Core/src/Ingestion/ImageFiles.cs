namespace ZenriTra.Core.Ingestion;

/// <summary>
/// What to accept, believed bytes before names.
///
/// Two questions are kept deliberately apart. <see cref="HasOfferedExtension"/> is about the
/// FILTER: what a folder is willing to offer. <see cref="Classify(string)"/> is about the FILE: what it
/// actually is. A scanner names a TIFF "Scan 14.jpg", a macOS copy truncates a PDF to zero bytes
/// under the right name, and a phone exports JPEGs as .JPG. Each way of choosing ended somewhere
/// wrong the first time someone relied on it alone.
/// </summary>
public static class ImageFiles
{
    /// <summary>
    /// Extensions only decide what a folder offers; a file's kind is decided by its bytes in
    /// Classify.
    /// </summary>
    public static readonly string[] PhotoExtensions = { ".jpg", ".jpeg", ".png", ".heic", ".heif" };

    public static InputKind Classify(string path)
    {
        // A manifest is plain text with no magic bytes, so it is recognised by extension and then
        // by its header line; a wrong header gives Unknown rather than falling through to the byte
        // check.
        if (path.EndsWith(PhotoSet.Extension, StringComparison.OrdinalIgnoreCase))
        {
            return PhotoSet.IsManifest(path) ? InputKind.PhotoSet : InputKind.Unknown;
        }

        // Thirty-two bytes cover every signature checked below, the longest being twelve for the
        // HEIF box.
        Span<byte> head = stackalloc byte[32];
        int read;
        try
        {
            using var fs = File.OpenRead(path);
            // A file shorter than 32 bytes, including an empty one, yields a shorter span rather
            // than an exception, and an empty span classifies as Unknown.
            read = fs.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return InputKind.Unknown; }

        return Classify(head[..read]);
    }

    public static InputKind Classify(ReadOnlySpan<byte> head)
    {
        if (head.Length >= 5 && head[..5].SequenceEqual("%PDF-"u8))
        { return InputKind.Pdf; }
        if (head.Length >= 3 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF)
        { return InputKind.Jpeg; }
        if (head.Length >= 8 && head[..8].SequenceEqual(
                new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }))
        { return InputKind.Png; }
        // A HEIF file opens with a box length in bytes 0-3, then "ftyp", then the major brand in
        // bytes 8-11, so only the brand tells HEIC apart from other ISO media files.
        if (head.Length >= 12 && head[4..8].SequenceEqual("ftyp"u8) && IsHeifBrand(head[8..12]))
        { return InputKind.Heic; }
        return InputKind.Unknown;
    }

    static readonly string[] HeifBrands =
    { "heic", "heix", "heim", "heis", "mif1", "msf1" };

    static bool IsHeifBrand(ReadOnlySpan<byte> brand)
    {
        foreach (var b in HeifBrands)
        {
            if (brand.SequenceEqual(System.Text.Encoding.ASCII.GetBytes(b)))
            { return true; }
        }
        return false;
    }

    public static bool IsPhoto(InputKind kind) =>
        kind is InputKind.Jpeg or InputKind.Png or InputKind.Heic;

    public static bool IsImageInput(InputKind kind) => IsPhoto(kind) || kind == InputKind.PhotoSet;

    /// <summary>Filter only: PDFs and the photo extensions.</summary>
    public static bool HasOfferedExtension(string path) =>
        path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || IsPhotoByExtension(path);

    public static bool IsPhotoByExtension(string path) =>
        PhotoExtensions.Any(e => path.EndsWith(e, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Any kind without its own case, Unknown included, is reported as a PDF.
    /// </summary>
    public static string MediaType(InputKind kind) => kind switch
    {
        InputKind.Jpeg => "image/jpeg",
        InputKind.Png => "image/png",
        InputKind.Heic => "image/heic",
        InputKind.PhotoSet => "image/set",
        _ => "application/pdf"
    };

    public static string FormatName(InputKind kind) => kind switch
    {
        InputKind.Jpeg => "JPG",
        InputKind.Png => "PNG",
        InputKind.Heic => "HEIC",
        _ => kind.ToString().ToUpperInvariant()
    };
}
