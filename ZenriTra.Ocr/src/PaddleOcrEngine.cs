using ZenriTra.Core;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace ZenriTra.Ocr;

/// <summary>
/// OCR for scans and photos, using PaddleOCR models run through ONNX Runtime.
///
/// `det_v3` finds the text regions. Each region is then read by two recognisers:
/// `rec_en_v5` for Latin script and `rec_ar_v3` for Arabic script. The reading with the
/// higher mean confidence is kept.
///
/// A vertical page is read in both rotations, and the rotation with the higher total
/// confidence wins.
/// </summary>
public sealed class PaddleOcrEngine : IOcrEngine, IDisposable
{
    public string Name => "paddle-classic";

    private readonly InferenceSession _det;
    private readonly (InferenceSession Session, string[] Dict, int Height)[] _recs;

    /// <param name="singleThreaded">
    /// Runs each session with one intra-op thread and one inter-op thread, in sequential
    /// mode. This suits many processes running side by side. The default is false.
    /// </param>
    public PaddleOcrEngine(string modelsDir, bool singleThreaded = false)
    {
        // The sessions are built by the end of the constructor, so the options are released there.
        using var opts = new SessionOptions();
        if (singleThreaded)
        {
            opts.IntraOpNumThreads = 1;
            opts.InterOpNumThreads = 1;
            opts.ExecutionMode = ExecutionMode.ORT_SEQUENTIAL;
        }

        _det = new InferenceSession(Path.Combine(modelsDir, "det_v3.onnx"), opts);
        // In each recogniser's dict, the CTC blank sits at index 0 and a space sits at the end.
        _recs =
        [
            Load(opts, Path.Combine(modelsDir, "rec_en_v5.onnx"), Path.Combine(modelsDir, "dict_en.txt")),
            Load(opts, Path.Combine(modelsDir, "rec_ar_v3.onnx"), Path.Combine(modelsDir, "dict_ar.txt")),
        ];
    }

    private static (InferenceSession Session, string[] Dict, int Height) Load(
        SessionOptions opts, string model, string dict)
    {
        var session = new InferenceSession(model, opts);
        int h = session.InputMetadata.First().Value.Dimensions[2];
        // Dimension 2 of the NCHW input is the height. A dynamic dimension reports a non-positive
        // value, so 48 is used then.
        return (session, LoadDict(dict), h > 0 ? h : 48);
    }

    private static string[] LoadDict(string path)
    {
        string[] chars = File.ReadAllLines(path);
        // Layout: index 0 is the blank, then the file's lines in order, then a trailing space. The
        // length is the line count plus 2.
        var dict = new string[chars.Length + 2];
        dict[0] = ""; // blank
        for (int i = 0; i < chars.Length; i++)
            dict[i + 1] = chars[i];
        dict[dict.Length - 1] = " ";
        return dict;
    }

    // Set to watch the per-page orientation vote (ZENRITRA_ORIENT_DEBUG=1).
    private static readonly bool OrientDebug =
        Environment.GetEnvironmentVariable("ZENRITRA_ORIENT_DEBUG") == "1";

    public IReadOnlyList<TextLine> Recognize(string pdfPath)
    {
        var lines = new List<TextLine>();

        foreach (RasterPage raw in PageRasterizer.RenderRaw(pdfPath, PageRasterizer.OcrScale))
        {
            // A vertical page is read in both rotations, and the one with the higher total
            // confidence is kept. Its boxes stay in the upright frame.
            if (Preprocessing.DetectAxis(raw.Rgb, raw.Width, raw.Height) == PageAxis.Vertical)
            {
                var best = new List<(Box, string, double)>();
                PageOrientation bestOrientation = PageOrientation.Clockwise90;
                double bestConf = -1;
                var considered = new List<(PageOrientation, int, double)>();
                foreach (PageOrientation content in new[] { PageOrientation.Clockwise90, PageOrientation.Clockwise270 })
                {
                    // Each rotation gets the full detect -> recognize pass.
                    var rows = ReadPage(PageRasterizer.AsOrientation(raw, content));
                    double conf = rows.Sum(r => r.Conf);
                    considered.Add((content, rows.Count, conf));
                    // bestConf starts at -1, so the first rotation wins even with no lines. The
                    // comparison is strict, so a tie keeps Clockwise90, which is tried first.
                    if (conf > bestConf)
                    {
                        bestConf = conf;
                        best = rows;
                        bestOrientation = content;
                    }
                }
                if (OrientDebug)
                {
                    Console.Error.WriteLine($"[orient] p{raw.PageNumber} vertical; "
                        + string.Join("  ", considered.Select(s => $"{(int)s.Item1}: {s.Item2} lines conf {s.Item3:F1}"))
                        + $"  -> chose {(int)bestOrientation}");
                }
                // The boxes stay in the upright frame, where a row reads left to right as the
                // template extractor needs it; a quarter turn swaps the sides, so that frame's
                // height is raw.Width. Scale 4.2 must match the OcrScale the pages were rendered at.
                foreach (var (box, text, conf) in best)
                    Emit(lines, raw.PageNumber, box, text, conf, raw.Width, PageRasterizer.OcrScale);
                continue;
            }

            var page = PageRasterizer.Preprocess(raw);
            // The boxes are in the preprocessed page's frame. Only that frame's height is
            // needed for the top-left -> bottom-left flip.
            foreach (var (box, text, conf) in ReadPage(page))
                Emit(lines, raw.PageNumber, box, text, conf, page.Height, PageRasterizer.OcrScale);
        }

        return lines;
    }

