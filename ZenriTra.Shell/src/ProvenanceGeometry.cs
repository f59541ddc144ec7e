using ZenriTra.Core;

namespace ZenriTra.Shell
{
    /// <summary>
    /// Maps a Provenance rectangle (PDF points, origin bottom-left) to image
    /// coordinates (pixels, origin top-left) for the highlight overlay.
    /// Pure arithmetic, testable without a UI.
    /// </summary>
    public static class ProvenanceGeometry
    {
        /// <summary>
        /// Returns (X, Y, Width, Height) in image pixels.
        /// </summary>
        public static (double X, double Y, double Width, double Height) MapToImage(
            Provenance prov, int pageHeightPx, double scale)
        {
            // Provenance is in PDF points (origin bottom-left); image overlay
            // is in image pixels (origin top-left). Convert with the render
            // scale in pixels per point, then flip the Y axis because the PDF
            // origin is at the bottom.
            double pageHeightPt = pageHeightPx / scale;
            // scale is pixels per point and must be non-zero; 0 gives an infinite or NaN page
            // height instead of an exception. X needs no flip because both origins are on the
            // left.
            double x = prov.X * scale;
            // The rectangle's top edge is Y + Height from the bottom. A 1584 px page at scale 2 is
            // 792 pt, so Y 700 and Height 20 give (792 − 720) × 2 = 144 px.
            double y = (pageHeightPt - (prov.Y + prov.Height)) * scale;
            // Sizes only scale; flipping an axis does not change them.
            double width = prov.Width * scale;
            double height = prov.Height * scale;
            return (x, y, width, height);
        }
    }
}
