using System.Text.RegularExpressions;
using ZenriTra.Core.Normalization;
using ZenriTra.Core.Templates;

namespace ZenriTra.Core.Extraction;

/// <summary>
/// Reads declared fields against a selected <see cref="TemplatePack"/>.
///
/// Reference pack: <c>contracts/dependency-lease/v1</c>.
///
/// The extractor enumerates a pack's declared fields and reads each one from
/// the ordered rows of the page class its evidence came from. It knows nothing
/// about which labels exist.
/// </summary>
public sealed class TemplateExtractor : IFieldExtractor
{
    private readonly TemplatePack _pack;

    public TemplateExtractor(TemplatePack pack)
    {
        _pack = pack;
    }

    public DocumentResult Extract(SourceDocument document, ExtractionTier tier)
    {
        var family = ArabicText.FamilyOf(document.Producer, document.Lines.Select(l => l.Text));
        var rows = TextRow.Build(document.Lines);
        var fields = new List<ExtractedField>();

        // --- A run can join two records into one reading ------------------
        // A form can continue on a second page headed by the same parties.
        // The fence is therefore applied to every declared field, identity and
        // money alike, because a money field copied across a record boundary is
        // exactly as wrong as a joined party name.
        fields.AddRange(ReadDeclaredFields(rows, tier, family));
        // Maps each field read with a value to the page of its hit. Fields left empty carry no
        // page, so they cannot make the reading look like two records.
        var declaredFirst = fields.Where(f => f.Value is not null && f.Provenance is not null)
                                  .ToDictionary(f => f.Name, f => f.Provenance!.Page);
        // A null extent means every hit sat inside one record, and the first reading stands
        // unchanged.
        var extent = RecordExtent.Decide(declaredFirst);
        RedFlag? fenceFlag = null;
        if (extent is not null)
        {
            var kept = extent.KeptPages.ToHashSet();
            // The whole reading is discarded and redone on the kept pages only. Filtering the old
            // fields would keep section ranges located on excluded pages, and a field whose hit
            // was fenced would lose its value instead of being read again from a kept row. The
            // currency and both schedules below read the kept pages only as well.
            fields.Clear();
            rows = rows.Where(r => kept.Contains(r.Page)).ToList();
            fields.AddRange(ReadDeclaredFields(rows, tier, family));
            fenceFlag = new RedFlag(
                "RF23",
                $"Fields were read from more than one record in this file; pages {string.Join(", ", extent.ExcludedPages)} were excluded as a separate document. " +
                $"Read there and now refused: {string.Join(", ", extent.FieldsOutsideExtent)}",
                extent.FieldsOutsideExtent.FirstOrDefault());
        }

        // Currency is derived after the fence, so it sees only the fields of the kept record.
        var currency = DeriveCurrency(fields, rows, tier);
        fields.Add(currency);

        // --- Schedule table -----------------------------------------------
        // The printed payment schedule is described by the pack, not by the
        // layout.
        var payments = (IReadOnlyList<PaymentRow>)Array.Empty<PaymentRow>();
        if (_pack.Schedule is not null)
        {
            var read = ScheduleExtractor.Read(_pack.Schedule, rows, tier);
            if (read is not null)
            {
                payments = read.Payments;
                // The schedule's currency is a fallback only. A code found on a money field or
                // beside its label always wins.
                if (currency.Value is null)
                {
                    var inferred = read.Payments.FirstOrDefault()?.Currency;
                    if (inferred is not null)
                    {
                        fields.Remove(currency);
                        // The provenance of the empty currency field is kept, and it is null
                        // there. The inferred value therefore points at no row.
                        fields.Add(currency with { Value = inferred, RawText = inferred });
                    }
                }

                // Grand totals, read from the printed cells.
                foreach (var (name, value) in new (string Name, string? Value)[]
                         {
                             ("schedule_grand_amount", read.GrandAmount),
                             ("schedule_grand_vat", read.GrandVat),
                             ("schedule_grand_total", read.GrandTotal),
                         })
                {
                    if (value is null) continue;
                    // Printed totals keep their cell text as raw and rate High. Totals that were
                    // not printed keep no raw text and rate Low, so consumers can tell a read
                    // figure from a worked one.
                    fields.Add(read.TotalsWerePrinted
                        ? new ExtractedField(name, value, value, Confidence.High, null, tier)
                        : new ExtractedField(name, value, null, Confidence.Low, null, tier));
                }
            }
        }

        // rent-schedule: the year-by-year rent, with each year's Gregorian span.
        if (_pack.RentSchedule is not null)
        {
            var read = RentScheduleExtractor.Read(_pack.RentSchedule, rows);
            if (read is not null)
            {
                payments = RentScheduleExtractor.ApplyPeriods(payments, read);

                // annual_rent is the declared first-year figure. Where the cover
                // table did not print it but the schedule did, that figure is
                // recorded; a figure already read is kept.
                var (rent, rentRaw) = RentScheduleExtractor.AnnualRent(read);
                if (rent is not null)
                {
                    // ReadDeclaredFields always emits a placeholder for every declared field. The
                    // empty annual_rent is therefore replaced rather than doubled.
                    var existing = fields.FirstOrDefault(f => f.Name == "annual_rent");
                    if (existing?.Value is null)
                    {
                        if (existing is not null) fields.Remove(existing);
                        fields.Add(new ExtractedField("annual_rent", rent, rentRaw, Confidence.High, null, tier));
                    }
                }
                fields.Add(new ExtractedField("annual_rent_basis", read.Basis.ToString().ToLowerInvariant(), null, Confidence.High, null, tier));

                var printedTotal = read.PrintedTotal;
                if (printedTotal is not null)
                    fields.Add(new ExtractedField("rent_schedule_total", printedTotal, printedTotal, Confidence.High, null, tier));
                var yearsTotal = read.YearsTotal;
                if (yearsTotal is not null)
                    fields.Add(new ExtractedField(
                        "rent_schedule_years_total", yearsTotal, null, Confidence.Low, null, tier));

                // The extracted Gregorian span of every year. Recorded as a
                // field so a calibration writer can compare it with the source
                // packet's label_covered_from / label_covered_to; grading a
                // span against the packet is not this component's job.
                var spans = read.Years
                    .Where(y => y.PeriodLabel is not null && y.CoveredFrom is not null && y.CoveredTo is not null)
                    .Where(y => !y.PeriodLabel!.Contains(';') && !y.PeriodLabel!.Contains('|'))
                    .Select(y => $"{y.PeriodLabel}|{y.CoveredFrom}|{y.CoveredTo}")
                    .ToList();
                if (spans.Count > 0)
                    fields.Add(new ExtractedField(
                        "rent_schedule_year_spans", string.Join(";", spans), null, Confidence.High, null, tier));
            }
        }

        // Runs after both schedule readers, so periods still missing after ApplyPeriods are filled
        // against the final end_date. That includes a date that survived the fence.
        payments = DerivedPeriods.Fill(payments, fields.FirstOrDefault(f => f.Name == "end_date")?.Value);

        // Every field is stamped, including currency, schedule totals and spans added after the
        // declared read.
        for (var i = 0; i < fields.Count; i++)
            fields[i] = fields[i] with { SourceFamily = _pack.Family };

        return new DocumentResult(
            document.SourceFile, _pack.Family, tier, fields,
            fenceFlag is null ? Array.Empty<RedFlag>() : [fenceFlag],
            payments, ExtractionRoute.Text);
    }

