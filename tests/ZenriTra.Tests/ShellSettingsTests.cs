/*
 * Exercises the settings window, the temporary-file clear, the startup sweep and the About view
 * model against real files. SettingsViewModel is built over a SettingsStore file, a
 * TrialLicenseGate and a delegate that reports whether a batch can still be resumed, which changes
 * how clearing temporary files asks and what it keeps. The clear and sweep tests work on
 * ShellPaths locations such as the current journal and the temp folder. A batch stopped by one
 * view model is resumed through the same journal path by a new one.
 */
using System.Reflection;
using ZenriTra.Core;
using ZenriTra.Core.Batch;
using ZenriTra.Shell;
using ZenriTra.Shell.Licensing;
using ZenriTra.Shell.Maintenance;
using ZenriTra.Shell.Rating;
using ZenriTra.Shell.Settings;
using ZenriTra.Shell.ViewModels;

namespace ZenriTra.Tests;

/// <summary>
/// Settings, About and the temporary files, as the windows and the start drive them. Whatever lives
/// under the per-user data folder lands in the scratch folder <see cref="ScratchUserData"/> points it at.
/// </summary>
[Collection("Shell")]
public class ShellSettingsTests
{
    [Fact]
    public async Task Settings_are_saved_the_engine_caption_follows_a_language_waits_for_restart_and_a_key_is_refused()
    {
        var dir = ShellJobTests.Scratch("settings");
        var store = new SettingsStore(Path.Combine(dir, "settings.json"));
        var gate = new TrialLicenseGate(isTrial: true);
        using var door = OfflineKeyDoor.TryOpen(Path.Combine(dir, "licence"));
        var vm = new SettingsViewModel(store, gate, null, () => false) { KeyDoor = door };

        var captions = new List<string>();
        // Records the caption each time it changes, so the list holds one caption per preference
        // change, in order.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.EngineCaption)) captions.Add(vm.EngineCaption); };
        vm.ScanEnginePreference = ScanEnginePreference.ForceBundled;
        vm.ScanEnginePreference = ScanEnginePreference.ForceHighAccuracyPack;
        Assert.Equal(["Set to the bundled engine in Settings.",
            "The high-accuracy scan engine is selected in Settings but is not installed yet, so the bundled engine is in use."], captions);

        // Choosing English only marks a restart as pending, and the status names the chosen
        // language.
        vm.Language.Selected = vm.Language.Options.Single(o => o.Code == "en");
        Assert.True(vm.Language.RestartPending);
        Assert.Equal(string.Format(Strings.Language_ChosenRestart, "English"), vm.StatusMessage);

        vm.DateDisplayFormat = DateDisplayFormat.MonthDayYear;
        vm.DefaultExportFolder = dir;
        vm.DefaultExport = ExportSelection.RentRoll;
        vm.CpuUse = CpuUse.SingleCore;
        vm.Save();
        Assert.Equal(Strings.Settings_Saved, vm.StatusMessage);
        // Loading the saved file gives back the view model's current settings.
        Assert.Equal(vm.Current, store.Load());
        Assert.Equal(("en", DateDisplayFormat.MonthDayYear, dir), (store.Load().InterfaceLanguage, store.Load().DateDisplayFormat, store.Load().DefaultExportFolder));
        // A new view model over the same store still reports the restart pending, so the choice is
        // kept in the saved settings.
        Assert.True(new SettingsViewModel(store, gate).Language.RestartPending);

        // The licence key form: the stand-in engine refuses the key, and the trial stays.
        Assert.True(vm.ShowKeyDoor);
        // The key is entered with surrounding spaces and quotes. It is refused, and the gate stays
        // on trial with its batch limit shown.
        vm.KeyText = " \"ZT-0000-0000-0000\" ";
        await vm.UnlockKeyAsync();
        Assert.Equal(Strings.Settings_KeyBad, vm.StatusMessage);
        Assert.True(gate.IsTrial);
        Assert.Equal(string.Format(Strings.Settings_LicenceTrial, TrialLicenseGate.TrialBatchLimit), vm.LicenceCaption);

        // The rating ledger shares the file, and leaves one that a hand edit broke as it is.
        File.AppendAllText(store.Path, "}");
        var edited = File.ReadAllText(store.Path);
        Assert.False(new RatingStore(store.Path).Save(RatingState.Empty));
        Assert.Equal(edited, File.ReadAllText(store.Path));
    }

