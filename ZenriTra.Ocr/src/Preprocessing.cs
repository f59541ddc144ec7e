namespace ZenriTra.Ocr;

public enum PageAxis
{
    /// <summary>Ordinary horizontal text lines.</summary>
    Horizontal = 0,

    /// <summary>Text lines run vertically.</summary>
    Vertical = 1,

    /// <summary>No usable projection: a near-blank or near-solid page.</summary>
    Unknown = 2,
}

/// <summary>
/// Page-content orientation, as a quarter-turn from upright.
/// </summary>
public enum PageOrientation
{
    Upright = 0,

    Clockwise90 = 90,

    UpsideDown = 180,

    Clockwise270 = 270,
}

/// <summary>
/// Grayscale ink masking, quarter-turn orientation and deskew — the stages in front of the
/// recogniser.
///
/// <para>
/// Two rotation stages, deliberately split. Content orientation is a quarter-turn decision
/// and is applied without resampling. Skew is bounded at ±10° and only applied past a
/// threshold, because a free rotation resamples the whole page.
/// </para>
/// </summary>
public static class Preprocessing
{
    /// <summary>Largest skew the search considers, either way.</summary>
    public const double MaxSkewDegrees = 10.0;

    /// <summary>Search resolution, 0.5°.</summary>
    public const double SkewStepDegrees = 0.5;

    /// <summary>Below this the estimated skew is not applied.</summary>
    public const double ApplyThresholdDegrees = 0.75;

    /// <summary>
    /// Ratio by which the column profile's variation must exceed the row profile's before a
    /// page is declared to have vertical text lines.
    /// </summary>
    public const double AxisMarginRatio = 1.25;

    /// <summary>Fewest usable text bands before the flip score is reported as non-zero.</summary>
    public const int MinBandsForFlip = 4;

    /// <summary>Band boundary threshold as a fraction of the mean row ink.</summary>
    public const double BandThresholdFraction = 0.5;

    /// <summary>
    /// Photo deskew apply threshold. Lower than ApplyThresholdDegrees, so that small skews on
    /// photographed pages are still corrected.
    /// </summary>
    public const double PhotoApplyThresholdDegrees = 0.25;

    // ------------------------------------------------------------------
    // Skew

    public static double EstimateSkewDegrees(float[] rgb, int width, int height)
    {
        var ink = ToInk(rgb, width, height, out var inkFraction);

        // Near-blank and near-solid pages give no usable projection.
        if (inkFraction < 0.002 || inkFraction > 0.9) return 0;

        var bestAngle = 0.0;
        var bestScore = double.MinValue;
        // The 1e-9 slack keeps +10° in the search despite floating-point drift in the repeated
        // 0.5° steps, giving 41 angles in all.
        for (var a = -MaxSkewDegrees; a <= MaxSkewDegrees + 1e-9; a += SkewStepDegrees)
        {
            var score = ProjectionVariance(ink, width, height, a);
            // Strict greater-than keeps the first of equal scores, so ties resolve to the most
            // negative angle.
            if (score > bestScore)
            {
                bestScore = score;
                bestAngle = a;
            }
        }

        return bestAngle;
    }

    public static PageAxis DetectAxis(float[] rgb, int width, int height)
    {
        var ink = ToInk(rgb, width, height, out var inkFraction);
        if (inkFraction < 0.002 || inkFraction > 0.9) return PageAxis.Unknown;

        var (rowCv, colCv) = ProfileCvs(ink, width, height);
        // Vertical is chosen only when column variation beats row variation by 25%, so near-equal
        // profiles stay Horizontal.
        return colCv >= rowCv * AxisMarginRatio ? PageAxis.Vertical : PageAxis.Horizontal;
    }

    /// <summary>
    /// Turns content that is a quarter-turn from ordinary lines upright, without resampling.
    /// 90° and 270° swap the output dimensions.
    /// </summary>
    public static (float[] rgb, int width, int height) ApplyOrientation(
        float[] rgb, int width, int height, PageOrientation content)
    {
        if (content == PageOrientation.Upright) return (rgb, width, height);

        // Content turned clockwise by N degrees needs a clockwise turn of 360 - N to stand
        // upright, e.g. Clockwise90 is undone by a 270° turn.
        var clockwise = (360 - (int)content) % 360;
        var pixels = RotateQuadrant(rgb, width, height, 3, clockwise);
        var swap = clockwise is 90 or 270;
        return (pixels, swap ? height : width, swap ? width : height);
    }

    /// <summary>Rotates interleaved RGB by a quarter turn.</summary>
    public static float[] RotateQuadrantRgb(float[] rgb, int width, int height, int clockwiseDegrees) =>
        RotateQuadrant(rgb, width, height, 3, clockwiseDegrees);

