using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ZenriTra.Core;
using ZenriTra.Core.Export;

namespace ZenriTra.Shell
{
    /// <summary>
    /// Engine <c>English</c> fields for display, and the pack's plain-language file when
    /// one is open. Test-only code reads the engine and export directly; this class is for
    /// UI code building strings.
    /// </summary>
    public static class EngineText
    {
        // Author keys in Strings.resx; keep in step.
        internal const string FlagPrefix = "Flag_";
        /// <summary>
        /// Stripped from the front of an ERR flag's message so only the exception's own words go
        /// into the translated format.
        /// </summary>
        private const string ProcessingFailed = "Processing failed: ";

        /// <summary>
        /// An engine sentence in the form's language: the English text is matched
        /// against each known sentence and its values are put into the translation.
        /// A sentence that matches none stays in English.
        /// </summary>
        public static string Sentence(string english)
        {
            // A null sentence becomes an empty string; in the neutral language no pattern is built
            // or tried.
            if (string.IsNullOrEmpty(english) || UiLanguage.IsNeutral) return english ?? "";
            // Longest sentence first: "…; treated as bundled" begins with the
            // text of the sentence before it, so the stem must not claim it.
            foreach (var (stem, pattern) in Patterns.Value)
            {
                var m = pattern.Match(english);
                if (!m.Success) continue;
                // Skip(1) drops group 0, the whole match. Groups are named p0, p1…, so ordering by
                // the number after 'p' puts each value at its {n} position, whatever order the
                // words come in.
                var args = m.Groups.Values.Skip(1).OrderBy(g => int.Parse(g.Name.Substring(1), CultureInfo.InvariantCulture))
                    .Select(g => (object)g.Value).ToArray();
                // The stem is also the translation's key, and the resource manager falls back to
                // the neutral table, where Neutral already found the key.
                return string.Format(CultureInfo.CurrentCulture, Strings.ResourceManager.GetString(stem)!, args);
            }
            // No known sentence matched, so the engine's English is shown as it came.
            return english;
        }

        /// <summary>The flag's message in the form's language.</summary>
        public static string Flag(RedFlag flag)
        {
            if (flag is null) return "";
            if (UiLanguage.IsNeutral) return flag.Message;
            // ERR carries a raw exception text, not an authored pack message, so it gets its own
            // fixed format.
            if (flag.Code == "ERR")
            {
                // The exception's own words stay, in parentheses.
                var cause = flag.Message.StartsWith(ProcessingFailed, StringComparison.Ordinal)
                    ? flag.Message[ProcessingFailed.Length..] : flag.Message;
                return string.Format(CultureInfo.CurrentCulture, Strings.Flag_ERR, cause);
            }
            // A pack file labels its own flags, per field first: two of a pack's
            // fields can carry the same rule and need their own names.
            var authored = flag.FieldName is { Length: > 0 }
                ? Lookup(FlagPrefix + flag.Code + "_" + flag.FieldName) : null;
            // Lookup treats an empty entry as missing, so a blank per-field key still falls
            // through to Flag_{Code}.
            authored ??= Lookup(FlagPrefix + flag.Code);
            // The field name is always {0}; with no field it is an empty string. No authored text
            // at all shows the engine's English.
            return authored is { } fmt
                ? string.Format(CultureInfo.CurrentCulture, fmt, flag.FieldName ?? "") : flag.Message;
        }

        /// <summary>
        /// The form's own account of where data goes, kept next to every input and
        /// output command: the list is the build's own touchpoint list, so this
        /// sentence and the build's actual traffic cannot disagree.
        /// </summary>
        public static string Privacy() => Privacy(NetworkTouchpoints.Built);

        /// <summary>The About screen's line: the same list, store named.</summary>
        public static string Privacy(bool packOffered, string? storeName)
            => Privacy(NetworkTouchpoints.ForAbout(packOffered, storeName), storeName);

