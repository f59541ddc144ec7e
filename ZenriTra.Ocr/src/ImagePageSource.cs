using ZenriTra.Core.Ingestion;

namespace ZenriTra.Ocr;

/// <summary>
/// A bare image becomes one page and a photo set one page per photo: the
/// resample, the lighting flattening and the deskew are in here, those are
/// pixel work with no PDF in it. Recognition runs on what this returns.
/// </summary>
public sealed class ImagePageSource(Func<IImageDecoder> decoder) : IPageSource
{
    /// <summary>
    /// What the points are measured in: A4's short side, "as if a PDF of
    /// exactly this image".
    /// </summary>
    public const double ShortSidePoints = 595;

    public const int LightingTile = 64;

    public IEnumerable<RasterPage> Render(string path, double scale)
    {
        var kind = ImageFiles.Classify(path);
        // A photo set expands to one path per photo; anything else is a single page.
        var photos = kind == InputKind.PhotoSet ? PhotoSet.Read(path) : [path];
        for (var page = 0; page < photos.Count; page++)
        {
            // A lone image keeps the classification already made; photos in a set are classified
            // one by one.
            var photoKind = photos.Count == 1 && kind != InputKind.PhotoSet
                ? kind : ImageFiles.Classify(photos[page]);
            var image = (decoder() ?? throw new PhotoDecodeException(
                Path.GetFileName(photos[page]), photoKind,
                "no photo decoder on this platform")).Decode(photos[page], photoKind);
            // The short side becomes 595 * scale. For 3000 x 4000 at scale 2: native = 3000 / 595
            // ≈ 5.04, giving 1190 x 1587.
            var (width, height) = PageSize(image.Width, image.Height, scale);
            // Lighting is flattened on the page, after the resample (so it
            // smooths across source pixel density) and before the skew search.
            var gray = FlattenLighting(
                PageRasterizer.BgraToRgbOnWhite(Resample(
                    image.Bgra, image.Width, image.Height, width, height),
                    width, height), width, height);
            // The photo deskew runs only when no axis is found; a detected axis leaves the page as
            // is.
            if (Preprocessing.DetectAxis(gray, width, height) == PageAxis.Unknown)
                (gray, _) = Preprocessing.DeskewPhoto(gray, width, height);
            yield return new RasterPage(page + 1, width, height, gray);
        }
    }

    /// <summary>
    /// Flattens the paper's brightness by dividing each pixel by a smoothed
    /// tile estimate of it, so a shadow or a corner is no darker or lighter
    /// than the paper anywhere else. The estimate is the tile's high
    /// percentile (the text is a minority of it, the paper the majority),
    /// never below 32 so a tile of pure text cannot invent grain out of
    /// noise, and the paper is raised to 255.
    /// </summary>
    public static float[] FlattenLighting(float[] rgb, int width, int height)
    {
        // Ceiling division: 1190 px gives 19 tiles, the last one 38 px wide. There is at least one
        // tile even for a zero size.
        var tx = Math.Max(1, (width + LightingTile - 1) / LightingTile);
        var ty = Math.Max(1, (height + LightingTile - 1) / LightingTile);
        var paper = new float[tx * ty];
        // Each tile row has its own histogram and writes only its own slots of paper, so rows can
        // run in parallel.
        System.Threading.Tasks.Parallel.For(0, ty, j =>
        {
            var histogram = new int[256];
            for (var i = 0; i < tx; i++)
            {
                Array.Clear(histogram);
                var (x0, y0) = (i * LightingTile, j * LightingTile);
                var (x1, y1) = (Math.Min(width, x0 + LightingTile),
                    Math.Min(height, y0 + LightingTile));
                var total = 0;
                for (var y = y0; y < y1; y++)
                    for (var x = x0; x < x1; x++)
                    {
                        var p = (y * width + x) * 3;
                        // Rec. 601 luma weights; the clamp keeps out-of-range values inside the
                        // histogram.
                        var luma = (int)(0.299f * rgb[p] + 0.587f * rgb[p + 1] + 0.114f * rgb[p + 2]);
                        histogram[Math.Clamp(luma, 0, 255)]++;
                        total++;
                    }
                // Walking down from 255 until more than 5% of the tile lies at or above the level
                // gives about the 95th percentile. A full 64 x 64 tile has 4096 pixels, so the
                // cutoff is 204.
                var cutoff = (int)(total * 0.05);
                var seen = 0;
                var level = 255;
                for (; level > 0; level--)
                {
                    seen += histogram[level];
                    if (seen > cutoff) break;
                }
                // With the floor of 32 the gain is at most 255 / 32 ≈ 8.
                paper[j * tx + i] = Math.Max(level, 32);
            }
        });
        // Bilinear between tile centres, so no seam and no patch.
        var outRgb = new float[rgb.Length];
        System.Threading.Tasks.Parallel.For(0, height, y =>
        {
            var fx = new (int, int, double)[width];
            for (var x = 0; x < width; x++)
            {
                // Tile centres sit at 32, 96 and so on, so pixel x = 31 maps to 0.0, tile 0's
                // centre. The clamp gives pixels beyond the outer centres the edge tile's value.
                var fxx = Math.Clamp((x + 0.5) / LightingTile - 0.5, 0, tx - 1);
                var i0 = (int)fxx;
                fx[x] = (i0, Math.Min(i0 + 1, tx - 1), fxx - i0);
            }
            var fyy = Math.Clamp((y + 0.5) / LightingTile - 0.5, 0, ty - 1);
            var j0 = (int)fyy;
            var j1 = Math.Min(j0 + 1, ty - 1);
            var v = fyy - j0;
            for (var x = 0; x < width; x++)
            {
                var (i0, i1, u) = fx[x];
                var p00 = paper[j0 * tx + i0];
                var p10 = paper[j0 * tx + i1];
                var p01 = paper[j1 * tx + i0];
                var p11 = paper[j1 * tx + i1];
                var estimate = (p00 * (1 - u) + p10 * u) * (1 - v)
                    + (p01 * (1 - u) + p11 * u) * v;
                // The estimate is a weighted mean of values no lower than 32, so it is never zero.
                var gain = 255.0 / estimate;
                for (var k = 0; k < 3; k++)
                {
                    var p = (y * width + x) * 3 + k;
                    outRgb[p] = (float)Math.Min(255, rgb[p] * gain);
                }
            }
        });
        return outRgb;
    }