    /// <summary>
    /// Box in upright-content space → raw space (inverse of <see cref="ApplyOrientation"/>).
    /// </summary>
    public static (double x, double y, double w, double h) MapBoxBack(
        double x, double y, double w, double h,
        PageOrientation content, int rawWidth, int rawHeight)
    {
        var clockwise = (360 - (int)content) % 360;
        // Each case inverts the matching RotateQuadrant turn; for 90 the box's x and y trade
        // places and width and height swap, as the raster dimensions did.
        return clockwise switch
        {
            0 => (x, y, w, h),
            90 => (y, rawHeight - x - w, h, w),
            180 => (rawWidth - x - w, rawHeight - y - h, w, h),
            270 => (rawWidth - y - h, x, h, w),
            _ => throw new ArgumentOutOfRangeException(nameof(content), content, "quadrant only"),
        };
    }

    public static (float[] rgb, double angle) Deskew(float[] rgb, int width, int height)
    {
        var angle = EstimateSkewDegrees(rgb, width, height);
        if (Math.Abs(angle) < ApplyThresholdDegrees) return (rgb, 0);

        // The page is rotated by the negated estimate, and that applied angle is what is returned.
        return (RotateRgb(rgb, width, height, -angle), -angle);
    }

    /// <summary>
    /// Coarse+fine skew search, applied from PhotoApplyThresholdDegrees upward.
    /// </summary>
    public static (float[] rgb, double angle) DeskewPhoto(float[] rgb, int width, int height)
    {
        var ink = ToInk(rgb, width, height, out var inkFraction);
        if (inkFraction < 0.002 || inkFraction > 0.9) return (rgb, 0);

        var best = 0.0;
        var bestScore = double.MinValue;
        for (var a = -MaxSkewDegrees; a <= MaxSkewDegrees + 1e-9; a += SkewStepDegrees)
        {
            var score = ProjectionVariance(ink, width, height, a);
            if (score > bestScore) { bestScore = score; best = a; }
        }
        var refined = best;
        // The fine pass steps 0.1° within ±0.25° of the coarse best and only replaces it on a
        // strictly higher score.
        for (var a = best - PhotoApplyThresholdDegrees; a <= best + PhotoApplyThresholdDegrees + 1e-9; a += 0.1)
        {
            var score = ProjectionVariance(ink, width, height, a);
            if (score > bestScore) { bestScore = score; refined = a; }
        }

        // The threshold is checked after refinement, so a coarse 0 can still be applied if the
        // fine pass finds 0.3°.
        if (Math.Abs(refined) < PhotoApplyThresholdDegrees) return (rgb, 0);
        return (RotateRgb(rgb, width, height, -refined), -refined);
    }

    // ------------------------------------------------------------------
    // Luminance + Otsu

    /// <summary>
    /// BT.601 luma, ink = 1, with a global Otsu threshold. This is only the search mask for
    /// skew and axis detection.
    /// </summary>
    private static byte[] ToInk(float[] rgb, int width, int height, out double inkFraction)
    {
        var count = width * height;
        var gray = new byte[count];
        var hist = new int[256];
        var o = 0;
        for (var i = 0; i < count; i++)
        {
            // BT.601 luma weights for R, G and B; the clamp guards against values outside 0–255.
            var l = (int)(0.299f * rgb[o] + 0.587f * rgb[o + 1] + 0.114f * rgb[o + 2]);
            var v = (byte)Math.Clamp(l, 0, 255);
            gray[i] = v;
            hist[v]++;
            o += 3;
        }

        var level = Otsu(hist, count);
        var ink = new byte[count];
        var n = 0;
        for (var i = 0; i < count; i++)
        {
            // Ink is the dark side: values at or below the Otsu level become 1.
            if (gray[i] <= level)
            {
                ink[i] = 1;
                n++;
            }
        }

        inkFraction = n / (double)count;
        return ink;
    }

    private static int Otsu(int[] hist, int total)
    {
        double sum = 0;
        for (var t = 0; t < 256; t++) sum += t * (double)hist[t];

        double sumBackground = 0;
        var wBackground = 0;
        var bestVariance = -1.0;
        // With a single grey level the loop never scores a split, so 127 is returned.
        var level = 127;
        for (var t = 0; t < 256; t++)
        {
            wBackground += hist[t];
            // Leading empty bins are skipped, and the loop stops once every pixel is background,
            // since the split is undefined there.
            if (wBackground == 0) continue;
            var wForeground = total - wBackground;
            if (wForeground == 0) break;

            sumBackground += t * (double)hist[t];
            var meanBackground = sumBackground / wBackground;
            var meanForeground = (sum - sumBackground) / wForeground;
            // Between-class variance, left unnormalised by total², which does not change which
            // threshold wins.
            var variance = wBackground * (double)wForeground
                          * (meanBackground - meanForeground) * (meanBackground - meanForeground);

            if (variance > bestVariance)
            {
                bestVariance = variance;
                level = t;
            }
        }

        return level;
    }

