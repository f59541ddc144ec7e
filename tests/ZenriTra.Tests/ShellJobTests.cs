/*
 * Drives the shell's main-window view model end to end over real files written into new temporary
 * folders. The tests cover queuing inputs, reading a batch under a trial cap, stopping and
 * resuming, the bundled samples, field review, payment schedules, export, append, key dates and
 * closing with unsaved edits. Each test builds the view model through Program, which pairs an
 * engine's Process delegate with a trial gate, a journal path and settings. Most tests reach a
 * processed state through ProcessedSpecimens before acting on it. The journal file links separate
 * view models: one stopped mid-run leaves it behind, and a new one over the same path offers to
 * resume.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using ZenriTra.Core;
using ZenriTra.Core.Batch;
using ZenriTra.Core.Ingestion;
using ZenriTra.Core.KeyDates;
using ZenriTra.Ocr;
using ZenriTra.Shell;
using ZenriTra.Shell.Licensing;
using ZenriTra.Shell.Settings;
using ZenriTra.Shell.ViewModels;

namespace ZenriTra.Tests;

/// <summary>
/// The main window's jobs, each driven through the view model the program builds
/// (<c>new MainViewModel(engine.Process, new TrialLicenseGate(isTrial), journal, settings)</c>)
/// on specimens and photos written here.
/// </summary>
[Collection("Shell")]
public class ShellJobTests
{
    /// <summary>
    /// Each call makes a new folder whose name ends in a 32-digit hex Guid, so repeated runs do not
    /// share files. The folders are not removed afterwards.
    /// </summary>
    internal static string Scratch(string kind)
        => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"zenritra-{kind}-{Guid.NewGuid():N}")).FullName;

    /// <summary>
    /// Defaults to a new engine's Process, a full licence and AppSettings.Defaults. A test passes
    /// process to observe or intercept each document as it is read.
    /// </summary>
    internal static MainViewModel Program(string journal, bool isTrial = false, AppSettings? settings = null,
        Func<string, DocumentResult>? process = null)
        => new(process ?? new ZenriTraEngine().Process, new TrialLicenseGate(isTrial), journal, settings ?? AppSettings.Defaults);

    /// <summary>A view model whose run is stopped, as the Stop button does, once the first document is read.</summary>
    internal static MainViewModel StoppingAfterFirst(string journal)
    {
        var engine = new ZenriTraEngine();
        // Declared before the lambda so the lambda can capture it. It is assigned as soon as
        // Program returns, before any document is processed, so the null-forgiving use inside
        // always finds a value.
        MainViewModel? vm = null;
        var read = 0;
        vm = Program(journal, process: p =>
        {
            // The document is read before the stop fires, so the first one still counts as done;
            // the reopened journal later reports one of three.
            var result = engine.Process(p);
            // read counts calls, and the pre-increment makes the stop fire on the first call only.
            if (++read == 1) vm!.StopCommand.Execute(null);
            return result;
        });
        return vm;
    }

    /// <summary>A file a phone would send: JPEG bytes by their signature.</summary>
    internal static string Photo(string dir, string name)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, [0xFF, 0xD8, 0xFF, 0xE0, 0, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 0xFF, 0xD9]);
        return path;
    }

    /// <summary>
    /// Gives null both when the document has no field of that name and when the field's value is
    /// null.
    /// </summary>
    private static string? Value(DocumentViewModel doc, string name) => doc.Fields.FirstOrDefault(f => f.Name == name)?.Value;

    private static async Task<MainViewModel> ProcessedSpecimens(string dir, AppSettings? settings = null)
    {
        var input = Path.Combine(dir, "in");
        SpecimenSet.Write(input);
        SpecimenSet.WriteNeutral(input);
        var vm = Program(Path.Combine(dir, "current.jsonl"), settings: settings);
        vm.AddInputs([input]);
        await vm.ProcessAsync();
        return vm;
    }

    [Fact]
    public void Queue_takes_files_and_folders_ignores_duplicates_and_groups_loose_photos()
    {
        var dir = Scratch("queue");
        var input = Path.Combine(dir, "in");
        var (paths, _) = SpecimenSet.Write(input);
        var notes = new List<string>();
        var vm = Program(Path.Combine(dir, "current.jsonl"));
        vm.Notify = notes.Add;

        // Queuing one file and then the folder that holds it leaves three documents, not four,
        // because the second add skips the path already queued.
        vm.AddInputs([paths[0]]);
        vm.AddInputs([input]);
        Assert.Equal(3, vm.Documents.Count);
        Assert.Equal(string.Format(Strings.Status_Queued, 3), vm.StatusMessage);

        // Both inputs are already queued, so the queue is unchanged and InputText.NothingNew is
        // reported once through Notify.
        vm.AddInputs([paths[1], input]);
        Assert.Equal([InputText.NothingNew], notes);
        Assert.Equal(3, vm.PendingInputCount);

        // The photos are added as page-10 then page-2, yet the set reads back page-2 first. Names
        // are therefore ordered by their number; an ordinal string sort would put page-10 first.
        var second = Photo(dir, "page-10.jpg");
        var first = Photo(dir, "page-2.jpg");
        vm.AddInputs([second, first]);
        // The two loose photos become one queued document whose source is a photo-set file written
        // under PhotoSetFolder.
        var set = vm.Documents[^1].SourcePath;
        Assert.Equal(4, vm.Documents.Count);
        Assert.Equal(vm.PhotoSetFolder, Path.GetDirectoryName(set));
        Assert.Equal([first, second], PhotoSet.Read(set));
    }

    [Fact]
    public async Task Process_reads_the_batch_holds_a_trial_to_three_and_resumes_a_stopped_run()
    {
        var dir = Scratch("process");
        var input = Path.Combine(dir, "in");
        var (paths, _) = SpecimenSet.Write(input);
        SpecimenSet.WriteNeutral(input);
        // A fifth file, so a trial capped at three leaves two files unread.
        SpecimenSet.WriteNeutralVariant(input, "specimen-commercial-b.pdf", "LR2027", "Suite 15", "SPECIMEN TENANT FIVE");
        var journal = Path.Combine(dir, "current.jsonl");

        // Five files are queued under a trial, and the status names both the queued count and the
        // cap of three.
        var trial = Program(journal, isTrial: true);
        trial.AddInputs([input]);
        Assert.Equal(string.Format(Strings.Status_QueuedTrial, 5, 3), trial.StatusMessage);
        await trial.ProcessAsync();

        // Folder order: the two commercial files, then the clean Ejari specimen; the last two wait unread.
        Assert.Equal(3, trial.TotalDocuments);
        Assert.Equal(["specimen-ejari-dates.pdf", "specimen-ejari-flagged.pdf"],
            trial.Documents.Where(d => !d.IsProcessed).Select(d => d.SourceFile));
        var clean = trial.Documents.Single(d => d.SourceFile == SpecimenSet.Expected[0].FileName);
        Assert.All(SpecimenSet.Expected[0].FoundFields, f => Assert.False(string.IsNullOrEmpty(Value(clean, f)), f));
        Assert.Equal("9900000000000002", Value(clean, "registration_number"));
        Assert.Equal("2027-03-31", Value(clean, "end_date"));
        // Superset passes when every red-flag code the clean specimen raised is among those
        // expected for it. Fewer codes pass; an unexpected code fails.
        Assert.Superset(SpecimenSet.Expected[0].RedFlagCodes.ToHashSet(), clean.RedFlags.Select(f => f.Code).ToHashSet());
        Assert.Equal(string.Format(Strings.Status_DoneReview, trial.DocumentsNeedingReview, 3), trial.StatusMessage);
        Assert.Contains(string.Format(Strings.Summary_ReadyToParse, 2), trial.HeadlineSummary);

        // Same journal path as the trial run. This run queues only the three paths from
        // SpecimenSet.Write and stops after one is read.
        var stopped = StoppingAfterFirst(journal);
        stopped.AddInputs(paths);
        await stopped.ProcessAsync();
        Assert.True(stopped.CanResume);
        Assert.Equal(Strings.Status_Stopped, stopped.StatusMessage);

        // A fresh view model over the journal finds the stopped batch as soon as it is
        // constructed, with one of three documents done.
        var reopened = Program(journal);
        Assert.True(reopened.CanResume);
        Assert.Equal(string.Format(Strings.Status_ResumableFound, 1, 3), reopened.StatusMessage);
        await reopened.ResumeAsync();
        Assert.Equal(3, reopened.TotalDocuments);
        Assert.False(reopened.CanResume);
        // Open reads the journal back from disk, so IsComplete shows the finished batch was
        // recorded in the file.
        Assert.True(BatchJournal.Open(journal)!.IsComplete);
    }

    [Fact]
    public async Task Try_a_sample_writes_both_samples_beside_the_journal_and_reads_them()
    {
        var dir = Scratch("sample");
        // The journal sits in a journals subfolder, so the test can check that the samples land in
        // a samples folder next to it.
        var vm = Program(Path.Combine(dir, "journals", "current.jsonl"));
        await vm.TrySampleAsync();

        var samples = Path.Combine(dir, "journals", "samples");
        // English sample first, bilingual second; the index checks below rely on this order.
        Assert.Equal([Path.Combine(samples, SampleContracts.EnglishFileName), Path.Combine(samples, SampleContracts.BilingualFileName)],
            vm.Documents.Select(d => d.SourcePath));
        Assert.All(vm.Documents, d => Assert.True(d.IsProcessed));
        // For the English sample only presence is checked, against the neutral specimen's field
        // list.
        Assert.All(SpecimenSet.NeutralExpected.FoundFields, f => Assert.NotNull(Value(vm.Documents[0], f)));

        var bilingual = vm.Documents[1];
        Assert.Equal("9900000000000011", Value(bilingual, "registration_number"));
        Assert.Equal("SPECIMEN ESTATES", Value(bilingual, "landlord_name_en"));
        Assert.Equal("SPECIMEN TENANT", Value(bilingual, "tenant_name_en"));
        Assert.Equal("شركة النموذج العقارية", Value(bilingual, "landlord_name_ar"));
        Assert.Equal("مستأجر النموذج التجريبي", Value(bilingual, "tenant_name_ar"));
    }

    [Fact]
    public async Task Review_accepts_high_values_wraps_next_flagged_edits_a_date_and_places_a_field_on_its_page()
    {
        var dir = Scratch("review");
        // Day-month-year display is set so the date edit below can be typed and read in that form.
        var vm = await ProcessedSpecimens(dir, AppSettings.Defaults with { DateDisplayFormat = DateDisplayFormat.DayMonthYear });

        // Captured before accepting, so the assertion covers exactly the fields that were high
        // confidence beforehand.
        var high = vm.ProcessedDocuments.SelectMany(d => d.ReviewFields).Where(f => f.Confidence == Confidence.High).ToList();
        vm.AcceptAllHighConfidenceCommand.Execute(null);
        Assert.All(high, f => Assert.True(f.IsAccepted));
        Assert.Equal(string.Format(Strings.Status_AcceptedHigh, high.Count, vm.DocumentsNeedingReview), vm.StatusMessage);

        // Collected after the accept. The walk below must visit these fields in this
        // document-then-field order.
        var flagged = vm.ProcessedDocuments.SelectMany(d => d.FieldsNeedingReview).ToList();
        Assert.NotEmpty(flagged);
        var visited = new List<FieldViewModel>();
        // Runs one step more than there are flagged fields. The first Count steps must visit them
        // in order, and the extra step must wrap back to the first.
        for (var i = 0; i <= flagged.Count; i++)
        {
            vm.SelectNextFlagged();
            visited.Add(vm.SelectedField!);
        }
        Assert.Equal(flagged, visited.Take(flagged.Count));
        Assert.Same(flagged[0], visited[^1]);

        var doc = vm.Documents.Single(d => d.SourceFile == SpecimenSet.Expected[0].FileName);
        var start = doc.ReviewFields.Single(f => f.Name == "start_date");
        vm.ApplySettings(vm.Settings); // the display format is process-wide; take this window's again, as after Settings closes
        // The stored value 2026-04-01 is shown as 01/04/2026. Typing 15/04/2026 is parsed back to
        // ISO 2026-04-15 and marks the field edited.
        Assert.Equal("01/04/2026", start.DisplayValue);
        start.DisplayValue = "15/04/2026";
        Assert.Equal("2026-04-15", start.Value);
        Assert.Equal(FieldStatus.Edited, start.StatusKind);
        Assert.True(vm.HasUnsavedReview);

        // The window renders the page and maps the field's box onto it; the value drawn there lies inside.
        var box = SpecimenSet.Write(Path.Combine(dir, "boxes")).Boxes[0];
        var reg = doc.Fields.Single(f => f.Name == "registration_number");
        var page = PageRasterizer.Render(doc.SourcePath).First(p => p.PageNumber == reg.Provenance.Page);
        var (x, y, w, h) = ProvenanceGeometry.MapToImage(reg.Provenance, page.Height, PageRasterizer.Scale);
        var s = PageRasterizer.Scale;
        // Box y grows upward from the page bottom while image rows grow downward, so the top edge
        // is page height minus the scaled upper y. Example: page height 2000, Y 700, Height 20 and
        // scale 2 give 2000 - 720 * 2 = 560.
        var top = page.Height - (box.Y + box.Height) * s;
        // Each edge may lie one pixel outside the mapped rectangle, allowing for rounding.
        Assert.InRange(box.X * s, x - 1, x + w);
        Assert.InRange((box.X + box.Width) * s, x, x + w + 1);
        Assert.InRange(top, y - 1, y + h);
        Assert.InRange(top + box.Height * s, y, y + h + 1);
    }

    [Fact]
    public async Task Payment_rows_are_added_removed_and_generated_after_the_existing_ones()
    {
        var dir = Scratch("payments");
        var vm = Program(Path.Combine(dir, "current.jsonl"));
        vm.AddInputs([SpecimenSet.WriteNeutral(dir).Path]);
        await vm.ProcessAsync();
        var doc = vm.SelectedDocument!;
        var count = doc.Payments.Count;
        Assert.True(count > 0);

        // A manual row takes the sequence after the current count and marks the review unsaved.
        vm.SelectedPayment = doc.AddPaymentRow();
        Assert.Equal(count + 1, vm.SelectedPayment.Sequence);
        Assert.Equal(PaymentOrigin.Manual, vm.SelectedPayment.Origin);
        Assert.True(vm.HasUnsavedReview);
        doc.RemovePaymentRow(vm.SelectedPayment);
        Assert.Equal(count, doc.Payments.Count);

        // Validation is checked one rule at a time: count, then first date, then total. Each
        // failed build reports only that rule's message.
        var generator = new GeneratorViewModel { Count = 0, Frequency = ScheduleFrequency.Monthly };
        Assert.False(generator.TryBuild(out _));
        Assert.Equal(Strings.Generator_CountTooLow, generator.ValidationMessage);
        generator.Count = 3;
        generator.FirstDate = null;
        Assert.False(generator.TryBuild(out _));
        Assert.Equal(Strings.Generator_PickFirstDate, generator.ValidationMessage);
        generator.FirstDate = new DateTime(2026, 1, 31);
        generator.TotalText = "0";
        Assert.False(generator.TryBuild(out _));
        Assert.Equal(Strings.Generator_TotalNotPositive, generator.ValidationMessage);
        // The total is parsed with a thousands separator. 1,000.00 over three rows gives 333.33
        // twice and 333.34 last, so the rows sum to the exact total.
        generator.TotalText = "1,000.00";
        Assert.True(generator.TryBuild(out var rows));
        Assert.Null(generator.ValidationMessage);
        Assert.Equal(["333.33", "333.33", "333.34"], rows.Select(r => r.Amount));
        // Dates step from 31 January. February has no 31st and falls on the 28th, yet March
        // returns to the 31st, so each month is counted from the first date, not from the previous
        // row.
        Assert.Equal(["2026-01-31", "2026-02-28", "2026-03-31"], rows.Select(r => r.DueDate));

        // Generated rows continue after the highest existing sequence, not after the row count.
        var last = doc.Payments.Max(p => p.Sequence);
        doc.ApplyGeneratedRows(rows);
        Assert.Equal([last + 1, last + 2, last + 3], doc.Payments.TakeLast(3).Select(p => p.Sequence));
        Assert.Equal(1000m, doc.Payments.TakeLast(3).Sum(p => decimal.Parse(p.Amount, CultureInfo.InvariantCulture)));
    }

    [Fact]
    public async Task Export_writes_exactly_each_selection_and_refuses_a_locked_target()
    {
        var dir = Scratch("export");
        var vm = await ProcessedSpecimens(dir);

        // Each ExportSelection goes into its own folder. The returned list must equal
        // IntendedOutputs in order, and the folder must hold those files and nothing more.
        foreach (var selection in Enum.GetValues<ExportSelection>())
        {
            var folder = Path.Combine(dir, "out-" + selection);
            var written = await vm.ExportToAsync(folder, selection);
            var intended = MainViewModel.IntendedOutputs(folder, selection).ToList();
            Assert.Equal(intended, written);
            Assert.Equal(intended.Order(), Directory.GetFiles(folder).Order());
            // Everything has its own status. Other selections are described by an Export_Describe
            // resource named after the enum value.
            Assert.Equal(selection == ExportSelection.Everything
                    ? string.Format(Strings.Status_ExportedEverything, folder)
                    : string.Format(Strings.Status_Exported, Strings.ResourceManager.GetString("Export_Describe" + selection), folder),
                vm.StatusMessage);
        }

        var locked = Directory.CreateDirectory(Path.Combine(dir, "locked")).FullName;
        var book = Path.Combine(locked, "contracts.xlsx");
        File.WriteAllText(book, "held");
        // FileShare.None holds the workbook exclusively while the export is attempted, and the
        // export must return null.
        using (new FileStream(book, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Null(await vm.ExportToAsync(locked, ExportSelection.Everything));
        Assert.Equal(string.Format(Strings.Guard_Locked, "contracts.xlsx"), vm.StatusMessage);
        // Only the held workbook remains, with its text unchanged, so a refused export writes
        // nothing into the target folder.
        Assert.Equal([book], Directory.GetFiles(locked));
        Assert.Equal("held", File.ReadAllText(book));
    }

    [Fact]
    public async Task Append_reports_an_append_a_fallback_and_a_refusal()
    {
        var dir = Scratch("append");
        var vm = await ProcessedSpecimens(dir);
        var folder = Path.Combine(dir, "books");
        // Only the contracts workbook is exported, and a copy of it serves as a second append
        // target.
        await vm.ExportToAsync(folder, ExportSelection.ContractsWorkbook);
        var book = Path.Combine(folder, "contracts.xlsx");
        var other = Path.Combine(dir, "other.xlsx");
        File.Copy(book, other);

        // PickAppendTarget takes the place of the file dialog, returning a workbook path and a
        // table name.
        vm.PickAppendTarget = () => (book, "tblContracts");
        await vm.AppendAsync();
        // Appending to a table the workbook has reports the table name and the single backup left
        // beside the workbook.
        Assert.Equal(string.Format(Strings.Status_Appended, "tblContracts", Assert.Single(Directory.GetFiles(folder, "*.bak"))),
            vm.StatusMessage);

        // The copy lacks a table of this name, so the append falls back to a new sheet, again with
        // a backup named after the file.
        vm.PickAppendTarget = () => (other, "tblElsewhere");
        await vm.AppendAsync();
        Assert.Equal(string.Format(Strings.Status_AppendNewSheet, Assert.Single(Directory.GetFiles(dir, "other.xlsx.*.bak"))),
            vm.StatusMessage);

        // A path that does not exist is refused, and the refusal creates no file there.
        var missing = Path.Combine(dir, "missing.xlsx");
        vm.PickAppendTarget = () => (missing, "tblContracts");
        await vm.AppendAsync();
        Assert.Equal(Strings.Append_RefusedMissing, vm.StatusMessage);
        Assert.False(File.Exists(missing));
    }

    [Fact]
    public async Task Key_dates_list_rows_and_notes_show_their_source_and_save_confirmed_dates_only()
    {
        var dir = Scratch("keydates");
        var vm = await ProcessedSpecimens(dir);
        var keyDates = vm.KeyDates;
        // Rows and notes are checked only after Refresh builds them from the processed documents.
        keyDates.Refresh();

        // Each processed document contributes one start row and one end row; payment-due rows are
        // not counted here.
        Assert.Equal(vm.ProcessedDocuments.Count * 2, keyDates.Rows.Count(r => r.Date.Kind is KeyDateKind.Start or KeyDateKind.End));
        // None of the specimens gives notice days, so each document gets one note naming its
        // registration number, in document order.
        Assert.Equal(vm.ProcessedDocuments.Select(d => string.Format(Strings.KeyDates_NoNoticeDays, Value(d, "registration_number"))),
            keyDates.Notes);

        var end = keyDates.Rows.First(r => r.Date.Kind == KeyDateKind.End);
        // ShowSource moves the main window's selection to the row's document and to the field or
        // payment row it came from.
        keyDates.ShowSource(end);
        Assert.Same(end.Document, vm.SelectedDocument);
        Assert.Equal("end_date", vm.SelectedField!.Name);
        var payment = keyDates.Rows.First(r => r.Date.Kind == KeyDateKind.PaymentDue);
        keyDates.ShowSource(payment);
        Assert.Same(payment.Document, vm.SelectedDocument);
        Assert.Equal(payment.Date.PaymentSequence, vm.SelectedPayment!.Sequence);
        Assert.Equal(Strings.KeyDates_Unconfirmed, payment.Hint);

        var ics = Path.Combine(dir, "key-dates.ics");
        keyDates.PickCalendarPath = () => ics;
        keyDates.SaveCalendarCommand.Execute(null);
        // At least one date is unconfirmed, so an event count equal to ConfirmedCount proves
        // unconfirmed dates were left out of the calendar.
        Assert.True(keyDates.UnconfirmedCount > 0);
        Assert.Equal(keyDates.ConfirmedCount, Regex.Count(File.ReadAllText(ics), "BEGIN:VEVENT"));
        Assert.Equal(string.Format(Strings.KeyDates_Saved, keyDates.ConfirmedCount, ics), keyDates.Status);
    }

    [Fact]
    public async Task Close_with_unexported_edits_exports_discards_or_stays()
    {
        var dir = Scratch("close");
        var exports = Directory.CreateDirectory(Path.Combine(dir, "exports")).FullName;
        var vm = await ProcessedSpecimens(dir, AppSettings.Defaults with { DefaultExportFolder = exports });
        var asked = 0;
        vm.AskBeforeClosing = () => { asked++; return CloseChoice.Cancel; };
        // With nothing edited, the window closes without asking.
        Assert.True(await vm.RequestCloseAsync());
        Assert.Equal(0, asked);

        vm.Documents[1].ReviewFields.Single(f => f.Name == "building_name").Value = "SPECIMEN RESIDENCES 5";
        Assert.True(vm.HasUnsavedReview);
        // An edit after processing makes closing ask first, and Cancel keeps the window open.
        Assert.False(await vm.RequestCloseAsync());
        Assert.Equal(1, asked);

        vm.AskBeforeClosing = () => CloseChoice.Discard;
        Assert.True(await vm.RequestCloseAsync());
        // Discard closes without writing anything to the default export folder.
        Assert.Empty(Directory.GetFiles(exports));

        vm.AskBeforeClosing = () => CloseChoice.Export;
        // Export writes to DefaultExportFolder before closing and clears the unsaved flag, and the
        // edited building name appears in the contracts CSV.
        Assert.True(await vm.RequestCloseAsync());
        Assert.False(vm.HasUnsavedReview);
        Assert.Contains("SPECIMEN RESIDENCES 5", File.ReadAllText(Path.Combine(exports, "contracts.csv")));
    }
}

/// <summary>Points the per-user data folder at a scratch folder before anything reads it, so no test touches a real profile.</summary>
internal static class ScratchUserData
{
    /// <summary>
    /// A module initializer runs when the test assembly loads, before any test code, and sets
    /// XDG_DATA_HOME to a new scratch folder.
    /// </summary>
    [ModuleInitializer]
    internal static void Redirect()
        => Environment.SetEnvironmentVariable("XDG_DATA_HOME", ShellJobTests.Scratch("userdata"));
}