    public static (int Width, int Height) PageSize(int photoWidth, int photoHeight,
        double scale)
    {
        var native = NativeScale(photoWidth, photoHeight);
        return (Math.Max(1, (int)Math.Round(photoWidth * scale / native)),
            Math.Max(1, (int)Math.Round(photoHeight * scale / native)));
    }

    public static double NativeScale(int photoWidth, int photoHeight) =>
        Math.Min(photoWidth, photoHeight) / ShortSidePoints;

    /// <summary>
    /// Downscale averages the source pixels under each output pixel; upscale
    /// is bilinear.
    /// </summary>
    public static byte[] Resample(byte[] src, int sw, int sh, int dw, int dh)
    {
        // Same size returns src itself, not a copy.
        if (sw == dw && sh == dh) return src;
        var dst = new byte[dw * dh * 4];
        var fx = (double)sw / dw;
        var fy = (double)sh / dh;
        // Area averaging is used only when neither axis grows; a mix of up and down uses bilinear.
        var shrink = fx >= 1 && fy >= 1;

        System.Threading.Tasks.Parallel.For(0, dh, y =>
        {
            for (var x = 0; x < dw; x++)
            {
                var o = (y * dw + x) * 4;
                if (shrink)
                    // The far edge is held to the source, since (x + 1) * fx can round a hair past it.
                    Area(src, sw, x * fx, y * fy, Math.Min((x + 1) * fx, sw), Math.Min((y + 1) * fy, sh), dst, o);
                else
                    Bilinear(src, sw, sh, (x + 0.5) * fx - 0.5, (y + 0.5) * fy - 0.5, dst, o);
            }
        });
        return dst;
    }

    private static void Area(byte[] src, int sw, double x0, double y0, double x1, double y1,
        byte[] dst, int o)
    {
        double r = 0, g = 0, b = 0, a = 0, w = 0;
        for (var sy = (int)y0; sy < Math.Ceiling(y1); sy++)
        {
            // Edge pixels count by the fraction of them inside the box, so w ends as the box area.
            var wy = Math.Min(sy + 1.0, y1) - Math.Max((double)sy, y0);
            for (var sx = (int)x0; sx < Math.Ceiling(x1); sx++)
            {
                var wx = Math.Min(sx + 1.0, x1) - Math.Max((double)sx, x0);
                var k = wy * wx;
                var p = (sy * sw + sx) * 4;
                r += src[p] * k; g += src[p + 1] * k; b += src[p + 2] * k; a += src[p + 3] * k;
                w += k;
            }
        }
        dst[o] = (byte)Math.Round(r / w); dst[o + 1] = (byte)Math.Round(g / w);
        dst[o + 2] = (byte)Math.Round(b / w); dst[o + 3] = (byte)Math.Round(a / w);
    }

    private static void Bilinear(byte[] src, int sw, int sh, double sx, double sy, byte[] dst, int o)
    {
        // Clamping repeats edge pixels instead of reading past the border.
        sx = Math.Clamp(sx, 0, sw - 1);
        sy = Math.Clamp(sy, 0, sh - 1);
        var (xf, yf) = ((int)sx, (int)sy);
        var (xc, yc) = (Math.Min(xf + 1, sw - 1), Math.Min(yf + 1, sh - 1));
        double wx = sx - xf, wy = sy - yf;
        for (var c = 0; c < 4; c++)
        {
            var top = src[(yf * sw + xf) * 4 + c] * (1 - wx) + src[(yf * sw + xc) * 4 + c] * wx;
            var bottom = src[(yc * sw + xf) * 4 + c] * (1 - wx) + src[(yc * sw + xc) * 4 + c] * wx;
            dst[o + c] = (byte)Math.Round(top * (1 - wy) + bottom * wy);
        }
    }
}
