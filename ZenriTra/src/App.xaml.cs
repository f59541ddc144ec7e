using System.Windows;
using ZenriTra.Core;
using ZenriTra.Core.Export;
using ZenriTra.Ocr;
using ZenriTra.Ocr.Windows;
using ZenriTra.Shell.Licensing;
using ZenriTra.Shell.ViewModels;
using ZenriTra.Shell.Maintenance;
using ZenriTra.Shell.Settings;
using Microsoft.Win32;

namespace ZenriTra.Shell;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The harness modes run from the same executable, so the installer's smoke step
        // tests exactly what the product ships.
        if (e.Args.Length > 0 && e.Args[0] == "--smoke")
        {
            // Every harness mode ends in Shutdown with its exit code and returns before the temp
            // sweep and the main window, so a probe never opens the window.
            int code = RunSmoke(e.Args);
            Shutdown(code);
            return;
        }

        if (e.Args.Length > 0 && e.Args[0] == "--frames")
        {
            // The interface language is set per process, so `--frames <dir> --ui fr`
            // renders the interface in French. Without it the frames use whatever language
            // the machine's settings file holds.
            var frameArgs = e.Args;
            // IndexOf returns -1 when the tag is absent, and 0 would be the mode switch itself, so
            // only a tag after "--frames" counts. "--ui" as the last argument is a usage error
            // with exit code 2.
            int uiTag = Array.IndexOf(frameArgs, "--ui");
            if (uiTag > 0)
            {
                if (uiTag + 1 >= frameArgs.Length)
                {
                    System.Console.Error.WriteLine("--frames: --ui needs a language code");
                    Shutdown(2);
                    return;
                }
                UiLanguage.Apply(UiLanguage.Normalise(frameArgs[uiTag + 1]));
                // The tag leaves the argument list, so the positional arguments after it
                // keep their meaning.
                frameArgs = [.. frameArgs.Where((_, i) => i != uiTag && i != uiTag + 1)];
            }

            if (frameArgs.Length < 2)
            {
                System.Console.Error.WriteLine(
                    "usage: ZenriTra --frames <dir> [<width> <height> [<scale>]] [--ui <code>]");
                Shutdown(2);
                return;
            }

            int width = Frames.DefaultWidth;
            int height = Frames.DefaultHeight;
            // Width and height are read only as a pair; a lone width at position 2 is ignored and
            // the 1240x760 default stands. A failed TryParse zeroes the out value, but the run
            // stops at once, so that zero is never used.
            if (frameArgs.Length >= 4
                && (!int.TryParse(frameArgs[2], out width)
                    || !int.TryParse(frameArgs[3], out height)
                    || width < 800 || height < 600))
            {
                System.Console.Error.WriteLine(
                    "--frames: width and height must be integers, at least 800x600");
                Shutdown(2);
                return;
            }

            // The scale the frames are rendered at, from 1 to 4.
            double scale = 1d;
            // The scale is parsed with the invariant culture, so "1.5" reads the same on a machine
            // whose decimal separator is a comma.
            if (frameArgs.Length >= 5
                && (!double.TryParse(frameArgs[4], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out scale)
                    || scale < 1d || scale > 4d))
            {
                System.Console.Error.WriteLine("--frames: scale must be a number from 1 to 4");
                Shutdown(2);
                return;
            }

            int code = Frames.Render(frameArgs[1], width, height, scale);
            Shutdown(code);
            return;
        }

        if (e.Args.Length > 0 && e.Args[0] == "--specimens")
        {
            if (e.Args.Length < 2)
            {
                System.Console.Error.WriteLine("usage: ZenriTra --specimens <dir>");
                Shutdown(2);
                return;
            }
            int code = RunSpecimens(e.Args[1]);
            Shutdown(code);
            return;
        }

        if (e.Args.Length > 0 && e.Args[0] == "--batch")
        {
            int code = RunBatch(e.Args);
            Shutdown(code);
            return;
        }

        if (e.Args.Length > 0 && e.Args[0] == "--append")
        {
            int code = RunAppend(e.Args);
            Shutdown(code);
            return;
        }

        // Before the window opens. A failed sweep costs nothing that matters, and the
        // product still starts.
        try
        {
            TempMaintenance.SweepOnStartup(DateTime.Now);
        }
        catch { }

        OpenMainWindow();
    }

    /// <summary>
    /// Builds and shows the main window.
    /// </summary>
    internal MainWindow OpenMainWindow()
    {
        // The language is applied before the view model is built, so strings read during
        // construction are already in the chosen language.
        UiLanguage.Apply(SettingsStore.Default.Load().InterfaceLanguage);
        // The window always starts in trial mode; only an unlocking offline key below lifts the
        // gate.
        MainViewModel vm = BuildViewModel(ShellPaths.CurrentJournal, isTrial: true);
        WireDialogs(vm);

        // An offline key that unlocks lifts the trial gate; the window gets the key either way.
        OfflineKeyDoor? door = OfflineKeyDoor.TryOpen(
            System.IO.Path.Combine(ShellPaths.Root, "licence"));
        // TryOpen may return null, and the "== true" comparison treats a null door as still
        // locked.
        if (door?.IsUnlocked() == true)
        {
            ((TrialLicenseGate)vm.LicenseGate).Set(false);
        }

        var win = new MainWindow
        {
            DataContext = vm,
            KeyDoor = door,
        };
        MainWindow = win;
        win.Show();

        return win;
    }

    /// <summary>
    /// Wires the view model against the real engine. <paramref name="journalPath"/> lets
    /// the harness modes write to a scratch journal.
    /// </summary>
    private static MainViewModel BuildViewModel(string journalPath, bool isTrial, string? modelsDir = null)
    {
        // Without a models folder there is no OCR engine, and text documents still process.
        var settings = SettingsStore.Default.Load();
        // A models folder given on the command line goes through the same resolution as the
        // configured one, which is the pack's when the scan engine selector picks it; either can
        // resolve to null, and then the engine runs without OCR.
        var resolved = modelsDir == null
            ? SettingsViewModel.ScanModelsDir(settings)
            : ShellPaths.ResolveModelsDir(new[] { modelsDir });
        IOcrEngine? ocr = resolved == null ? null
            : new PaddleOcrEngine(resolved, settings.CpuUse == CpuUse.SingleCore);
        var engine = new ZenriTraEngine(ocr: ocr);
        // The WPF host plugs in WIC once at start-up: the core never names WPF.
        PageRasterizer.ImageDecoder ??= new WicImageDecoder();
        // PDF pages come from the renderer this process's architecture keeps.
        PageRasterizer.Source = WindowsPdfPageSource.ForThisProcess();

        return new MainViewModel(
            engine.Process,
            new TrialLicenseGate(isTrial),
            journalPath,
            settings);
    }

    /// <summary>
    /// Connects the view model's requests for folders, files and answers to the
    /// standard dialogs.
    /// </summary>
    private static void WireDialogs(MainViewModel vm)
    {
        vm.PickInputFolder = () =>
        {
            var dialog = new OpenFolderDialog { Title = Strings.Dialog_ChooseInputFolder };
            return dialog.ShowDialog() == true ? dialog.FolderName : null;
        };

        vm.PickInputFiles = () =>
        {
            var dialog = new OpenFileDialog
            {
                Title = InputText.ChooseTitle,
                Multiselect = true,
                Filter = InputText.WindowsFilter,
            };
            return dialog.ShowDialog() == true ? dialog.FileNames : null;
        };

        vm.PickExportFolder = () =>
        {
            var dialog = new OpenFolderDialog { Title = Strings.Dialog_ChooseExportFolder };
            return dialog.ShowDialog() == true ? dialog.FolderName : null;
        };

        vm.PickAppendTarget = () =>
        {
            var dialog = new OpenFileDialog
            {
                Title = Strings.Dialog_ChooseAppendTarget,
                Filter = Strings.Dialog_ExcelWorkbook + " (*.xlsx)|*.xlsx",
            };
            if (dialog.ShowDialog() != true) return null;
            // Appends always go to the contracts table.
            return (dialog.FileName, "tblContracts");
        };

        vm.Notify = message =>
            System.Windows.MessageBox.Show(message, "ZenriTra", MessageBoxButton.OK, MessageBoxImage.Information);

        // Asked before the window closes with work not yet exported.
        vm.AskBeforeClosing = () =>
            System.Windows.MessageBox.Show(
                Strings.Dialog_UnexportedMessageYesNoCancel,
                Strings.Dialog_UnexportedTitle,
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning,
                MessageBoxResult.Cancel) switch
        {
            MessageBoxResult.Yes => CloseChoice.Export,
            MessageBoxResult.No => CloseChoice.Discard,
            _ => CloseChoice.Cancel,
        };
    }

    /// <summary>
    /// Processes a folder as the window would after Open, resuming or not, and reports
    /// what came out, without the window.
    /// </summary>
    private static int RunBatch(string[] args)
    {
        if (args.Length < 3)
        {
            System.Console.Error.WriteLine(
                "usage: ZenriTra --batch <folder> <journal> [--resume] [--models <dir>]");
            return 2;
        }
        string folder = args[1];
        string journal = args[2];
        bool resume = args.Contains("--resume");

        // --models runs the same probe against a specific model set.
        var modelsTag = Array.IndexOf(args, "--models");
        // "--models" as the last argument is ignored rather than rejected, and the configured
        // models folder applies.
        var modelsDir = modelsTag >= 0 && modelsTag + 1 < args.Length ? args[modelsTag + 1] : null;

        // Batch runs without the trial gate, so its counts show full processing.
        var vm = BuildViewModel(journal, isTrial: false, modelsDir);
        var notes = new List<string>();
        vm.Notify = notes.Add;

        // The resume state is read before any inputs are added, so it reflects the journal on
        // disk.
        bool canResume = vm.CanResume;
        System.Console.WriteLine("mode        : " + (resume ? "resume" : "fresh"));
        System.Console.WriteLine($"resumable   : {canResume}");

        if (!resume)
            vm.AddInputs(new[] { folder });
        // On a resume no inputs are added here, so the input count is printed as -1.
        System.Console.WriteLine($"inputs      : {(resume ? -1 : vm.PendingInputCount)}");
        System.Console.Out.Flush();

        var timer = System.Diagnostics.Stopwatch.StartNew();
        // The batch runs off the UI thread, as the button command does.
        (resume
            ? System.Threading.Tasks.Task.Run(async () => await vm.ResumeAsync())
            : System.Threading.Tasks.Task.Run(async () => await vm.ProcessAsync())).GetAwaiter().GetResult();
        timer.Stop();

        // Distinct source files, not documents.
        int files = vm.Documents
            .Select(d => d.SourceFile)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        System.Console.WriteLine($"documents   : {vm.TotalDocuments}");
        System.Console.WriteLine($"distinct    : {files}");
        System.Console.WriteLine($"toReview    : {vm.DocumentsNeedingReview}");
        System.Console.WriteLine($"redFlags    : {vm.TotalRedFlags}");
        System.Console.WriteLine($"ocr         : {vm.Documents.Count(d => d.FromOcr)}");
        System.Console.WriteLine($"elapsed_s   : {timer.Elapsed.TotalSeconds:F1}");
        System.Console.WriteLine("status      : " + vm.StatusMessage);
        foreach (var note in notes)
            System.Console.WriteLine("note        : " + note);
        System.Console.Out.Flush();
        // Exit code 1 means nothing was processed; flagged or unreviewed documents still exit 0.
        return vm.TotalDocuments > 0 ? 0 : 1;
    }

    /// <summary>
    /// The append probe: processes the specimen showcase, then appends what came out to a
    /// table of an existing workbook without opening the window. <c>--create</c> writes a
    /// new workbook instead. The run uses a scratch folder that is removed afterwards.
    /// </summary>
    private static int RunAppend(string[] args)
    {
        if (args.Length < 3)
        {
            System.Console.Error.WriteLine("usage: ZenriTra --append <target.xlsx> <table>");
            return 2;
        }
        string target = args[1];
        string table = args[2];

        // The engine is replaced by a canned extraction of the showcase specimen.
        string scratch = ShellPaths.HarnessScratch("append");

        (var paths, IReadOnlyList<PlacedValue> placed) = SpecimenSet.Write(
            System.IO.Path.Combine(scratch, "specimen"));

        var notes = new List<string>();
        // Only the first specimen path is processed, and its result is canned, so the export
        // content is the same on every run.
        DocumentResult composed = SpecimenSet.ComposedShowcase(paths[0], placed);
        var vm = new MainViewModel(
            _ => composed,
            new TrialLicenseGate(false),
            System.IO.Path.Combine(scratch, "batch.jsonl"),
            null)
        {
            Notify = notes.Add,
        };
        vm.AddInputs(new[] { paths[0] });
        // The same seam the Process button uses, off the UI thread.
        System.Threading.Tasks.Task.Run(async () => await vm.ProcessAsync()).GetAwaiter().GetResult();

        if (args.Contains("--create"))
        {
            XlsxExporter.WriteNew(vm.CurrentDataset(), target, null);
            System.Console.WriteLine("created     : " + target);
            System.Console.WriteLine($"documents   : {vm.TotalDocuments}");
            System.Console.Out.Flush();
            // The scratch folder is removed on both the create and append paths; a failed delete
            // does not change the exit code.
            try { System.IO.Directory.Delete(scratch, recursive: true); } catch { }
            return 0;
        }

        vm.PickAppendTarget = () => (target, table);
        System.Threading.Tasks.Task.Run(async () => await vm.AppendAsync()).GetAwaiter().GetResult();

        System.Console.WriteLine($"documents   : {vm.TotalDocuments}");
        System.Console.WriteLine("status      : " + vm.StatusMessage);
        foreach (var note in notes)
            System.Console.WriteLine("note        : " + note);
        System.Console.Out.Flush();
        try { System.IO.Directory.Delete(scratch, recursive: true); } catch { }
        // The append path exits 0 whatever the append did; its outcome is visible only in the
        // printed status and notes.
        return 0;
    }

    /// <summary>
    /// Writes the specimen documents to a folder, runs each through the engine without OCR
    /// and checks the outcome against what each specimen is designed to produce.
    /// Exit code <c>0</c> when every specimen matches, <c>1</c> on any mismatch.
    /// </summary>
    private static int RunSpecimens(string dir)
    {
        List<string> paths = SpecimenSet.Write(dir).Item1;
        var engine = new ZenriTraEngine();
        var mismatches = new List<string>();
        System.Console.WriteLine($"wrote     : {paths.Count} specimen(s) -> {dir}");

        // Zip pairs specimens with expectations by position and stops at the shorter list, so both
        // lists must keep the same order and length.
        foreach (var (path, expect) in paths.Zip(SpecimenSet.Expected))
        {
            DocumentResult result = engine.Process(path);
            var found = result.Fields
                .Where(f => !string.IsNullOrWhiteSpace(f.Value))
                .Select(f => f.Name)
                .ToHashSet();
            string[] flags = result.RedFlags
                .Select(f => f.Code)
                .Distinct()
                .OrderBy(c => c)
                .ToArray();
            // A field counts as high only if it also has a value, while every field below High
            // counts as to review, empty ones included.
            int high = result.Fields.Count(f => f.Confidence == Confidence.High && !string.IsNullOrWhiteSpace(f.Value));
            int toReview = result.Fields.Count(f => f.Confidence != Confidence.High);

            System.Console.WriteLine(
                $"{expect.FileName,-30} {result.FormFamily ?? "generic",-8} {result.Tier,-13} {found.Count,2} value(s), {high,2} high, {toReview,2} to review, flags [{string.Join(" ", flags)}]");

            foreach (var name in expect.FoundFields.Where(n => !found.Contains(n)))
                mismatches.Add(expect.FileName + ": expected a value for '" + name + "', got none");
            foreach (var name in expect.NotFoundFields.Where(found.Contains))
                mismatches.Add(expect.FileName + ": expected '" + name + "' to be not-found, got a value");
            foreach (var code in expect.RedFlagCodes.Where(c => !flags.Contains(c)))
                mismatches.Add(expect.FileName + ": expected red flag " + code + ", not raised");
            // Extra flags fail the run as well as missing ones, so the expected codes must list
            // every flag a specimen raises.
            foreach (var code in flags.Where(c => !expect.RedFlagCodes.Contains(c)))
                mismatches.Add(expect.FileName + ": unexpected red flag " + code);
        }

        foreach (var mismatch in mismatches)
            System.Console.Error.WriteLine("MISMATCH  : " + mismatch);
        System.Console.WriteLine(mismatches.Count == 0
            ? "verified  : every specimen extracted as designed"
            : $"FAILED    : {mismatches.Count} mismatch(es)");
        System.Console.Out.Flush();
        return mismatches.Count != 0 ? 1 : 0;
    }

    /// <summary>
    /// The installer's smoke probe: processes a folder as the window would and writes a
    /// plain report to the given file.
    ///
    /// Exit codes: <c>0</c> on a clean pass, <c>1</c> when any document carries an error
    /// flag, <c>2</c> when it was not started as intended.
    /// </summary>
    private static int RunSmoke(string[] args)
    {
        string? folder = args.Length > 1 ? args[1] : null;
        string? outFile = args.Length > 2 ? args[2] : null;
        if (folder is null || outFile is null)
        {
            // From a shortcut with no console attached this is never seen; the usage line matters
            // when the binary is run by hand.
            System.Console.Error.WriteLine("usage: ZenriTra --smoke <folder> <outfile>");
            return 2;
        }

        // Each smoke run uses its own scratch journal and never touches the operator's current
        // one.
        string journal = ShellPaths.HarnessScratch("smoke") + ".jsonl";

        var vm = BuildViewModel(journal, isTrial: false);
        var notes = new List<string>();
        vm.Notify = notes.Add;

        vm.AddInputs(new[] { folder });
        Task.Run(async () => await vm.ProcessAsync()).GetAwaiter().GetResult();

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("ZenriTra smoke run");
        sb.AppendLine($"folder   : {folder}");
        sb.AppendLine($"documents: {vm.TotalDocuments}");
        sb.AppendLine($"toReview : {vm.DocumentsNeedingReview}");
        sb.AppendLine($"redFlags : {vm.TotalRedFlags}");
        sb.AppendLine(new string('-', 60));
        foreach (var d in vm.Documents)
        {
            // FieldViewModel, not ExtractedField: the grid's rows are the view model's, and what
            // the operator counts as an answer is a value someone can read or correct.
            int values = d.Fields.Count(f => !string.IsNullOrWhiteSpace(f.Value));
            sb.AppendLine($"{d.SourceFile,-46} {(d.FromOcr ? "OCR " : "Text")} {d.FormFamily,-9} {values,2} fields  {d.RedFlagSummary}");
        }
        if (notes.Count > 0)
        {
            sb.AppendLine(new string('-', 60));
            foreach (var n in notes) sb.AppendLine("note: " + n);
        }

        // GetFullPath keeps GetDirectoryName from returning an empty string for a bare file name,
        // so the report's folder is created first.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(outFile))!);
        System.IO.File.WriteAllText(outFile, sb.ToString(), System.Text.Encoding.UTF8);
        // The scratch journal goes once the report is written.
        try { System.IO.File.Delete(journal); } catch { }

        // Only an "ERR" flag fails the smoke run; other red flags are reported but still pass.
        bool hasErrorFlag = vm.Documents.Any(d => d.RedFlags.Any(f => f.Code == "ERR"));
        return hasErrorFlag ? 1 : 0;
    }
}
