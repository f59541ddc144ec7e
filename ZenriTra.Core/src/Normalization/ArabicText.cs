using System.Text;

namespace ZenriTra.Core.Normalization;

/// <summary>Arabic text normalization. Contract artifacts carry text in two broken reading orders:
/// (a) the Telerik/DLD string-art order whose PAGE-level reversal is the text-fingerprint integrity failure,
/// and (b) presentation-ready visual-order runs (PUA glyph codes / code-block order) that recover only through a
/// run-level presentation-forms fold plus a separate run-order decision.
/// Normalization is diagnostic text and anchor support, NEVER parent/child proof.
/// Recovery follows from producer identity / observed glyph behavior, before any noise filter.
///
/// FAMILIES: recovery branches on ProducerFamily, not on glyph evidence alone. Glyph evidence still
/// detects which algorithm applies (DLD string art vs presentation forms) when the producer is unknown.</summary>
public static class ArabicText
{
    /// <summary>DLD/Telerik STRING-ART string -> logical string. Loaded from the embedded TSV (the
    /// dictionary is the contract's own published artifact, one source of truth, never copied into C#).</summary>
    private static readonly IReadOnlyDictionary<char, string> TelerikMap = LoadTelerikMap();

    /// <summary>
    /// The table is read once, in the static initialiser; a missing resource throws there and makes
    /// ArabicText unusable.
    /// </summary>
    private static Dictionary<char, string> LoadTelerikMap()
    {
        var map = new Dictionary<char, string>();
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("ZenriTra.Core.Normalization.telerik-arabic-remap.tsv")
            ?? throw new InvalidOperationException("embedded remap table missing");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        for (string? line; (line = reader.ReadLine()) != null;)
        {
            // The length test comes after StartsWith, which returns false on an empty line, so
            // blank lines and # comment lines are both skipped.
            if (line.StartsWith('#') || line.Length == 0) continue;
            var cols = line.Split('\t');   // TSV, not CSV
            // Column 0 is a hex code point narrowed to a single char, and column 2 is the
            // replacement text; rows with fewer than three columns are ignored, and a later row
            // for the same code overwrites an earlier one.
            if (cols.Length >= 3) map[(char)Convert.ToInt32(cols[0], 16)] = cols[2];
        }
        return map;
    }

    public static bool ContainsGreek(string s) => s.Any(c => c is >= '\u0370' and <= '\u03FF');

    /// <summary>Map Arabic-Indic (U+0660..) and Extended Arabic-Indic (U+06F0..) digits to ASCII.
    /// Genuinely Arabic IDENTITY digits, not a pack heuristic — per-page/run-local, so it stays in
    /// core. Cues and anchors that legitimately carry digits otherwise fail on artifacts that carry Arabic-Indic digits.</summary>
    public static string NormalizeDigits(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
            sb.Append(c switch
            {
                >= '\u0660' and <= '\u0669' => (char)('0' + (c - '\u0660')),
                >= '\u06F0' and <= '\u06F9' => (char)('0' + (c - '\u06F0')),
                _ => c,
            });
        return sb.ToString();
    }

