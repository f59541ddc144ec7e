/*
 * Checks the string resources shared by the shell and the core. The neutral table must be English
 * and give the same export words as the core's English labels. Each sentence the core produces
 * must be claimed by the resource key meant for it. Neutral reads keys from the invariant-culture
 * table directly, so a key missing from the table shows up as a mismatch.
 */
using System.Globalization;
using ZenriTra.Core;
using ZenriTra.Core.Export;
using ZenriTra.Core.KeyDates;
using ZenriTra.Shell;

namespace ZenriTra.Tests;

public class StringsTests
{
    private static string Neutral(string key) =>
        Strings.ResourceManager.GetString(key, CultureInfo.InvariantCulture) ?? "(missing " + key + ")";

    [Fact]
    public void Neutral_table_is_english_and_its_export_words_are_cores()
    {
        Assert.Equal("en", Strings.Meta_Language);
        Assert.True(UiLanguage.IsNeutral);

        // A key the table lacks reads as "(missing …)" rather than falling back to English.
        var table = ExportLabels.From(Neutral);
        var english = ExportLabels.English;
        foreach (var p in typeof(ExportLabels).GetProperties().Where(p => p.PropertyType == typeof(string)))
            Assert.Equal(p.GetValue(english), p.GetValue(table));
        foreach (var key in typeof(Strings).GetProperties().Select(p => p.Name))
        {
            // Suffixes are cut at the prefix lengths, 10 for ExportCol_ and 15 for
            // ExportReport_H_, so a key ExportCol_X compares column X.
            if (key.StartsWith("ExportCol_")) Assert.Equal(english.Column(key[10..]), table.Column(key[10..]));
            if (key.StartsWith("ExportReport_H_")) Assert.Equal(english.ReportHeader(key[15..]), table.ReportHeader(key[15..]));
        }
        foreach (var kind in Enum.GetValues<KeyDateKind>())
            Assert.Equal(english.KeyDateKind(kind), table.KeyDateKind(kind));
    }

    [Fact]
    public void Each_core_sentence_is_claimed_by_its_own_key()
    {
        var dir = Directory.CreateTempSubdirectory("zenritra-strings-").FullName;
        try
        {
            // Two machines on either side of the selector's band, as the BelowBand and plain Pack
            // reasons below require.
            MachineCapability big = new(32L << 30, 16), small = new(8L << 30, 4);
            string Reason(bool pack, MachineCapability m, ScanEnginePreference p) => ScanEngineSelector.Select(pack, m, p).Reason;
            // Guard and Refusal capture the message the core gives for a blocked path. Refusal
            // appends an empty dataset, so the refusal comes from the target.
            string Guard(string path) => Assert.Throws<ExportBlockedException>(() => ExportGuard.EnsureWritable(path)).Message;
            var data = BatchDataset.From([], KeyDateConfirmation.Default);
            string Refusal(string path) => AppendExporter.AppendContracts(data, path, "tblContracts").Detail;

            var readOnly = Path.Combine(dir, "read-only.xlsx");
            File.WriteAllText(readOnly, "x");
            File.SetAttributes(readOnly, FileAttributes.ReadOnly);
            var locked = Path.Combine(dir, "locked.xlsx");
            // Held with FileShare.None until the try block ends, so the path stays locked for
            // every case that uses it.
            using var hold = new FileStream(locked, FileMode.Create, FileAccess.ReadWrite, FileShare.None);

            var cases = new (string Key, string Sentence)[]
            {
                ("Engine_ReasonForcedBundled", Reason(true, big, ScanEnginePreference.ForceBundled)),
                ("Engine_ReasonForcedPackMissing", Reason(false, big, ScanEnginePreference.ForceHighAccuracyPack)),
                ("Engine_ReasonForcedPack", Reason(true, big, ScanEnginePreference.ForceHighAccuracyPack)),
                ("Engine_ReasonForcedPackBelowBand", Reason(true, small, ScanEnginePreference.ForceHighAccuracyPack)),
                ("Engine_ReasonNoPack", Reason(false, big, ScanEnginePreference.Auto)),
                ("Engine_ReasonBelowBand", Reason(true, small, ScanEnginePreference.Auto)),
                ("Engine_ReasonPack", Reason(true, big, ScanEnginePreference.Auto)),
                ("Guard_Locked", Guard(locked)),
                ("Guard_ReadOnly", Guard(readOnly)),
                ("Append_RefusedMissing", Refusal(Path.Combine(dir, "absent.xlsx"))),
                ("Append_RefusedReadOnly", Refusal(readOnly)),
                ("Append_RefusedLocked", Refusal(locked)),
            };
            // EngineText.Sentence takes the first key whose pattern matches, so that must be the
            // sentence's own key.
            foreach (var (key, sentence) in cases)
                Assert.Equal(key, EngineText.SentenceKeys.FirstOrDefault(k => EngineText.ToPattern(Neutral(k)).IsMatch(sentence)));
            // The sorted lists must match, so every SentenceKey has exactly one case, and a key
            // added without a case fails here.
            Assert.Equal(EngineText.SentenceKeys.Order(), cases.Select(c => c.Key).Order());
        }
        finally
        {
            // The read-only attribute is cleared first, since it can block the recursive delete.
            foreach (var f in Directory.EnumerateFiles(dir)) File.SetAttributes(f, FileAttributes.Normal);
            Directory.Delete(dir, recursive: true);
        }
    }
}