    // detect -> recognize -> keep the regions that read to something.
    private List<(Box Box, string Text, double Conf)> ReadPage(RasterPage page)
    {
        var kept = new List<(Box Box, string Text, double Conf)>();
        foreach (Box box in Detect(page))
        {
            var (text, conf) = Recognize(page, box);
            // A region whose decode is all blanks, or only spaces, reads to empty and is dropped.
            if (text.Length > 0)
                kept.Add((box, text, conf));
        }
        return kept;
    }

    private static void Emit(
        List<TextLine> lines, int pageNumber, Box box, string text, double conf, int frameHeight, double scale)
    {
        // Raster pixels -> PDF points, flipping Y (raster origin top-left, PDF bottom-left).
        var (bx, by, bw, bh) = PageRasterizer.RasterBoxToPoints(box.X, box.Y, box.W, box.H, frameHeight, scale);
        lines.Add(new TextLine(pageNumber, bx, by, bw, bh, text, conf));
    }

    // ---- detector (PP-OCR DB) ----
    private readonly record struct Box(double X, double Y, double W, double H);

    private List<Box> Detect(RasterPage page)
    {
        int w = page.Width, h = page.Height;
        float[] rgb = page.Rgb;

        // Downscale so the longer side is <= 960, snapped to a multiple of 32.
        double ratio = Math.Min(1.0, 960.0 / Math.Max(w, h));
        // For example, a 2480x3508 page gives ratio ≈ 0.2737, so tw = round(678.7/32)*32 = 672 and
        // th = 960. Each side is at least 32.
        int tw = Math.Max(32, (int)Math.Round(w * ratio / 32) * 32);
        int th = Math.Max(32, (int)Math.Round(h * ratio / 32) * 32);

        var mean = new[] { 0.485f, 0.456f, 0.406f };
        var std = new[] { 0.229f, 0.224f, 0.225f };
        var tensor = new DenseTensor<float>([1, 3, th, tw]);
        for (int y = 0; y < th; y++)
        {
            // Nearest-neighbour sampling, clamped to the last source row.
            int sy = Math.Min(h - 1, (int)(y * (double)h / th));
            for (int x = 0; x < tw; x++)
            {
                int sx = Math.Min(w - 1, (int)(x * (double)w / tw));
                int si = (sy * w + sx) * 3;
                for (int c = 0; c < 3; c++)
                    tensor[0, c, y, x] = (rgb[si + c] / 255f - mean[c]) / std[c];
            }
        }

        using var outputs = _det.Run([NamedOnnxValue.CreateFromTensor(_det.InputMetadata.Keys.First(), tensor)]);
        var prob = outputs.First().AsTensor<float>(); // [1,1,th,tw]

        const float thresh = 0.3f;
        var bin = new bool[th * tw];
        for (int y = 0; y < th; y++)
            for (int x = 0; x < tw; x++)
                bin[y * tw + x] = prob[0, 0, y, x] > thresh;

        // Connected components (4-connectivity flood fill).
        var visited = new bool[th * tw];
        var boxes = new List<Box>();
        var stack = new Stack<int>();
        for (int start = 0; start < bin.Length; start++)
        {
            if (!bin[start] || visited[start]) continue;
            int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1, area = 0;
            // Pixels are marked visited when pushed, so each one enters the stack at most once.
            stack.Push(start); visited[start] = true;
            while (stack.Count > 0)
            {
                int idx = stack.Pop();
                area++;
                int y = idx / tw, x = idx % tw;
                if (x < minX) minX = x; if (x > maxX) maxX = x;
                if (y < minY) minY = y; if (y > maxY) maxY = y;
                // 4-connectivity
                if (x > 0 && bin[idx - 1] && !visited[idx - 1]) { visited[idx - 1] = true; stack.Push(idx - 1); }
                if (x < tw - 1 && bin[idx + 1] && !visited[idx + 1]) { visited[idx + 1] = true; stack.Push(idx + 1); }
                if (y > 0 && bin[idx - tw] && !visited[idx - tw]) { visited[idx - tw] = true; stack.Push(idx - tw); }
                if (y < th - 1 && bin[idx + tw] && !visited[idx + tw]) { visited[idx + tw] = true; stack.Push(idx + tw); }
            }

            int ww = maxX - minX + 1, hh = maxY - minY + 1;
            // Drops specks narrower or shorter than 3 pixels, or with fewer than 10 pixels.
            if (ww < 3 || hh < 3 || area < 10) continue;

            // Unclip: grow the box on every side by (box area * 1.7 / box perimeter), then
            // scale it back to page pixels.
            double distance = ww * (double)hh * 1.7 / (2.0 * (ww + hh));
            double bx = (minX - distance) / tw * w, by = (minY - distance) / th * h;
            double bw = (ww + 2 * distance) / tw * w, bh = (hh + 2 * distance) / th * h;
            boxes.Add(new Box(
                Math.Max(0, bx), Math.Max(0, by),
                Math.Min(w - Math.Max(0, bx), bw), Math.Min(h - Math.Max(0, by), bh)));
        }
        // Reading order is by box top, then by left edge. Boxes on one line with slightly
        // different tops can sort out of left-to-right order.
        return [.. boxes.OrderBy(b => b.Y).ThenBy(b => b.X)];
    }