    // ------------------------------------------------------------------
    // Search objectives

    /// <summary>Variance of per-row ink counts after rotating the mask by <paramref name="angleDeg"/>. Line text maximises this at the true skew.</summary>
    private static double ProjectionVariance(byte[] ink, int width, int height, double angleDeg)
    {
        const int scale = 2;
        var rad = -angleDeg * Math.PI / 180.0;
        var cos = Math.Cos(rad);
        var sin = Math.Sin(rad);
        var cx = width / 2.0;
        var cy = height / 2.0;

        // The mask is sampled every second pixel each way, so the profile has ceil(height / 2)
        // bins, e.g. 7 bins for a height of 13.
        var profileLength = (height + scale - 1) / scale;
        var profile = new int[profileLength];
        for (var py = 0; py < height; py += scale)
        {
            var rowOffset = py * width;
            for (var px = 0; px < width; px += scale)
            {
                if (ink[rowOffset + px] == 0) continue;

                var dx = px - cx;
                var dy = py - cy;
                // Only the rotated y coordinate is needed, since the projection counts ink per
                // row; points rotated off the page are dropped.
                var ry = (int)(cy + dx * sin + dy * cos);
                if ((uint)ry < (uint)height) profile[ry / scale]++;
            }
        }

        double mean = 0;
        for (var i = 0; i < profileLength; i++) mean += profile[i];
        mean /= profileLength;

        double variance = 0;
        for (var i = 0; i < profileLength; i++)
        {
            var d = profile[i] - mean;
            variance += d * d;
        }
        return variance / profileLength;
    }

    /// <summary>
    /// Coefficient of variation of the row AND column ink profiles at θ=0. Line text
    /// dominates its own axis; a quarter-turn rotation of it lands in the columns.
    /// </summary>
    private static (double rowCv, double colCv) ProfileCvs(byte[] ink, int width, int height)
    {
        var rows = new int[height];
        var cols = new int[width];
        for (var py = 0; py < height; py++)
        {
            var rowOffset = py * width;
            for (var px = 0; px < width; px++)
            {
                if (ink[rowOffset + px] != 0)
                {
                    rows[py]++;
                    cols[px]++;
                }
            }
        }

        return (Cv(rows), Cv(cols));
    }

    private static double Cv(int[] profile)
    {
        double mean = 0;
        for (var i = 0; i < profile.Length; i++) mean += profile[i];
        mean /= profile.Length;
        // A zero mean also avoids dividing by zero below.
        if (mean <= 0) return 0; // a blank page must not read as a vertical one

        double variance = 0;
        for (var i = 0; i < profile.Length; i++)
        {
            var d = profile[i] - mean;
            variance += d * d;
        }

        return Math.Sqrt(variance / profile.Length) / mean;
    }

    // ------------------------------------------------------------------
    // Diagnostics

    /// <summary>Row/column variation and band evidence. Never gates a page.</summary>
    public readonly record struct OrientationDiagnostics(
        double RowCv,
        double ColCv,
        int Bands,
        int MedianSpan,
        double FlipScore);

    /// <summary>BT.601 luma Otsu mask plus profile CVs and band/flip evidence.</summary>
    public static OrientationDiagnostics Diagnose(float[] rgb, int width, int height)
    {
        var ink = ToInk(rgb, width, height, out var inkFraction);
        if (inkFraction < 0.002 || inkFraction > 0.9)
            return new OrientationDiagnostics(0, 0, 0, 0, 0);

        var (rowCv, colCv) = ProfileCvs(ink, width, height);
        var flip = FlipScore(ink, width, height, out var bandCount, out var medianSpan);
        return new OrientationDiagnostics(rowCv, colCv, bandCount, medianSpan, flip);
    }

    // ------------------------------------------------------------------
    // Polarity

    /// <summary>
    /// Band asymmetry: positive when ink sits predominantly above each text band rather
    /// than below it.
    /// </summary>
    private static double FlipScore(byte[] ink, int width, int height) =>
        FlipScore(ink, width, height, out _, out _);

