/*
 * Produces a set of PNG evidence frames and a text index without showing any window. Each scenario
 * writes synthetic specimen files, gives them to its own MainViewModel and unshown MainWindow, and
 * runs processing to completion on the current thread's dispatcher through RunOnDispatcher. It
 * then sets the selection and passes the window's content root to SaveAt, which lays it out, pumps
 * the dispatcher and encodes a PNG on a white background. A summary builds up beside the captures
 * and goes to FRAMES.txt and the console. Checks on document counts, extracted values, expected
 * flags, Arabic names and a banned-token scan then choose exit code 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZenriTra.Core;
using ZenriTra.Shell.Licensing;
using ZenriTra.Shell.Settings;
using ZenriTra.Shell.ViewModels;

namespace ZenriTra.Shell;

/// <summary>
/// Renders store evidence frames to PNG without a desktop session and without showing a window.
/// </summary>
internal static class Frames
{
    /// <summary>
    /// Logical canvas size in WPF units. SaveAt multiplies it by scale only for the pixel output,
    /// so 1240x760 at scale 1.5 becomes a 1860x1140 PNG with the same layout.
    /// </summary>
    internal const int DefaultWidth = 1240;
    internal const int DefaultHeight = 760;

    /// <summary>
    /// Renders every evidence frame into <paramref name="outDir"/>.
    /// </summary>
    /// <param name="scale">
    /// DPI multiplier for the PNG output. The default renders at 1.0 (96 DPI).
    /// </param>
    public static int Render(string outDir, int width = DefaultWidth, int height = DefaultHeight, double scale = 1.0)
    {
        // Creating an existing directory does nothing. Frames from an earlier run are overwritten
        // because SaveAt opens each file with File.Create.
        Directory.CreateDirectory(outDir);
        var specimen = Path.Combine(outDir, "specimen");
        // inputs is used again later: inputs[0] and placed build the composed frame, and
        // inputs.Count is the document count the main batch must reach for the run to pass.
        var (inputs, placed) = SpecimenSet.Write(specimen);
        var scratch = ShellPaths.HarnessScratch("frames") + ".jsonl";
        // First of several independent view models. Each scenario gets its own scratch path, so
        // one batch's persisted state never mixes with another's.
        var vm = new MainViewModel(new ZenriTraEngine().Process, new TrialLicenseGate(false), scratch);
        var notes = new List<string>();
        // Every view model below sends its notifications into this one list, and the list is
        // printed as "note" lines at the end of the summary.
        vm.Notify = notes.Add;
        var window = new MainWindow { DataContext = vm };
        // The window is built but never shown; only its content root is measured and rendered. The
        // cast throws if the window's Content is not a FrameworkElement.
        var root = (FrameworkElement)window.Content;
        var summary = new StringBuilder();
        summary.AppendLine("ZenriTra --frames");
        summary.AppendLine($"surface   : {width}x{height} logical px, off-screen RenderTargetBitmap, no window shown");
        summary.AppendLine($"specimen  : synthetic, generated at {specimen} (no corpus data, no PII)");
        summary.AppendLine("source    : frames 01-04 render what the real engine extracted from those pages;");
        summary.AppendLine("            frame 05 is COMPOSED and is labelled as such on its own line.");
        summary.AppendLine();
        // The local function captures the main window's root and the caller's size and scale, so
        // Save always shoots that window. The other windows call SaveAt directly with their own
        // roots.
        void Save(string path) => SaveAt(root, path, width, height, scale);

        // Captured before any input is added, so this frame shows the state with no documents
        // loaded.
        Save(Path.Combine(outDir, "01-empty.png"));
        summary.AppendLine("01-empty.png            first-run state, no documents loaded");

        vm.AddInputs(inputs);
        // AddInputs changes reach the visual tree through dispatcher-queued binding work, so the
        // pump has to run before the "queued" capture.
        Pump();
        Save(Path.Combine(outDir, "01b-queued.png"));
        summary.AppendLine("01b-queued.png          " + vm.DocumentsReadyToParse +
            " document(s) queued and listed under \"Ready to parse\", before Process has been pressed");

        // Only the written file path (Item1) is kept. A separate view model and window keep this
        // single-document batch apart from the shared batch in vm.
        var neutral = SpecimenSet.WriteNeutral(Path.Combine(outDir, "specimen-neutral")).Item1;
        var neutralScratch = ShellPaths.HarnessScratch("frames-n") + ".jsonl";
        var neutralVm = new MainViewModel(new ZenriTraEngine().Process, new TrialLicenseGate(false), neutralScratch)
        {
            Notify = notes.Add,
        };
        var neutralWindow = new MainWindow { DataContext = neutralVm };
        var neutralRoot = (FrameworkElement)neutralWindow.Content;
        neutralVm.AddInputs(new[] { neutral });
        // RunOnDispatcher blocks until processing finishes, so Documents is already filled when
        // the next line picks the first one.
        RunOnDispatcher(() => neutralVm.ProcessAsync(resume: false));
        // FirstOrDefault yields null when nothing was processed. The null-conditional chains below
        // then leave the field selection null, and the summary prints blanks and zero.
        neutralVm.SelectedDocument = neutralVm.Documents.FirstOrDefault();
        neutralVm.SelectedField = neutralVm.SelectedDocument
            ?.Fields.FirstOrDefault(f => f.Name == "contract_value");
        // The preview render is awaited after the selection changes, so the click-to-source box
        // for contract_value is in place before the capture.
        RunOnDispatcher(() => neutralWindow.PreviewRender);
        SaveAt(neutralRoot, Path.Combine(outDir, "02-review-extracted.png"), width, height, scale);
        // Counts review fields whose value is not blank. The final pass condition needs at least 8
        // here, so a sparse extraction fails the run instead of producing a thin frame.
        var neutralExtracted = neutralVm.SelectedDocument?.ReviewFields.Count(f =>
            !string.IsNullOrWhiteSpace(f.Value)) ?? 0;
        var neutralPays = neutralVm.SelectedDocument?.Payments.Count ?? 0;
        summary.AppendLine(
            $"02-review-extracted.png jurisdiction-neutral specimen as EXTRACTED, its OWN " +
            $"single-document batch: {neutralExtracted} field(s) carry a value, click-to-source box on " +
            $"contract_value, form family {neutralVm.SelectedDocument?.FormFamily}, flags " +
            $"{neutralVm.SelectedDocument?.RedFlagSummary}");
        summary.AppendLine(
            "                        PAYMENTS PANE ON THIS FRAME IS REAL: " +
            $"{neutralPays} row(s) read by the shipped reader off this page's own payment schedule, " +
            "plus an annual rent read off its base rent schedule. Nothing on this frame is composed.");
        // The empty catch keeps a failed delete from stopping the remaining frames.
        try { File.Delete(neutralScratch); } catch { /* per-run payload */ }

        // The shared batch is processed only after frame 01b, so that frame still shows the
        // documents as queued and unprocessed.
        RunOnDispatcher(() => vm.ProcessAsync(resume: false));
        // The frame is about the flagging mechanism, so it starts from the same document every
        // time rather than from whichever one the folder happened to list first.
        vm.SelectedDocument = vm.Documents.FirstOrDefault(
            d => d.SourceFile.Contains("flagged", StringComparison.Ordinal));
        vm.SelectedField = vm.SelectedDocument?.Fields.FirstOrDefault(f => f.Name == "security_deposit");
        RunOnDispatcher(() => window.PreviewRender);
        Save(Path.Combine(outDir, "03-flagged.png"));
        summary.AppendLine("03-flagged.png          flagged specimen; not-found cells and the red flags " +
            "raised from extracted values (" + vm.SelectedDocument?.RedFlagSummary + ")");

        // After accepting, SelectNextFlagged moves the selection. Because the selection changed,
        // the preview is awaited again before the capture.
        vm.AcceptAllHighConfidenceCommand.Execute(null);
        vm.SelectNextFlagged();
        RunOnDispatcher(() => window.PreviewRender);
        Save(Path.Combine(outDir, "04-after-accept-all.png"));
        summary.AppendLine("04-after-accept-all.png accepted bands applied; selection parked on the next cell needing review");

        var composedScratch = ShellPaths.HarnessScratch("frames-c") + ".jsonl";
        // The composed view model's processing delegate ignores its argument and always returns
        // this prebuilt result, so the queued file only triggers processing. Indexing inputs[0]
        // throws if the specimen set wrote no inputs.
        var composed = SpecimenSet.ComposedShowcase(inputs[0], placed);
        var composedVm = new MainViewModel(
            _ => composed, new TrialLicenseGate(false), composedScratch)
        { Notify = notes.Add };
        var composedWindow = new MainWindow { DataContext = composedVm };
        var composedRoot = (FrameworkElement)composedWindow.Content;
        composedVm.AddInputs(new[] { inputs[0] });
        RunOnDispatcher(() => composedVm.ProcessAsync(resume: false));
        // No document is selected explicitly here, so the field lookup depends on whatever
        // selection processing left. If nothing is selected, the field stays null.
        composedVm.SelectedField = composedVm.SelectedDocument?.Fields.FirstOrDefault(f => f.Name == "tenant_name_ar");
        RunOnDispatcher(() => composedWindow.PreviewRender);
        SaveAt(composedRoot, Path.Combine(outDir, "05-composed-arabic-payments.png"), width, height, scale);
        summary.AppendLine("05-composed-arabic-payments.png  COMPOSED VALUES, NOT EXTRACTED. Arabic grid rendering, " +
            "which this writer has no font to produce, plus cheque rows carrying an Arabic " +
            "bank name for the same reason. UI rendering evidence only; not usable as a screenshot of what the product reads. " +
            "ITS PAYMENTS CLAIM IS RETIRED as of 2026-08-11: frame 02 shows a payments pane filled by real extraction, so " +
            "nothing needs this frame for a schedule any more.");

        // The settings surface at 720x640, bound off-screen like the main canvas and the about window.
        var settingsScratch = ShellPaths.HarnessScratch("frames-settings") + ".json";
        // The settings and about windows are captured at fixed sizes, 720x640 and 700x620, with
        // SaveAt's default scale of 1.0, whatever scale the caller passed.
        var settingsGate = new TrialLicenseGate(true);
        var settingsWindow = new SettingsWindow(new SettingsViewModel(
            new SettingsStore(settingsScratch),
            settingsGate,
            catalog: () => null));
        SaveAt((FrameworkElement)settingsWindow.Content,
            Path.Combine(outDir, "06-settings.png"), 720, 640);
        summary.AppendLine("06-settings.png         Settings: dates, export defaults, CPU use and " +
            "engine preference, the pack section (nothing offered in this build), clear temporary files, licence");
        var aboutWindow = new AboutWindow(new AboutViewModel(
            settingsGate, AppSettings.Defaults, () => false, null, null, Strings.Store_MicrosoftStore));
        SaveAt((FrameworkElement)aboutWindow.Content,
            Path.Combine(outDir, "07-about.png"), 700, 620);
        summary.AppendLine("07-about.png            About: version, the engine the selection policy " +
            "would choose, the privacy statement, and the third-party notices shipping in-product");
        try { File.Delete(settingsScratch); } catch { /* per-run payload */ }

        // Six neutral leases, each under its own reference, unit and tenant, read by the real engine.
        var batchDir = Path.Combine(outDir, "store-batch");
        (string Name, string Ref, string Unit, string Tenant)[] batchVariants =
        [
            ("lease-suite-14.pdf", "LR2026", "Suite 14", "SPECIMEN TENANT ONE"),
            ("lease-suite-22.pdf", "LR2027", "Suite 22", "SPECIMEN TENANT TWO"),
            ("lease-unit-3a.pdf", "LR2028", "Unit 3A", "SPECIMEN TENANT THREE"),
            ("lease-office-2b.pdf", "LR2029", "Office 2B", "SPECIMEN TENANT FOUR"),
            ("renewal-suite-9.pdf", "LR2030", "Suite 9", "SPECIMEN TENANT FIVE"),
            ("lease-suite-31.pdf", "LR2031", "Suite 31", "SPECIMEN TENANT SIX"),
        ];
        // Writes one lease per tuple into the same folder. batchOk expects exactly 6 documents, so
        // the tuple count and that constant must change together.
        foreach (var (fileName, reference, unit, tenant) in batchVariants)
            SpecimenSet.WriteNeutralVariant(batchDir, fileName, reference, unit, tenant);

        var batchScratch = ShellPaths.HarnessScratch("frames-q") + ".jsonl";
        var batchVm = new MainViewModel(
            new ZenriTraEngine().Process, new TrialLicenseGate(false), batchScratch)
        { Notify = notes.Add };
        var batchWindow = new MainWindow { DataContext = batchVm };
        var batchRoot = (FrameworkElement)batchWindow.Content;
        // The folder itself, not the six file paths, is queued as this view model's single input.
        batchVm.AddInputs(new[] { batchDir });
        RunOnDispatcher(() => batchVm.ProcessAsync(resume: false));
        batchVm.AcceptAllHighConfidenceCommand.Execute(null);
        batchVm.SelectedDocument = batchVm.Documents.FirstOrDefault();
        batchVm.SelectedField = batchVm.SelectedDocument?.Fields.FirstOrDefault(f => f.Name == "security_deposit");
        RunOnDispatcher(() => batchWindow.PreviewRender);
        SaveAt(batchRoot, Path.Combine(outDir, "09-store-batch.png"), width, height, scale);
        // All three parts must hold: exactly six documents, each processed with at least 8
        // non-blank field values, and no RF06 flag on any of them. The failure message describes
        // RF06 as the duplicate-contract flag.
        var batchOk = batchVm.TotalDocuments == 6 &&
            batchVm.Documents.All(d => d.IsProcessed && d.Fields.Count(f => !string.IsNullOrWhiteSpace(f.Value)) >=8) &&
            batchVm.Documents.All(d => d.RedFlags.All(f => f.Code != "RF06"));
        summary.AppendLine(
            $"09-store-batch.png      STORE: a folder of {batchVm.TotalDocuments} neutral lease(s) READ by the real engine, " +
            "Accept all high applied, source box on security_deposit. Each is the neutral specimen " +
            $"under its own reference, unit and tenant; flags " +
            string.Join(" / ", batchVm.Documents.Select(d => d.RedFlagSummary).Distinct()));
        try { File.Delete(batchScratch); } catch { /* per-run payload */ }

        // The store about surface at 1.6x.
        var neutralAbout = new AboutViewModel(
            new TrialLicenseGate(false), AppSettings.Defaults, () => false, null, null, Strings.Store_MicrosoftStore);
        var releaseAboutRoot = (FrameworkElement)new AboutWindow(neutralAbout).Content;
        // A LayoutTransform applies before layout, so the About content is laid out 1.6 times
        // larger inside the same 1240x760 canvas. The scale argument, by contrast, only raises
        // pixel density.
        releaseAboutRoot.LayoutTransform = new ScaleTransform(1.6, 1.6);
        SaveAt(releaseAboutRoot, Path.Combine(outDir, "10-store-about-privacy.png"), width, height, scale);
        summary.AppendLine("10-store-about-privacy.png STORE: About at 1.6x filling the canvas: version, licence state, " +
            "the scan engine, the privacy statement read out of the permitted network set, and the in-product notices");

        // Frame 02's view model and window are reused here, so this capture shows the same
        // document after the accept command, with the selection moved to tenant_name_en.
        neutralVm.AcceptAllHighConfidenceCommand.Execute(null);
        neutralVm.SelectedField = neutralVm.SelectedDocument?.Fields.FirstOrDefault(f => f.Name == "tenant_name_en");
        RunOnDispatcher(() => neutralWindow.PreviewRender);
        SaveAt(neutralRoot, Path.Combine(outDir, "12-store-accept.png"), width, height, scale);
        summary.AppendLine(
            $"12-store-accept.png     STORE: frame 02's document after Accept all high; selection on {neutralVm.SelectedField?.Name ?? "(none)"}");

        // A neutral lease with no lessee line, which must raise RF05 on tenant_name_en.
        var flaggedFile = SpecimenSet.WriteNeutralMissingTenant(Path.Combine(outDir, "store-flagged"), "lease-suite-17.pdf");
        var flaggedScratch = ShellPaths.HarnessScratch("frames-f") + ".jsonl";
        var flaggedVm = new MainViewModel(
            new ZenriTraEngine().Process, new TrialLicenseGate(false), flaggedScratch)
        { Notify = notes.Add };
        var flaggedWindow = new MainWindow { DataContext = flaggedVm };
        var flaggedRoot = (FrameworkElement)flaggedWindow.Content;
        flaggedVm.AddInputs(new[] { flaggedFile });
        RunOnDispatcher(() => flaggedVm.ProcessAsync(resume: false));
        flaggedVm.SelectedDocument = flaggedVm.Documents.FirstOrDefault();
        flaggedVm.SelectedField = flaggedVm.SelectedDocument?.Fields.FirstOrDefault(f => f.Name == "landlord_name_en");
        RunOnDispatcher(() => flaggedWindow.PreviewRender);
        SaveAt(flaggedRoot, Path.Combine(outDir, "13-store-flagged.png"), width, height, scale);
        // The property pattern both checks for null and binds the document. The check passes only
        // if an RF05 flag is raised specifically on tenant_name_en.
        var flaggedOk = flaggedVm.SelectedDocument is { } fd &&
            fd.RedFlags.Any(f => f.Code == "RF05" && f.FieldName == "tenant_name_en");
        summary.AppendLine(
            $"13-store-flagged.png    STORE: a neutral lease with no lessee line printed; flags " +
            $"{flaggedVm.SelectedDocument?.RedFlagSummary}; empty tenant cell, selection on landlord_name_en");
        try { File.Delete(flaggedScratch); } catch { /* per-run payload */ }

        var settingsDemoScratch = ShellPaths.HarnessScratch("frames-settings-s") + ".json";
        var settingsDemoRoot = (FrameworkElement)new SettingsWindow(new SettingsViewModel(
            new SettingsStore(settingsDemoScratch), new TrialLicenseGate(false),
            catalog: () => null)).Content;
        settingsDemoRoot.LayoutTransform = new ScaleTransform(1.6, 1.6);
        SaveAt(settingsDemoRoot, Path.Combine(outDir, "14-store-settings.png"), width, height, scale);
        summary.AppendLine("14-store-settings.png   STORE: Settings at 1.6x, purchased state: dates, exports, processor use");
        try { File.Delete(settingsDemoScratch); } catch { /* per-run payload */ }

        // The Arabic specimen READ by the real engine; regional terms are allowed on this frame only.
        var arabicOk = true;
        // When the fixture is not found in any ancestor directory, the frame is skipped and
        // arabicOk stays true, so a missing fixture does not fail the run.
        var arabicSource = FindRepoFile(Path.Combine("fixtures", "specimen-ejari-arabic.pdf"));
        if (arabicSource is null)
        {
            summary.AppendLine("15-store-arabic.png     SKIPPED: fixtures/specimen-ejari-arabic.pdf not found above the exe");
        }
        else
        {
            var arabicDir = Path.Combine(outDir, "store-arabic");
            Directory.CreateDirectory(arabicDir);
            var arabicSheet = Path.Combine(arabicDir, "tenancy-contract-arabic.pdf");
            // The fixture is copied into the output folder under a fixed name. overwrite: true
            // lets a rerun into the same outDir succeed.
            File.Copy(arabicSource, arabicSheet, overwrite: true);
            var arabicScratch = ShellPaths.HarnessScratch("frames-a") + ".jsonl";
            var arabicVm = new MainViewModel(
                new ZenriTraEngine().Process, new TrialLicenseGate(false), arabicScratch)
            {
                Notify = notes.Add,
            };
            var arabicWindow = new MainWindow { DataContext = arabicVm };
            var arabicRoot = (FrameworkElement)arabicWindow.Content;
            arabicVm.AddInputs(new[] { arabicSheet });
            RunOnDispatcher(() => arabicVm.ProcessAsync(resume: false));
            arabicVm.AcceptAllHighConfidenceCommand.Execute(null);
            arabicVm.SelectedDocument = arabicVm.Documents.FirstOrDefault();
            arabicVm.SelectedField = arabicVm.SelectedDocument?.Fields.FirstOrDefault(f => f.Name == "landlord_name_ar");
            RunOnDispatcher(() => arabicWindow.PreviewRender);
            SaveAt(arabicRoot, Path.Combine(outDir, "15-store-arabic.png"), width, height, scale);
            var arabicDoc = arabicVm.SelectedDocument;
            // Both the Arabic landlord name and the Arabic tenant name must carry a non-blank
            // value. Either one missing fails the run.
            arabicOk = arabicDoc is not null &&
                arabicDoc.Fields.Any(f => f.Name == "landlord_name_ar" && !string.IsNullOrWhiteSpace(f.Value)) &&
                arabicDoc.Fields.Any(f => f.Name == "tenant_name_ar" && !string.IsNullOrWhiteSpace(f.Value));
            summary.AppendLine("15-store-arabic.png     STORE, LAST: the Arabic specimen READ by the real engine, " +
                $"Accept all high applied, source box on {arabicVm.SelectedField?.Name ?? "(none)"}; " +
                $"flags {arabicDoc?.RedFlagSummary}. Regional template and AED allowed on this shot only");
            try { File.Delete(arabicScratch); } catch { /* per-run payload */ }
        }

        // Banned-token scan: the about lines and every value shown on the neutral, batch and
        // flagged frames must carry no regional template name or currency code.
        var banned = new Regex(@"\b(ejari|AED|Dubai|Emirates|UAE|GCC|Gulf)\b", RegexOptions.IgnoreCase);
        // Only the neutral, batch and flagged view models are scanned. The shared, composed and
        // Arabic batches are outside this check.
        var ledgerDocs = neutralVm.Documents.Concat(batchVm.Documents).Concat(flaggedVm.Documents);
        var shownTexts = new List<(string Source, string? Text)>
        {
            ("About licence line", neutralAbout.LicenceLine),
            ("About engine line", neutralAbout.EngineLine),
            ("About route line", neutralAbout.RouteLine),
            ("About privacy line", neutralAbout.PrivacyLine),
            ("About notices", neutralAbout.NoticesText),
        };
        foreach (var d in ledgerDocs)
        {
            shownTexts.Add(("file name", d.SourceFile));
            shownTexts.Add((d.SourceFile + " form family", d.FormFamily));
            shownTexts.AddRange(d.RedFlags.Select(f => (d.SourceFile + " flag " + f.Code, f.Message)));
            shownTexts.AddRange(d.Fields.Select(f => (d.SourceFile + " field " + f.Name, f.DisplayValue)));
            shownTexts.AddRange(d.Payments.Select(p =>
                ($"{d.SourceFile} payment {p.Sequence}", $"{p.Currency} {p.ChargeLabel} {p.BankName}")));
        }
        // The Where filter guarantees the text is not null. Match is run again to report the first
        // offending token next to its source label.
        var leaks = shownTexts.Where(
            s => s.Text is not null && banned.IsMatch(s.Text))
            .Select(s => $"'{banned.Match(s.Text!).Value}' in {s.Source}")
            .ToList();
        summary.AppendLine(leaks.Count == 0
            ? "store     : 09 and 10 checked; no template name or currency code in anything they show"
            : $"store     : LEAK, {leaks.Count} banned token(s): {string.Join("; ", leaks)}");

        summary.AppendLine();
        // The totals and the per-document lines below come only from the shared batch in vm, not
        // from the other scenarios.
        summary.AppendLine($"documents : {vm.TotalDocuments}, to review {vm.DocumentsNeedingReview}, flags {vm.TotalRedFlags}");
        foreach (var d in vm.Documents)
        {
            // {,-30} pads the file name to 30 characters on the left-aligned side, and {,2}
            // right-aligns the value count in two columns, so the rows line up.
            summary.AppendLine(
                $"extracted : {d.SourceFile,-30} {d.FormFamily,-8} " +
                $"{d.Fields.Count(f => !string.IsNullOrWhiteSpace(f.Value)),2} value(s), " +
                $"{d.Fields.Count(f => f.NeedsReview)} to review, flags {d.RedFlagSummary}");
        }

        foreach (var note in notes)
            summary.AppendLine("note      : " + note);

        var index = Path.Combine(outDir, "FRAMES.txt");
        // The index is written before any pass or fail is decided, so FRAMES.txt exists even when
        // the run ends with exit code 1.
        File.WriteAllText(index, summary.ToString(), Encoding.UTF8);
        try
        {
            // Both deletes share one try, so an exception from the first one skips the second.
            File.Delete(scratch);
            File.Delete(composedScratch);
        }
        catch
        {
            // A scratch file in %LOCALAPPDATA% is not worth a critical path.
        }

        Console.WriteLine(summary);
        // The shared batch must have processed every specimen input, and the neutral batch must
        // hold exactly one document with at least 8 extracted values.
        var ok = vm.TotalDocuments == inputs.Count
            && neutralVm.TotalDocuments == 1
            && neutralExtracted >= 8;
        if (!ok)
        {
            Console.Error.WriteLine(
                $"FAIL: {vm.TotalDocuments}/{inputs.Count} shared documents, " +
                $"{neutralVm.TotalDocuments}/1 neutral document, {neutralExtracted} extracted values on " +
                "the neutral specimen. The frames would depict a surface the engine did not produce.");
        }

        if (!batchOk)
        {
            Console.Error.WriteLine(
                $"FAIL: frame 09 read {batchVm.TotalDocuments}/6 documents, or one extracted fewer than 8 " +
                "values, or a duplicate-contract flag fired across the batch.");
        }

        if (!flaggedOk)
        {
            Console.Error.WriteLine(
                "FAIL: frame 13's lease raised no RF05 on tenant_name_en; it would depict a flag the engine did not raise.");
        }

        if (!arabicOk)
            Console.Error.WriteLine("FAIL: frame 15 read no Arabic landlord or tenant name; it would depict Arabic the engine did not read.");
        foreach (var leak in leaks)
            Console.Error.WriteLine("FAIL: store frame shows " + leak);
        // Returns 0 only when all five conditions hold. Any failure has already written its FAIL
        // line to standard error, and the method returns 1.
        return ok && batchOk && flaggedOk && arabicOk && leaks.Count == 0 ? 0 : 1;
    }

    /// <summary>Walks up from the application base directory looking for <paramref name="relative"/>.</summary>
    private static string? FindRepoFile(string relative)
    {
        // Starts at the application base directory and checks each ancestor up to the filesystem
        // root, where Parent is null and the loop ends. The nearest match wins.
        for (var dir = new System.IO.DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, relative);
            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// Lays the window out at its <b>logical</b> size, then rasterises at <paramref name="scale"/>
    /// times that density so the text is sharp. Laying out at the scaled size instead would scale
    /// the shell too.
    /// </summary>
    private static void SaveAt(FrameworkElement root, string path, int width, int height, double scale = 1.0)
    {
        // Two layout passes let content that appears only after the first pump, such as items
        // added by bindings, get measured and arranged before rendering.
        for (int round = 0; round < 2; round++)
        {
            root.Measure(new Size(width, height));
            root.Arrange(new Rect(0, 0, width, height));
            root.UpdateLayout();
            Pump();
        }

        // Example: width 1240 and height 760 at scale 1.25 give 1550x950 pixels at 120 DPI. That
        // pixel size still maps back to 1240x760 logical units, so the layout is unchanged.
        var px = (int)Math.Round(width * scale);
        var py = (int)Math.Round(height * scale);
        var dpi = 96 * scale;

        // Pbgra32 keeps alpha, so any area the visual tree leaves transparent stays transparent in
        // this first bitmap.
        var shot = new RenderTargetBitmap(px, py, dpi, dpi, PixelFormats.Pbgra32);
        shot.Render(root);

        // The first bitmap is composited over a white rectangle, so the saved PNG is opaque where
        // the window itself painted nothing.
        var drawing = new DrawingVisual();
        using (var context = drawing.RenderOpen())
        {
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            // These rectangles are in logical units. Rendering the drawing at the same DPI maps
            // them back onto the full pixel size.
            context.DrawImage(shot, new Rect(0, 0, width, height));
        }

        var bitmap = new RenderTargetBitmap(px, py, dpi, dpi, PixelFormats.Pbgra32);
        bitmap.Render(drawing);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create truncates any existing file, and the using declaration closes the stream
        // after the encoder has written it.
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>Yields to the dispatcher deep enough for bindings and dispatcher-posted layout work.</summary>
    private static void Pump()
    {
        // A synchronous Invoke at SystemIdle priority returns only after all higher-priority
        // queued work has run. Four rounds also cover work that was posted while earlier work ran.
        for (int i = 0; i < 4; i++)
            Dispatcher.CurrentDispatcher.Invoke(static () => { }, System.Windows.Threading.DispatcherPriority.SystemIdle);
    }

    /// <summary>
    /// Runs an async body to completion on the WPF dispatcher and rethrows its failure.
    /// </summary>
    /// <remarks>
    /// The body is posted with <see cref="Dispatcher.BeginInvoke(DispatcherPriority, Delegate)"/> and a
    /// <see cref="DispatcherFrame"/> pumps until the post completes. An exception is captured inside
    /// the continuation and rethrown once the frame drains.
    /// </remarks>
    private static void RunOnDispatcher(Func<Task> work)
    {
        // The failure is captured in the continuation instead of escaping into the dispatcher. It
        // is rethrown on the caller's stack once the nested frame exits.
        Exception? failure = null;
        var frame = new DispatcherFrame();
        Dispatcher.CurrentDispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new Func<Task>(async () =>
            {
                // work() is called inside the try, so an exception it throws before returning a
                // Task is captured just like a faulted await. ConfigureAwait(true) resumes on the
                // dispatcher being pumped.
                try { await work().ConfigureAwait(true); }
                catch (Exception e) { failure = e; }
                finally { frame.Continue = false; }
            }));
        // PushFrame runs a nested message loop that keeps the awaited continuations moving while
        // the caller is blocked. It returns once the finally block clears Continue, whether the
        // work succeeded or failed.
        Dispatcher.PushFrame(frame);
        if (failure is not null)
            throw failure;
    }
}
