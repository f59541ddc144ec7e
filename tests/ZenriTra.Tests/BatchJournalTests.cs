/*
 * Checks that BatchRunner and BatchJournal together survive a crash. A run is cancelled after the
 * third of four inputs and a torn line is appended to the journal; the resumed run must continue
 * from the journal without reprocessing finished files. The test also checks that a failing file
 * is recorded as an ERR result instead of stopping the batch. Finally, a journal holding a result
 * for a source outside its inputs must not count as complete.
 */
using ZenriTra.Core;
using ZenriTra.Core.Batch;
using static ZenriTra.Tests.KeyDateTests;

namespace ZenriTra.Tests;

public sealed class BatchJournalTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zenritra-journal-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void A_crash_in_one_file_is_recorded_and_a_resumed_run_reuses_the_journal()
    {
        var journalPath = Path.Combine(_dir, "batch.journal");
        var inputs = new[] { "a.pdf", "b.pdf", "c.pdf", "d.pdf" }.Select(n => Path.Combine(_dir, n)).ToList();
        var calls = new List<string>();
        // Records each call and throws for b.pdf, so the test can see which files ran and how a
        // failure is recorded.
        DocumentResult Process(string path)
        {
            calls.Add(Path.GetFileName(path));
            if (path.EndsWith("b.pdf")) throw new InvalidDataException("bad xref");
            return Doc(Path.GetFileName(path), [F("registration_number", "R-" + Path.GetFileName(path))]);
        }

        // The first run is stopped after the third file, as a Stop (or a kill) would leave it.
        using var cts = new CancellationTokenSource();
        var first = BatchJournal.Create(journalPath, inputs);
        Assert.Throws<OperationCanceledException>(() => new BatchRunner(Process).Run(first,
            new SyncProgress(p => { if (p.Index == 3) cts.Cancel(); }), cts.Token));
        // A partial JSON line, as a killed process could leave; OpenOrCreate must still read the
        // three complete entries.
        File.AppendAllText(journalPath, "{\"Source\":\"d.pd");   // a line torn by the crash

        var resumed = BatchJournal.OpenOrCreate(journalPath, inputs);
        Assert.Equal(3, resumed.CompletedResults.Count);
        var seen = new List<BatchProgress>();
        var results = new BatchRunner(Process).Run(resumed, new SyncProgress(seen.Add));

        // Each file was processed exactly once across both runs: a, b and c in the first run, and
        // d only in the second.
        Assert.Equal(["a.pdf", "b.pdf", "c.pdf", "d.pdf"], calls);
        // Progress marks the three files restored from the journal as Resumed, and d as freshly
        // run.
        Assert.Equal([true, true, true, false], seen.Select(p => p.Resumed));
        Assert.Equal(["a.pdf", "b.pdf", "c.pdf", "d.pdf"], results.Select(r => r.SourceFile));
        Assert.Equal("R-a.pdf", results[0].Field("registration_number")!.Value);
        var err = Assert.Single(results[1].RedFlags);
        Assert.Equal(("ERR", "Processing failed: InvalidDataException: bad xref"), (err.Code, err.Message));
        Assert.True(BatchJournal.Open(journalPath)!.IsComplete);

        // A result for a source outside the inputs leaves the journal unfinished, so it resumes.
        var half = BatchJournal.Create(journalPath, inputs.Take(2));
        half.RecordItem(inputs[0], JournalItemStatus.Done, results[0]);
        half.RecordItem(inputs[2], JournalItemStatus.Done, results[2]);
        // The stray result for the third input does not count, so the second input is still the
        // one left to run.
        Assert.Equal([inputs[1]], BatchJournal.OpenOrCreate(journalPath, inputs.Take(2)).Remaining);
    }

    private sealed class SyncProgress(Action<BatchProgress> report) : IProgress<BatchProgress>
    {
        public void Report(BatchProgress value) => report(value);
    }
}