    // ---- recogniser (CTC) ----
    /// <summary>Reads the crop with every recogniser and keeps the highest-confidence reading.</summary>
    private (string Text, double Conf) Recognize(RasterPage page, Box box)
    {
        int w = page.Width, h = page.Height;
        float[] rgb = page.Rgb;

        string best = "";
        double bestConf = -1;

        foreach (var (rec, dict, recH) in _recs)
        {
            int x0 = (int)box.X, y0 = (int)box.Y;
            int cw = Math.Max(1, (int)box.W), ch = Math.Max(1, (int)box.H);
            // Keeps the crop's aspect ratio at the recogniser height, clamped to 16..1536. For
            // example, a 300x60 crop at height 48 gives 240.
            int recW = Math.Min(1536, Math.Max(16, (int)Math.Round(cw * recH / (double)ch)));

            var tensor = new DenseTensor<float>([1, 3, recH, recW]);
            for (int y = 0; y < recH; y++)
            {
                // Nearest-neighbour sampling inside the crop, clamped to both the crop and the
                // page edges.
                int sy = Math.Min(h - 1, y0 + Math.Min(ch - 1, (int)(y * (double)ch / recH)));
                for (int x = 0; x < recW; x++)
                {
                    int sx = Math.Min(w - 1, x0 + Math.Min(cw - 1, (int)(x * (double)cw / recW)));
                    int si = (sy * w + sx) * 3;
                    for (int c = 0; c < 3; c++)
                        tensor[0, c, y, x] = rgb[si + c] / 127.5f - 1f;
                }
            }

            using var outputs = rec.Run([NamedOnnxValue.CreateFromTensor(rec.InputMetadata.Keys.First(), tensor)]);
            var logits = outputs.First().AsTensor<float>(); // [1, T, C]

            int T = logits.Dimensions[1];
            int numClasses = logits.Dimensions[2];
            var sb = new System.Text.StringBuilder();
            double confSum = 0; int confN = 0;
            int prev = 0;
            for (int t = 0; t < T; t++)
            {
                int best_c = 0;
                float best_v = float.MinValue;
                for (int c = 0; c < numClasses; c++)
                {
                    float v = logits[0, t, c];
                    if (v > best_v) { best_v = v; best_c = c; }
                }
                // Greedy CTC decode: skip the blank class 0 and any class equal to the previous
                // step's class. Because prev is also set on blanks, a repeated character separated
                // by a blank is emitted twice. Only emitted steps count toward confidence.
                if (best_c != 0 && best_c != prev)
                {
                    if (best_c < dict.Length)
                        sb.Append(dict[best_c]);
                    // Confidence is the mean of the winning raw output values, so it is only
                    // comparable between recognisers whose outputs share a scale.
                    confSum += best_v;
                    confN++;
                }
                prev = best_c;
            }

            double conf = confN > 0 ? confSum / confN : 0;
            // The comparison is strict, so on a tie the earlier recogniser in _recs (English) is
            // kept. bestConf starts at -1, so the first recogniser always sets best.
            if (conf > bestConf)
            {
                bestConf = conf;
                best = sb.ToString().Trim();
            }
        }

        return (best, bestConf);
    }

    public void Dispose()
    {
        _det.Dispose();
        // Each recogniser owns its own session, so each is disposed here.
        foreach (var (session, _, _) in _recs) session.Dispose();
    }
}
