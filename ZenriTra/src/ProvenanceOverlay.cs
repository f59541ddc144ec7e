using System.Windows;

namespace ZenriTra.Shell;

/// <summary>
/// Maps a field's provenance rectangle (PDF points, bottom-left origin)
/// onto the rendered page bitmap (top-left origin, pixels).
/// </summary>
internal static class ProvenanceOverlay
{
    /// <summary>
    /// pageHeightPx is the rendered height in pixels, used to flip the bottom-left origin to the
    /// top. Scale is pixels per point.
    /// </summary>
    public static Rect MapToImage(Core.Provenance prov, int pageHeightPx, double scale)
    {
        var (left, top, width, height) = ProvenanceGeometry.MapToImage(prov, pageHeightPx, scale);
        return new Rect(left, top, width, height);
    }
}
