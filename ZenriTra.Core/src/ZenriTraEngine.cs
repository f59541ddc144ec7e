using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using ZenriTra.Core.Extraction;
using ZenriTra.Core.Ingestion;
using ZenriTra.Core.Templates;
using ZenriTra.Core.Validation;

namespace ZenriTra.Core;

/// <summary>Reads a document: find its form family, extract by template, validate, check the batch.</summary>
public sealed class ZenriTraEngine
{
    /// <summary>Regexes for whole-token anchor matching, compiled once per distinct anchor and reused.</summary>
    private static readonly ConcurrentDictionary<string, Regex> _anchorPatterns = new(StringComparer.Ordinal);

    private readonly ITextSource _textSource;
    private readonly IReadOnlyList<TemplatePack> _packs;
    private readonly IOcrEngine? _ocr;

    public ZenriTraEngine(
        ITextSource? textSource = null,
        IReadOnlyList<TemplatePack>? packs = null,
        IOcrEngine? ocr = null)
    {
        // PdfPig is the default text source when none is injected.
        _textSource = textSource ?? new PdfPigTextSource();
        _packs = packs ?? BundledPacks.All;
        // A null OCR engine means scans without a text layer return RF15 rather than being read.
        _ocr = ocr;
    }

    /// <summary>
    /// Whether a document that matches no registration-form template may fall back to a generic read.
    /// Off by default: a document that matches no template is saved unread and flagged rather than
    /// half-read with fields that look authoritative.
    /// </summary>
    public bool GenericTier { get; init; }

    /// <summary>Process one source document (PDF, TIFF, PNG, JPEG, or GIF): extract it and attach cross-document red flags.</summary>
    public DocumentResult Process(string pdfPath)
    {
        var kind = ImageFiles.Classify(pdfPath);
        // Image inputs start with no lines and a zero last argument, so they always take the OCR
        // branch below. A photo set's page count is the number of images it holds.
        var doc = ImageFiles.IsImageInput(kind)
            ? new SourceDocument(
                Path.GetFileName(pdfPath),
                kind == InputKind.PhotoSet ? PhotoSet.Read(pdfPath).Count : 1,
                ImageFiles.MediaType(kind),
                Array.Empty<TextLine>(),
                0)
            : _textSource.Read(pdfPath);

        DocumentResult result;
        if (doc.HasUsableTextLayer)
        {
            result = Read(doc, ExtractionTier.TemplateText, ExtractionRoute.Text);
        }
        else if (_ocr is not null)
        {
            IReadOnlyList<TextLine> lines;
            PhotoDecodeException? photoFailure = null;
            // Only PhotoDecodeException becomes an RF24 result. Any other OCR failure propagates,
            // and in a batch it becomes an ERR result.
            try { lines = _ocr.Recognize(pdfPath); }
            catch (PhotoDecodeException px) { lines = null!; photoFailure = px; }
            if (photoFailure is null)
            {
                result = Read(doc with { Lines = lines }, ExtractionTier.TemplateOcr, ExtractionRoute.Ocr);
            }
            else
            {
                result = new DocumentResult(
                    doc.SourceFile, null, ExtractionTier.TemplateOcr,
                    Array.Empty<ExtractedField>(),
                    new[] {
                        new RedFlag("RF24",
                            $"This device could not open the {ImageFiles.FormatName(photoFailure.Kind)} photo {photoFailure.FileName}, " +
                            "so nothing was read. Save the photo as JPG or PNG and add it again, or enter this document by hand.")
                    },
                    Array.Empty<PaymentRow>(),
                    ExtractionRoute.Ocr);
            }
        }
        else
            result = new DocumentResult(
                doc.SourceFile, null, ExtractionTier.TemplateOcr,
                Array.Empty<ExtractedField>(),
                new[] { new RedFlag("RF15",
                    "This document carries no usable text layer and no scan engine was available, so nothing was read. Install or enable the scan engine, or enter this document by hand.") },
                Array.Empty<PaymentRow>(),
                ExtractionRoute.Ocr);

        var docFlags = RedFlags.ForDocument(result);
        // Document-level flags are added after the route's own flags, so RF24, RF15 and RF10 come
        // first.
        result = result with { RedFlags = result.RedFlags.Concat(docFlags).ToArray() };
        return result;
    }