    [Fact]
    public async Task Clearing_temporary_files_keeps_a_resumable_batch()
    {
        var dir = ShellJobTests.Scratch("clear");
        var (paths, _) = SpecimenSet.Write(dir);
        var stopped = ShellJobTests.StoppingAfterFirst(ShellPaths.CurrentJournal);
        // One PDF plus two photos makes two documents, since the photos form one set. The run
        // stops after the first is read.
        stopped.AddInputs([paths[0], ShellJobTests.Photo(dir, "p1.jpg"), ShellJobTests.Photo(dir, "p2.jpg")]);
        await stopped.ProcessAsync();
        Assert.True(stopped.CanResume);
        Directory.CreateDirectory(ShellPaths.TempDir);
        var scratch = Path.Combine(ShellPaths.TempDir, "page-1.raw");
        File.WriteAllText(scratch, "pixels");

        // The last argument reports whether a batch can resume. It is true here, so the
        // confirmation asks the keeping variant of the question.
        var settings = new SettingsViewModel(new SettingsStore(Path.Combine(dir, "settings.json")), new TrialLicenseGate(true),
            null, () => stopped.CanResume);
        string? question = null;
        settings.Confirm = q => { question = q; return true; };
        settings.ClearTemporaryFilesCommand.Execute(null);
        Assert.Equal(Strings.Settings_ClearTempKeeping, question);
        Assert.False(File.Exists(scratch));

        var resumed = ShellJobTests.Program(ShellPaths.CurrentJournal);
        Assert.True(resumed.CanResume);
        await resumed.ResumeAsync();
        Assert.Equal(2, resumed.TotalDocuments);
        // An ERR flag would show a document failed to read. Its absence shows the clear left the
        // photo set and the other inputs readable.
        Assert.DoesNotContain(resumed.Documents, d => d.RedFlags.Any(f => f.Code == "ERR"));
    }

    [Fact]
    public void Startup_sweep_removes_only_stale_temporary_files()
    {
        // One day past the stale threshold, so files with this time are stale.
        var old = DateTime.Now.AddDays(-TempMaintenance.StaleAfterDays - 1);
        string Touch(string path, DateTime when)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // An existing file keeps its content and only its timestamp changes, so the journal
            // created below keeps its entries.
            if (!File.Exists(path)) File.WriteAllText(path, "x");
            File.SetLastWriteTime(path, when);
            return path;
        }
        var staleTemp = Touch(Path.Combine(ShellPaths.TempDir, "stale.raw"), old);
        var freshTemp = Touch(Path.Combine(ShellPaths.TempDir, "fresh.raw"), DateTime.Now);
        var staleJournal = Touch(Path.Combine(ShellPaths.JournalsDir, "earlier.jsonl"), old);
        // A week-old unfinished batch keeps its journal and the photo set it still has to read.
        var set = Touch(Path.Combine(ShellPaths.JournalsDir, "photo-sets", "kept.lrphotos"), old);
        // The journal is created first and backdated afterwards, since creating it writes the file
        // and gives it a fresh timestamp.
        BatchJournal.Create(ShellPaths.CurrentJournal, [set]);
        Touch(ShellPaths.CurrentJournal, old);

        var swept = TempMaintenance.SweepOnStartup(DateTime.Now);

        Assert.False(File.Exists(staleTemp));
        Assert.False(File.Exists(staleJournal));
        Assert.True(File.Exists(freshTemp));
        Assert.True(File.Exists(set));
        Assert.True(File.Exists(ShellPaths.CurrentJournal));
        // Only the stale temp file and the earlier journal are deleted. The current journal and
        // the photo set it lists survive despite their age.
        Assert.Equal(2, swept.FilesDeleted);
    }

    [Fact]
    public void About_shows_version_licence_engine_privacy_and_notices()
    {
        var gate = new TrialLicenseGate(isTrial: true);
        var about = new AboutViewModel(gate, AppSettings.Defaults, null, null, "https://downloads.example/download/", null);

        // The informational version may carry build metadata after a plus sign. Version must show
        // the part before it and, when the suffix is longer than seven characters, must not show
        // the whole suffix.
        var stamp = typeof(AboutViewModel).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;
        var build = stamp.Contains('+') ? stamp[(stamp.IndexOf('+') + 1)..] : "";
        Assert.Contains(stamp.Split('+')[0], about.Version);
        if (build.Length > 7) Assert.DoesNotContain(build, about.Version);
        Assert.Equal(string.Format(Strings.About_LicenceTrial, TrialLicenseGate.TrialBatchLimit), about.LicenceLine);
        Assert.Equal($"{Strings.About_EngineBundled} Using the bundled scan engine. The high-accuracy engine is not installed.",
            about.EngineLine);
        Assert.Equal(NetworkTouchpoints.Compose(NetworkTouchpoints.ForAbout(SettingsViewModel.ShipsAPack, null)), about.PrivacyLine);
        // The notices must name each bundled component and leave out one that is not shipped.
        foreach (var shipped in new[] { "PdfPig", "ClosedXML", "DocumentFormat.OpenXml", "Microsoft.ML.OnnxRuntime", "Docnet.Core", "PDFium", "PaddleOCR" })
            Assert.Contains(shipped, about.NoticesText);
        Assert.DoesNotContain("StbImageSharp", about.NoticesText);
    }
}