    /// <summary>
    /// Compares the ink just above and just below each text band, weighted by the band's own
    /// ink. The window on each side is the band's height, clipped to the gap to the
    /// neighbouring band; bands with a window under 2 rows are skipped.
    /// </summary>
    private static double FlipScore(byte[] ink, int width, int height, out int bandCount, out int medianSpan)
    {
        bandCount = 0;
        medianSpan = 0;
        var spans = new List<int>();

        var rows = new int[height];
        for (var py = 0; py < height; py++)
        {
            var rowOffset = py * width;
            for (var px = 0; px < width; px++)
                if (ink[rowOffset + px] != 0) rows[py]++;
        }

        double mean = 0;
        for (var i = 0; i < height; i++) mean += rows[i];
        mean /= height;

        var threshold = mean * BandThresholdFraction;

        // Runs of rows above the threshold, as [start, end], at least 3 rows tall.
        var bands = new List<(int start, int end)>();
        for (var py = 0; py < height;)
        {
            if (rows[py] <= threshold) { py++; continue; }
            var start = py;
            while (py < height && rows[py] > threshold) py++;
            var end = py - 1;
            // Runs shorter than 3 rows are ignored as noise rather than text bands.
            if (end - start + 1 >= 3) bands.Add((start, end));
        }

        var sum = 0.0;
        var weight = 0.0;
        var used = 0;
        for (var i = 0; i < bands.Count; i++)
        {
            var (start, end) = bands[i];
            var span = end - start + 1;
            var gapAbove = i == 0 ? start : start - bands[i - 1].end - 1;
            var gapBelow = i == bands.Count - 1 ? height - 1 - end : bands[i + 1].start - end - 1;
            // The window is the band height clipped to both gaps, e.g. a 12-row band with 5 rows
            // above and 20 below compares 5 rows on each side.
            var reach = Math.Min(span, Math.Min(gapAbove, gapBelow));
            if (reach < 2) continue;

            double a = 0, b = 0, ownRow = 0;
            for (var py = start - reach; py < start; py++) a += rows[py];
            for (var py = end + 1; py <= end + reach; py++) b += rows[py];
            for (var py = start; py <= end; py++) ownRow += rows[py];

            var total = a + b;
            if (total <= 0 || ownRow <= 0) continue;

            // Each band contributes a value in [-1, 1], weighted by its own ink so faint bands
            // count less; a band with ink only above gives +1.
            sum += (a - b) / total * ownRow;
            weight += ownRow;
            used++;
            spans.Add(span);
        }

        bandCount = used;
        if (spans.Count > 0)
        {
            spans.Sort();
            // Upper median: with an even count, the larger of the two middle spans is taken.
            medianSpan = spans[spans.Count / 2];
        }

        // Fewer than MinBandsForFlip usable bands reports 0 rather than a score from too little
        // evidence, though bandCount and medianSpan are still filled.
        if (used < MinBandsForFlip || weight <= 0) return 0;
        return sum / weight;
    }

    // ------------------------------------------------------------------

    private static T[] RotateQuadrant<T>(T[] src, int width, int height, int channels, int clockwiseDegrees)
    {
        var d = ((clockwiseDegrees % 360) + 360) % 360;
        // A zero turn returns the same array, not a copy.
        if (d == 0) return src;
        if (d is not (90 or 180 or 270))
            throw new ArgumentOutOfRangeException(nameof(clockwiseDegrees), d, "quadrant rotations only");

        var swap = d is 90 or 270;
        var w = swap ? height : width;
        var h = swap ? width : height;
        var dst = new T[src.Length];

        for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
        {
            int sx, sy;
            switch (d)
            {
                // Each output pixel pulls from its source, so every destination cell is written
                // exactly once and no gaps appear.
                case 90: sx = y; sy = height - 1 - x; break;
                case 180: sx = width - 1 - x; sy = height - 1 - y; break;
                default: sx = width - 1 - y; sy = x; break;
            }

            var from = (sy * width + sx) * channels;
            var to = (y * w + x) * channels;
            for (var c = 0; c < channels; c++) dst[to + c] = src[from + c];
        }

        return dst;
    }

    /// <summary>Nearest-neighbour rotation about the centre, output filled white.</summary>
    private static float[] RotateRgb(float[] rgb, int width, int height, double angleDeg)
    {
        var rad = angleDeg * Math.PI / 180.0;
        var cos = Math.Cos(rad);
        var sin = Math.Sin(rad);
        var cx = width / 2.0;
        var cy = height / 2.0;

        var dst = new float[rgb.Length];
        // Pixels whose source falls outside the page stay white.
        Array.Fill(dst, 255f);

        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var dx = x - cx;
            var dy = y - cy;
            // This is the inverse mapping from output back to source, which avoids holes that
            // forward mapping would leave.
            var sx = cx + dx * cos + dy * sin;
            var sy = cy - dx * sin + dy * cos;

            var x0 = (int)Math.Round(sx);
            var y0 = (int)Math.Round(sy);
            if ((uint)x0 >= (uint)width || (uint)y0 >= (uint)height) continue;

            var from = (y0 * width + x0) * 3;
            var to = (y * width + x) * 3;
            dst[to] = rgb[from];
            dst[to + 1] = rgb[from + 1];
            dst[to + 2] = rgb[from + 2];
        }

        return dst;
    }
}