    /// <summary>Process many source documents, then flag doubled parcel numbers across the batch.</summary>
    /// <remarks>
    /// Much of what arrives is not a registration form at all — exchange policies, surrender notices.
    /// One such file must never take the whole batch down with it: the failure is recorded
    /// on that document and the rest are still read.
    /// </remarks>
    public IReadOnlyList<DocumentResult> ProcessBatch(IEnumerable<string> pdfPaths)
    {
        var results = new List<DocumentResult>();
        foreach (var pdfPath in pdfPaths)
        {
            // Catching every exception keeps one bad file from stopping the batch. The ERR result
            // gives no family or fields, so it still appears in the duplicate check below.
            try { results.Add(Process(pdfPath)); }
            catch (Exception ex)
            {
                results.Add(new DocumentResult(
                    Path.GetFileName(pdfPath), null, ExtractionTier.TemplateText,
                    Array.Empty<ExtractedField>(),
                    new[] { new RedFlag("ERR",
                        $"Processing failed: {ex.GetType().Name}: {ex.Message}") },
                    Array.Empty<PaymentRow>(),
                    ExtractionRoute.Text));
            }
        }
        // Duplicates are found only after every file is read, because a doubled parcel needs the
        // whole batch. The lookup is by file name, so two inputs with the same file name share one
        // entry.
        var dupFlags = RedFlags.DuplicatesInBatch(results);
        for (var i = 0; i < results.Count; i++)
        {
            if (dupFlags.TryGetValue(results[i].SourceFile, out var dup))
                results[i] = results[i] with { RedFlags = results[i].RedFlags.Append(dup).ToArray() };
        }
        return results;
    }

    private DocumentResult Read(SourceDocument doc, ExtractionTier tier, ExtractionRoute route)
    {
        var ranked = RankPacks(doc);
        if (ranked.Count == 0)
            return Degrade(doc, default, route) with { Route = route };

        // A pack is most clearly "the right form" when almost all of its anchors are present.
        foreach (var match in ranked.Where(c => c.IsUsable))
        {
            var result = new TemplateExtractor(match.Pack).Extract(doc, tier);
            if (FillsTheForm(result, match))
            {
                var (resolved, effective) = ResolveBundle(doc, tier, result, match);
                FieldPageDebug(resolved, effective);
                // The thin-read check is given the returned match, which after a bundle merge is
                // the registration record's pack.
                return ThinRead(resolved, effective) with { Route = route };
            }
        }

        // The strongest pack matched some anchors but its fields did not fill from this text — most
        // often a form version or jurisdiction variant the template was not written for. Name the pack
        // the matched anchors point at in the flag, but make the low read explicit rather than presenting
        // blank fields as a confident green.
        var best = ranked[0];
        // The best pack is extracted again only to report its counts in the flag. If no usable
        // pack filled, this is either a pack that failed the fill floor or one with too few
        // anchors.
        var (filled, floor) = FillCounts(new TemplateExtractor(best.Pack).Extract(doc, tier), best);
        // Check IsUsable before the counts: a pack with too few anchors is reported by its anchor
        // shortfall, not by a field count.
        if (!best.IsUsable)
            return Degrade(doc, best, route) with { Route = route };  // too few anchors matched to name it
        return Degrade(doc, best, route, filled, floor) with { Route = route };
    }