    /// <summary>Alef-variant and decorative-tatweel fold for ANCHOR/NUMBER matching ONLY: alef with
    /// madda, hamza above/below and wasla fold to bare alef. Finding VALUES stay in their recovered original glyphs.
    /// Pack-declared anchors use the same fold - a per-pack normalization defeats the pack's own purpose.</summary>
    public static string FoldForAnchors(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            // Tatweel is removed before the alef fold, so a stretched word still matches its plain
            // anchor.
            if (c == '\u0640') continue;              // tatweel ـ (DLD typography), dropped
            sb.Append(c switch
            {
                '\u0622' or '\u0623' or '\u0625' or '\u0671' => '\u0627',
                _ => c,
            });
        }
        return sb.ToString();
    }

    /// <summary>Glyph evidence: does the run carry Unicode Presentation Forms-A/B (U+FB50-FDFF, U+FE70-FEFF)?</summary>
    public static bool ContainsPresentationForms(string s) =>
        s.Any(c => c is (>= '\uFB50' and <= '\uFDFF') or (>= '\uFE70' and <= '\uFEFF'));

    /// <summary>Producer-family identity from the PDF producer string: Telerik-produced documents are the DLD
    /// string-art family; Qt and Adobe XD producers emit visual-order presentation forms.</summary>
    public static ProducerFamily FamilyOf(string? producer)
    {
        if (producer is null) return ProducerFamily.Unknown;
        if (producer.Contains("Telerik", StringComparison.OrdinalIgnoreCase)) return ProducerFamily.TelerikDld;
        // The "Qt " and leading "Qt" checks are ordinal and case-sensitive, unlike the Telerik and
        // Adobe XD checks.
        if (producer.Contains("Qt ", StringComparison.Ordinal) || producer.StartsWith("Qt", StringComparison.Ordinal))
            return ProducerFamily.PresentationVisual;
        if (producer.Contains("Adobe XD", StringComparison.OrdinalIgnoreCase)) return ProducerFamily.PresentationVisual;
        return ProducerFamily.Unknown;
    }

    /// <summary>Family from producer AND words: only when the producer names no known family are the words mined.
    /// A document reads as plain visual order when its Arabic words mostly END in the reversed article (لا)
    /// rather than START with the article (ال).</summary>
    public static ProducerFamily FamilyOf(string? producer, IEnumerable<string> words)
    {
        var family = FamilyOf(producer);
        if (family != ProducerFamily.Unknown) return family;
        return LooksVisualOrder(words) ? ProducerFamily.PlainVisual : ProducerFamily.Unknown;
    }

    public static bool LooksVisualOrder(IEnumerable<string> words)
    {
        int startsWithArticle = 0, endsWithReversedArticle = 0;
        // The words are joined and then split again, so an entry that contains spaces is counted
        // as several words.
        foreach (var w in string.Join(' ', words).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the basic Arabic letter range U+0621 to U+064A is kept, which drops diacritics
            // and digits, and letter runs shorter than 3 are skipped.
            var letters = new string(w.Where(c => c is >= '\u0621' and <= '\u064A').ToArray());
            if (letters.Length < 3) continue;
            // startsWithArticle counts words starting with the logical article ال, and
            // endsWithReversedArticle counts words ending in the reversed لا.
            if (letters.StartsWith("ال", StringComparison.Ordinal)) startsWithArticle++;
            if (letters.EndsWith("لا", StringComparison.Ordinal)) endsWithReversedArticle++;
        }
        // This needs at least two reversed-article words and more than twice as many as the words
        // starting with the article; for example, 3 against 1 passes, 2 against 1 does not.
        return endsWithReversedArticle >= 2 && endsWithReversedArticle > 2 * startsWithArticle;
    }

    /// <summary>
    /// When the producer is unknown, glyph evidence picks the algorithm: presentation forms are
    /// tested first, then Greek code points (the string-art range), and anything else is returned
    /// unchanged.
    /// </summary>
    public static string Recover(string run, ProducerFamily family) => family switch
    {
        ProducerFamily.TelerikDld => RecoverTelerik(run),
        ProducerFamily.PresentationVisual => RecoverPresentationVisual(run),
        ProducerFamily.PlainVisual => RecoverPlainVisual(run),
        _ => ContainsPresentationForms(run) ? RecoverPresentationVisual(run)
           : ContainsGreek(run) ? RecoverTelerik(run)
           : run,
    };

    public static string RecoverPlainVisual(string run)
    {
        var chars = run.ToCharArray();
        Array.Reverse(chars);
        return new string(chars);
    }

    /// <summary>
    /// The run is reversed before the FormKC fold; FormKC turns presentation-form glyphs into their
    /// base letters and can change the string's length.
    /// </summary>
    public static string RecoverPresentationVisual(string run)
    {
        var chars = run.ToCharArray();
        Array.Reverse(chars);
        var reversed = new string(chars);
        return reversed.Normalize(NormalizationForm.FormKC);
    }

    public static string RecoverTelerik(string run)
    {
        // Input is the DLD string-art string in (visual) extraction order: the glyphs were emitted
        // right-to-left, so their codes must be read left-to-right and each component level-reversed.
        var sb = new StringBuilder(run.Length + 4);
        foreach (var c in run)
        {
            if (TelerikMap.TryGetValue(c, out var value))
                for (int i = value.Length - 1; i >= 0; i--) sb.Append(value[i]);   // level-reversal per component
            else
                sb.Append(c);
        }

        // Reverse the whole run into logical order.
        var charsOut = new char[sb.Length];
        sb.CopyTo(0, charsOut, 0, sb.Length);
        Array.Reverse(charsOut);
        return new string(charsOut);
    }
}