        /// <summary>
        /// The sentence over an arbitrary touchpoint list, so the words follow the
        /// list given rather than the build.
        /// </summary>
        internal static string Privacy(IReadOnlyList<NetworkTouchpoint> touchpoints, string? storeName = null)
        {
            // The neutral language uses the touchpoint list's own English sentence, not these
            // resources.
            if (UiLanguage.IsNeutral) return NetworkTouchpoints.Compose(touchpoints);
            // Only the Store touchpoint takes the store name, and only when one is given;
            // otherwise it uses its usual noun.
            var nouns = touchpoints
                .Select(t => t.Assembly == "Store" && storeName is not null
                    ? string.Format(CultureInfo.CurrentCulture, Strings.Touchpoint_Store, storeName)
                    : Noun(t)).ToList();
            // With nouns A, B, C: {0} is 3 and {1} is "A" + separator + "B" + ListLast + "C".
            var list = nouns.Count switch
            {
                0 => Strings.Privacy_None,
                1 => string.Format(CultureInfo.CurrentCulture, Strings.Privacy_One, nouns[0]),
                _ => string.Format(CultureInfo.CurrentCulture, Strings.Privacy_Many, nouns.Count,
                        string.Join(Strings.Privacy_ListSeparator, nouns.Take(nouns.Count - 1)) + Strings.Privacy_ListLast + nouns[^1]),
            };
            // The tail follows every case, including an empty list.
            return new StringBuilder(list).Append(' ').Append(Strings.Privacy_Tail).ToString();
        }

        /// <summary>A touchpoint's key in the resources.</summary>
        internal static string NounKey(NetworkTouchpoint t) => "Touchpoint_" + t.Assembly.Replace('.', '_');

        // A touchpoint outside the table keeps its English noun: the build may
        // add one before an upgraded translation ships, and the sentence must
        // still name what it adds.
        private static string Noun(NetworkTouchpoint t) => Lookup(NounKey(t)) ?? t.UserFacingNoun;
        /// <summary>
        /// Only the family "generic" has a translation; every other family name is shown as given.
        /// </summary>
        public static string FormFamily(string family) =>
            family == "generic" && !UiLanguage.IsNeutral ? Strings.FormFamily_Generic : family;
        /// <summary>
        /// An empty translation counts as absent so callers fall back to the English.
        /// </summary>
        private static string? Lookup(string key)
        {
            var authored = Strings.ResourceManager.GetString(key);
            return authored is { Length: > 0 } ? authored : null;
        }

        /// <summary>The English source text. Throws if the key is not there: an
        /// English key missing from the resources is a build error.</summary>
        internal static string Neutral(string key) =>
            Strings.ResourceManager.GetString(key, CultureInfo.InvariantCulture)
            ?? throw new InvalidOperationException($"{key} is not in the neutral table");

        /// <summary>
        /// A format string compiled to an anchored pattern with one named group per
        /// placeholder, so a translated sentence is read apart by word order instead
        /// of being counted on. Literal text is escaped; placeholders match lazily,
        /// which is why <see cref="SentenceKeys"/> names the longer sentence first.
        /// </summary>
        internal static Regex ToPattern(string neutral)
        {
            var pattern = new StringBuilder("^");
            var at = 0;
            // Only plain {n} placeholders become groups; anything else in the text is matched
            // literally.
            foreach (Match p in Regex.Matches(neutral, @"\{(\d+)\}"))
            {
                // "Locked by {0}." becomes "^Locked\ by\ (?<p0>.+?)\.$": the literal text is
                // escaped, and the placeholder becomes group p0.
                pattern.Append(Regex.Escape(neutral[at..p.Index])).Append("(?<p").Append(p.Groups[1].Value).Append(">.+?)");
                at = p.Index + p.Length;
            }
            // The anchors make a lazy group still reach the closing literal, so a whole sentence
            // is required, not a prefix.
            pattern.Append(Regex.Escape(neutral[at..])).Append('$');
            // Singleline lets a value span line breaks.
            return new Regex(pattern.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }

        // Engine reasons and ownership refusals, longest sentence first.
        internal static readonly string[] SentenceKeys = ["Engine_ReasonForcedBundled", "Engine_ReasonForcedPackMissing", "Engine_ReasonForcedPack",
            "Engine_ReasonForcedPackBelowBand", "Engine_ReasonNoPack", "Engine_ReasonBelowBand", "Engine_ReasonPack",
            "Guard_Locked", "Guard_ReadOnly", "Append_RefusedMissing", "Append_RefusedReadOnly", "Append_RefusedLocked"];
        /// <summary>
        /// Built on the first Sentence call. A key missing from the neutral table throws there, and
        /// Lazy keeps rethrowing that same exception on later calls.
        /// </summary>
        private static readonly Lazy<(string Stem, Regex Pattern)[]> Patterns = new(()
            => SentenceKeys.Select(k => (k, ToPattern(Neutral(k)))).ToArray());
    }
}