    /// <summary>
    /// Completes the read of a file that carries two records together, such as a deed and its
    /// instrument handed in as one PDF.
    ///
    /// The pages this file's first read drew no field from are read again on their own. The joined read
    /// is taken only when those pages fill a form of their own whose role is known and differs from the
    /// first record's; otherwise the first read stands. The two reads are merged with the registration
    /// record first, and that record's pack names the result.
    /// </summary>
    private (DocumentResult Result, PackMatch Match) ResolveBundle(
        SourceDocument doc, ExtractionTier tier, DocumentResult nearSide, PackMatch nearMatch)
    {
        var nearPages = nearSide.Fields
            .Where(f => f.Value is not null && f.Provenance is not null)
            .Select(f => f.Provenance!.Page)
            .ToHashSet();
        // If no field recorded a page, the pages that fed the first read are unknown, so no split
        // is attempted.
        if (nearPages.Count == 0)
            return (nearSide, nearMatch);

        var otherPages = doc.Lines.Select(l => l.Page).Distinct().Where(p => !nearPages.Contains(p)).ToHashSet();
        // The first read already drew from every page, so nothing is left for a second record.
        if (otherPages.Count == 0)
            return (nearSide, nearMatch);

        var other = doc with { Lines = doc.Lines.Where(l => otherPages.Contains(l.Page)).ToArray() };
        PackMatch? farMatch = null;
        DocumentResult? far = null;
        foreach (var candidate in RankPacks(other).Where(c => c.IsUsable))
        {
            var result = new TemplateExtractor(candidate.Pack).Extract(other, tier);
            if (FillsTheForm(result, candidate)) { farMatch = candidate; far = result; break; }
        }
        if (far is null || farMatch is null)
            return (nearSide, nearMatch);

        var nearRole = nearMatch.Pack.Role;
        var farRole = farMatch.Value.Pack.Role;
        // Two reads of the same role, or either with an unknown role, stay as the first read. Only
        // a pair of differing known roles is merged.
        if (nearRole == DocumentRole.Unknown || farRole == DocumentRole.Unknown || nearRole == farRole)
            return (nearSide, nearMatch);

        var farPages = far.Fields
            .Where(f => f.Value is not null && f.Provenance is not null)
            .Select(f => f.Provenance!.Page)
            .ToHashSet();

        // The registration record is taken first, and its pack is the one returned.
        var registrationFirst = nearRole == DocumentRole.RegistrationRecord;
        var registration = registrationFirst ? nearSide : far;
        var instrument = registrationFirst ? far : nearSide;
        // Page lists are passed sorted ascending so the merge sees them in document order.
        IReadOnlyList<int> registrationPages = [.. (registrationFirst ? nearPages : farPages).Order()];
        IReadOnlyList<int> instrumentPages = [.. (registrationFirst ? farPages : nearPages).Order()];
        var registrationMatch = registrationFirst ? nearMatch : farMatch.Value;

        // Pages that neither record drew a field from.
        IReadOnlyList<int> unclaimed = [.. otherPages.Where(p => !farPages.Contains(p)).Order()];

        var merged = BundleMerge.Union(registration, instrument, registrationPages, instrumentPages, unclaimed);
        return (merged, registrationMatch);
    }

    /// <summary>Every pack with the number of its identifying anchors present in the document, most first, ties kept in pack order.</summary>
    private List<PackMatch> RankPacks(SourceDocument doc)
    {
        // Rows are joined with spaces, so an anchor can match across a row break but never across
        // two glued words.
        var normalized = string.Join(" ", TextRow.Build(doc.Lines).Select(r => r.Text));
        var ranked = _packs
            .Select(pack =>
            {
                var anchors = pack.IdentifyingAnchors ?? Array.Empty<string>();
                // Score by WHOLE-TOKEN anchor presence, not substring. Real forms share vocabulary, and a
                // bare 'Contains' reads an anchor embedded in a longer word as present, scoring foreign
                // forms as this pack. Whole-token matching counts an anchor only where it stands on its own.
                return new PackMatch(pack,
                    anchors.Count(a => WholeToken(normalized, a)),
                    anchors.Count);
            })
            .OrderByDescending(m => m.Matched)
            .ToList();
        if (Environment.GetEnvironmentVariable("ZENRITRA_ANCHOR_DEBUG") is "1" && ranked.Count > 0)
            Console.Error.WriteLine(
                $"[anchors] {doc.SourceFile,-46} " +
                string.Join("  ", ranked.Select(m =>
                {
                    // ~sub marks an anchor that only matched by substring — a whole-token miss — so a
                    // thin family can be seen to have been saved by embedded matching.
                    var present = (m.Pack.IdentifyingAnchors ?? Array.Empty<string>()).Where(a => normalized.Contains(a, StringComparison.OrdinalIgnoreCase))
                        .Select(a => WholeToken(normalized, a) ? a : a + "~sub").ToList();
                    var whole = present.Count(h => !h.EndsWith("~sub", StringComparison.Ordinal));
                    return $"{m.Pack.Family}={m.Matched}/{m.Total} tok={whole}[{string.Join("|", present)}]";
                })));
        return ranked;
    }