    /// <summary>A label word a row reader failed to take from under a label
    /// must never come back as the label's value: an empty
    /// short annex column read a ring-checkbox caption as the lessor's type at
    /// 0.90.</summary>
    private HashSet<string>? _labelWords;
    private bool IsLabelWord(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Built lazily once per extractor, from the trimmed labels of every field in the pack. For
        // example, "Type:" and "Type" both fold to "Type", and the comparison ignores case.
        _labelWords ??= _pack.Fields
            .SelectMany(f => f.Labels)
            .Select(l => l.Trim().Trim(':').Trim())
            .Where(l => l.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return _labelWords.Contains(value.Trim().Trim(':').Trim());
    }

    /// <summary>Words that mark running text rather than a field value: the
    /// sentence case a property description begins with. After a line-wrap
    /// ate the punctuation the colon check alone cannot tell the two apart.
    /// The premises were read as seven words of
    /// schedule prose.</summary>
    private static readonly HashSet<string> FunctionWords = new(StringComparer.Ordinal)
    {
        "the", "and", "of", "by", "to", "as", "which", "shall", "hereinafter", "referred",
    };

    /// <summary>True when <paramref name="value"/> reads as prose rather than a
    /// value: it opens in sentence case and carries a function word the way
    /// property descriptions do. The 'ALL THAT' sub-area units are upper case
    /// and pass.</summary>
    public static bool IsProseFragment(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var v = value.TrimStart();
        // Only a lowercase ASCII first letter counts as sentence case. A capitalised or non-Latin
        // opening is never treated as prose, whatever words follow.
        if (!char.IsAsciiLetterLower(v[0])) return false;
        return v.Split([' ', '(', ')', ','], StringSplitOptions.RemoveEmptyEntries)
                .Any(FunctionWords.Contains);
    }

    /// <summary>
    /// True for any character at or above U+0370, i.e. beyond the Latin
    /// ranges. A checkbox ring glyph is not Latin ordinary text; treating it
    /// as such let a row reader cross a section break and take the next
    /// section's heading as an empty column's value.
    /// </summary>
    internal static bool IsNonLatin(char ch) => ch >= '\u0370';

    #region Declared fields

    /// <summary>Reads every declared field against a row set: the section
    /// scopes are charged against this set too, so fenced rows never count as
    /// section evidence.</summary>
    private List<ExtractedField> ReadDeclaredFields(List<TextRow> rows, ExtractionTier tier, ProducerFamily family)
    {
        var result = new List<ExtractedField>();
        var sections = ComputeSections(rows);

        foreach (var spec in _pack.Fields)
        {
            List<TextRow>? scoped = null;

            if (spec.Section is not null && sections.TryGetValue(spec.Section, out var range))
            {
                // A section whose heading was not found yields no range. The field is then read
                // against all rows, not against none.
                scoped = rows.Where(r => InSection(r, range)).ToList();
            }

            var hit = FindField(spec, scoped ?? rows, tier, family);
            result.Add(hit ?? new ExtractedField(spec.Name, null, null, Confidence.Low, null, tier));
        }

        return result;
    }

    /// <summary>For each named section, find its heading and the page/row at
    /// which the NEXT declared section begins. A field scoped to a section is
    /// only read between those two anchors — the grounding every later
    /// component depends on.</summary>
    private Dictionary<string, SectionRange> ComputeSections(List<TextRow> rows)
    {
        var result = new Dictionary<string, SectionRange>();
        if (_pack.Sections is null) return result;

        var located = new List<(string Name, int Page, double Y)>();
        foreach (var header in _pack.Sections)
        {
            // Only the first row containing the heading anchors the section. A later repeat of the
            // heading on another page is ignored.
            foreach (var row in rows)
            {
                if (row.Text.Contains(header, StringComparison.OrdinalIgnoreCase))
                {
                    located.Add((header, row.Page, row.Y));
                    break;
                }
            }
        }

        foreach (var section in located)
        {
            // The section ends at the next anchor below it on the same page.
            var next = located
                .Where(o => o.Page == section.Page && o.Y < section.Y)
                .Select(o => o.Y)
                .DefaultIfEmpty(double.NegativeInfinity)
                .Max();
            result[section.Name] = new SectionRange(section.Page, section.Y, next);
        }
        return result;
    }

    private static bool InSection(TextRow row, SectionRange range) =>
        row.Page == range.Page && row.Y <= range.TopY && row.Y > range.BottomY;

    private readonly record struct SectionRange(int Page, double TopY, double BottomY);

    private ExtractedField? FindField(FieldSpec spec, List<TextRow> rows, ExtractionTier tier, ProducerFamily family)
    {
        var shape = GetRegex(spec.ShapePattern);

        // rule FIRST: a party's name is not the longest fragment on its row —
        // the row above can already hold an address, and longest-fragment
        // taking printed it as the lessee's name. The fallbacks are consulted
        // only when the rule finds no match, and only inside the same section
        // scope (the rows are already scoped here).
        var rules = new List<ZoneRule> { spec.Rule };
        if (spec.Fallbacks is not null) rules.AddRange(spec.Fallbacks);

        // Priority runs label by label, then through the rows in order, then through the rules. An
        // earlier label beats a better match under a later one.
        foreach (var label in spec.Labels)
        {
            for (var r = 0; r < rows.Count; r++)
            {
                var idx = rows[r].Text.IndexOf(label, StringComparison.OrdinalIgnoreCase);
                if (idx < 0) continue;

                var after = rows[r].Text[(idx + label.Length)..];
                foreach (var rule in rules)
                {
                    var (value, found) = rule switch
                    {
                        ZoneRule.Inline => TryInline(after, shape),
                        ZoneRule.ShapeScan => TryShapeScan(after, shape),
                        ZoneRule.Above => TryAbove(rows, r, shape),
                        ZoneRule.Below => TryBelow(rows, r, shape),
                        ZoneRule.ArabicValue => TryArabicValue(rows[r], spec, family),
                        _ => (null, false),
                    };
                    // A label word can never be a field's value: below an empty
                    // column the reader stopped at one space ("Commercial:   🅾
                    // Other").
                    if (found && IsLabelWord(value!)) found = false;
                    // A printed value is never the continuation of a sentence.
                    if (found && IsProseFragment(value)) found = false;
                    // A rejected value moves on to the next rule on the same row, not to the next
                    // row.
                    if (!found) continue;

                    return new ExtractedField(
                        spec.Name, Normalize(spec.Name, value), value,
                        tier == ExtractionTier.TemplateOcr ? ConfidenceFrom(rows[r].Confidence) : Confidence.High,
                        ToProvenance(rows[r]), tier);
                }
            }
        }
        return null;
    }
    #endregion

    #region Arabic value band

    /// <summary>
    /// Reads an Arabic-script field's value: the Arabic-bearing pieces of the
    /// label row, recovered for the producer family and put in reading order.
    ///
    /// Pieces that fold to one of the label's own words are dropped. Under
    /// PlainVisual, pieces one edit away from a label word of four or more
    /// letters are dropped too.
    /// </summary>
    private static (string? Value, bool Found) TryArabicValue(TextRow row, FieldSpec spec, ProducerFamily family)
    {
        var labelWords = (spec.ArabicLabelWords ?? Array.Empty<string>())
            .Select(ArabicText.FoldForAnchors).ToHashSet();

        var pieces = new List<string>();
        // Members are sorted left to right, and each member's text is split on spaces into pieces.
        var members = row.Members
            .OrderBy(m => m.X)
            .SelectMany(m => m.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        foreach (var piece in members)
        {
            // Pieces with no Arabic, Greek or presentation-form characters are skipped, so Latin
            // labels and digits on the row never enter the value.
            if (!IsArabicBearing(piece)) continue;
            var recovered = ArabicText.Recover(piece, family).Trim();
            if (recovered.Length == 0) continue;

            var folded = ArabicText.FoldForAnchors(recovered);
            if (labelWords.Contains(folded)) continue;

            // PlainVisual rendering makes near-miss renditions systematic, so
            // a piece one edit from a label word is the label rendered at a
            // fragment boundary, not the value.
            if (family == ProducerFamily.PlainVisual
                && labelWords.Any(l => l.Length >= 4 && OneEditApart(l, folded)))
                continue;

            pieces.Add(recovered);
        }

        if (pieces.Count == 0) return (null, false);
        // The pieces were collected left to right. Reversing them gives right-to-left reading
        // order.
        pieces.Reverse(); // rightmost first, now in reading order
        return (string.Join(" ", pieces), true);
    }

    /// <summary>True when the strings differ by a single insertion, deletion or
    /// substitution.</summary>
    private static bool OneEditApart(string a, string b)
    {
        // Lengths that differ by two or more can never be one edit apart. For example, "abcd" and
        // "abxd" differ by one substitution, and "abcd" and "abd" by one deletion.
        if (Math.Abs(a.Length - b.Length) > 1) return false;
        var i = 0;
        var j = 0;
        var edits = 0;
        while (i < a.Length && j < b.Length)
        {
            if (a[i] == b[j]) { i++; j++; continue; }
            if (++edits > 1) return false;
            // On a mismatch the longer string skips a character, which is an insertion or
            // deletion. Equal lengths advance both, which is a substitution.
            if (a.Length > b.Length) i++;
            else if (b.Length > a.Length) j++;
            else { i++; j++; }
        }
        // Characters left over after one string ends count as edits. So "abc" against "abcd" is
        // one edit.
        return edits + (a.Length - i) + (b.Length - j) <= 1;
    }

    /// <summary>True when the string carries Greek, presentation forms or
    /// characters of the Arabic block.</summary>
    private static bool IsArabicBearing(string s) =>
        ArabicText.ContainsGreek(s) || ArabicText.ContainsPresentationForms(s)
        || s.Any(c => c >= '\u0600' && c <= '\u06FF');
    #endregion

    #region Zone rules

    private static (string? Value, bool Found) TryInline(string after, Regex shape)
    {
        // The value is matched ON THE LABEL'S OWN ROW, cut at the first
        // non-Latin rune, so a row's English label can never be glued onto
        // the Arabic value beside it.
        var cut = 0;
        while (cut < after.Length && !IsNonLatin(after[cut])) cut++;
        var m = shape.Match(after[..cut]);
        return m.Success ? (m.Value.Trim(), true) : (null, false);
    }

    private static (string? Value, bool Found) TryShapeScan(string after, Regex shape)
    {
        var m = shape.Match(after);
        return m.Success ? (m.Value.Trim(), true) : (null, false);
    }

    private static (string? Value, bool Found) TryAbove(List<TextRow> rows, int r, Regex shape) =>
        TryNeighbour(rows, r, -1, shape);

    private static (string? Value, bool Found) TryBelow(List<TextRow> rows, int r, Regex shape) =>
        TryNeighbour(rows, r, +1, shape);

    private static (string? Value, bool Found) TryNeighbour(List<TextRow> rows, int r, int step, Regex shape)
    {
        var n = r + step;
        if (n < 0 || n >= rows.Count) return (null, false);
        // A neighbour is only a neighbour on the same physical page.
        if (rows[n].Members[0].Page != rows[r].Members[0].Page) return (null, false);
        // Unlike the inline cut, non-Latin characters are removed rather than ending the text.
        // Latin text on both sides of an Arabic run is joined.
        var eligible = new string(rows[n].Text.Where(c => !IsNonLatin(c)).ToArray());
        var m = shape.Match(eligible);
        return m.Success ? (m.Value.Trim(), true) : (null, false);
    }
    #endregion

    #region Currency

    private ExtractedField DeriveCurrency(List<ExtractedField> fields, List<TextRow> rows, ExtractionTier tier)
    {
        // First choice: a currency token carried by a money field's own value.
        foreach (var name in MoneyFields)
        {
            var f = fields.FirstOrDefault(x => x.Name == name);
            var code = Values.Currency(f?.RawText);
            if (code is not null)
                return new ExtractedField("currency", code, f!.RawText, f.Confidence, f.Provenance, tier);
        }

        // Second choice: a currency declared next to a money field's label.
        foreach (var name in MoneyFields)
        {
            var f = fields.FirstOrDefault(x => x.Name == name);
            // Only a money field that was actually read can lend its label. An unread field's
            // label row would bind a currency to nothing.
            if (f?.Value is null) continue;
            var spec = _pack.Fields.FirstOrDefault(s => s.Name == name);
            if (spec is null) continue;
            foreach (var label in spec.Labels)
            foreach (var row in rows)
            {
                if (!row.Text.Contains(label, StringComparison.OrdinalIgnoreCase)) continue;
                var code = Values.Currency(row.Text);
                if (code is not null)
                    return new ExtractedField("currency", code, code, f.Confidence, f.Provenance, tier);
            }
        }
        return new ExtractedField("currency", null, null, Confidence.Low, null, tier);
    }

    private static readonly string[] MoneyFields = { "annual_rent", "contract_value", "security_deposit" };
    #endregion

    /// <summary>
    /// For example, 0.92 maps to High, 0.85 to Medium and 0.6 to Low. Both boundaries are
    /// inclusive.
    /// </summary>
    private static Confidence ConfidenceFrom(double p) => p >= 0.9 ? Confidence.High
                                                        : p >= 0.7 ? Confidence.Medium
                                                        : Confidence.Low;

    /// <summary>
    /// When parsing fails, the raw text is kept instead of a null, so a value that was read is
    /// never lost.
    /// </summary>
    private static string? Normalize(string field, string? raw) => field switch
    {
        "start_date" or "end_date" or "contract_date" => Values.Date(raw) ?? raw,
        "annual_rent" or "contract_value" or "security_deposit" => Values.Amount(raw) ?? raw,
        "registration_number" => Values.DigitRun(raw, minLength: 10) ?? raw,
        _ => raw?.Trim(),
    };

    private static Provenance ToProvenance(TextRow row)
    {
        // The box spans all members. For example, members at x 10 with width 20 and at x 40 with
        // width 5 give left 10 and width 35.
        var left = row.Members.Min(m => m.X);
        var top = row.Members.Min(m => m.Y);
        var right = row.Members.Max(m => m.X + m.Width);
        var bottom = row.Members.Max(m => m.Y + m.Height);
        return new Provenance(row.Page, left, top, right - left, bottom - top);
    }

    /// <summary>Compiled once per distinct pattern, thread-safe.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Regex> RegexCache = new();

    /// <summary>
    /// The cache key is the pattern text, so identical patterns in different specs share one
    /// compiled Regex.
    /// </summary>
    private static Regex GetRegex(string pattern) =>
        RegexCache.GetOrAdd(pattern, p => new Regex(p, RegexOptions.Compiled | RegexOptions.CultureInvariant));
}