    private static void FieldPageDebug(DocumentResult result, PackMatch match)
    {
        if (Environment.GetEnvironmentVariable("ZENRITRA_FIELD_PAGES") is not "1")
            return;
        var filled = result.Fields.Where(f => f.Value is not null).ToList();
        Console.Error.WriteLine(
            $"[pages] {result.SourceFile,-46} {result.FormFamily ?? match.Pack.Family}  " +
            string.Join(" ", filled.Select(f => $"{f.Name}=p{f.Provenance?.Page.ToString() ?? "?"}")));
    }

    /// <summary>True when the anchor appears on its own, not embedded in a longer word.</summary>
    private static bool WholeToken(string text, string anchor)
        => AnchorPattern(anchor).IsMatch(text);

    private static Regex AnchorPattern(string anchor)
        => _anchorPatterns.GetOrAdd(anchor, static a =>
            new Regex("(?<!\\w)" + Regex.Escape(a) + "(?!\\w)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));

    private static DocumentResult ThinRead(DocumentResult result, PackMatch match)
    {
        var (filled, _) = FillCounts(result, match);
        var total = match.Pack.Fields?.Count ?? 0;
        // Below half of a pack's declared fields is a thin read: it is kept, but flagged.
        if (total == 0 || filled * 2 >= total)
            return result;

        return result with
        {
            RedFlags = result.RedFlags.Append(new RedFlag("RF22",
                $"The '{match.Pack.Family}' pack matched {match.Matched} of {match.Total} identifying anchors and was " +
                $"used, but only {filled} of the {total} fields it declares were filled — a minority of the form. " +
                "The family is named on the strength of its anchors, not on a full read; check the blank fields against the document before relying on this row.")).ToArray()
        };
    }

    /// <summary>
    /// True when the document filled at least a quarter of the fields the pack declares, and never fewer
    /// than two — enough to take it as a document of that form.
    /// </summary>
    private static bool FillsTheForm(DocumentResult result, PackMatch match)
    {
        var (filled, floor) = FillCounts(result, match);
        return filled >= floor;
    }

    private static (int Filled, int Floor) FillCounts(DocumentResult result, PackMatch match)
    {
        var declared = match.Pack.Fields;
        // A pack that declares no fields returns (0, 0), so FillsTheForm is true for it (0 >= 0).
        if (declared is not { Count: > 0 })
            return (0, 0);

        var names = declared.Select(f => f.Name).ToHashSet();
        // Only fields the pack declares count as filled, and whitespace-only values count as
        // blank.
        var filled = result.Fields.Count(f => names.Contains(f.Name) && !string.IsNullOrWhiteSpace(f.Value));
        // The floor is a quarter of the declared fields rounded up, but never below 2. For
        // example, 12 fields give 3, 5 fields give 2, and 1 field gives 2, so a one-field pack can
        // never fill.
        return (filled, Math.Max(2, (int)Math.Ceiling(declared.Count * 0.25)));
    }

    private DocumentResult Degrade(SourceDocument doc, PackMatch match, ExtractionRoute route, int? filled = null, int? floor = null)
    {
        var cause = filled is not null
            ? $"pack '{match.Pack.Family}' matched {match.Matched} of {match.Total} identifying anchors but then read " +
              $"only {filled} field(s), below the {floor} this pack needs before its form family is claimed"
            : match.Total == 0
                ? "no template packs are loaded"
                : $"closest pack '{match.Pack.Family}' matched only {match.Matched} of {match.Total} identifying anchors";
        return new DocumentResult(
            doc.SourceFile, null, ExtractionTier.Generic, Array.Empty<ExtractedField>(),
            new[] { new RedFlag("RF10",
                "No template matched this document (" + cause + "), so it was not read as a registration form. " +
                "Generic extraction is not available in this build; the document needs manual entry.") },
            Array.Empty<PaymentRow>(), route);
    }

    /// <summary>
    /// Anchor score for one pack. A default instance has a null Pack and Total 0, so code that
    /// names the pack must first check Total or the filled count.
    /// </summary>
    private readonly record struct PackMatch(TemplatePack Pack, int Matched, int Total)
    {
        public int Missing => Total - Matched;

        /// <summary>At most one anchor short — the document unmistakably is this form.</summary>
        public bool IsUsable => Total == 0 || Missing < 2;
    }
}
