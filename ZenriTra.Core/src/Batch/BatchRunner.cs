using ZenriTra.Core.Validation;

namespace ZenriTra.Core.Batch;

// One progress event per document. Index is 1-based; Total includes resumed
// (already-done) documents so the UI can keep one stable denominator.
public sealed record BatchProgress(int Index, int Total, string Source, bool Resumed, DocumentResult Result);

// Runs a batch through the engine. Each file's crash is isolated from the others.
// The journal is saved after every file, so a killed batch loses at most the file in flight.
// Resume reuses saved results, and a batch-wide pass flags duplicates.
public sealed class BatchRunner
{
    private readonly Func<string, DocumentResult> _process;

    public BatchRunner(ZenriTraEngine engine) : this(engine.Process) { }

    // Seam for tests: substitutes the per-file pipeline.
    public BatchRunner(Func<string, DocumentResult> process) => _process = process;

    // Returns results in input order. Honors ct between files (never mid-file, so a cancel
    // leaves every processed file journaled and resumable). Throws OperationCanceledException
    // on cancel; the journal already reflects everything done.
    public IReadOnlyList<DocumentResult> Run(BatchJournal journal, IProgress<BatchProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Sized once to the input count, since every input yields exactly one result, whether
        // fresh, reused or a crash row.
        var results = new List<DocumentResult>(journal.Inputs.Count);
        int total = journal.Inputs.Count;
        int index = 0;
        foreach (string source in journal.Inputs)
        {
            // Incremented before the cancel check and the resume skip, so Index stays 1-based and
            // counts resumed files too.
            index++;
            // Checked only at the top of each file, so a cancel never interrupts a file between
            // processing and journaling.
            ct.ThrowIfCancellationRequested();
            // Resume: a recorded result is reused untouched.
            if (journal.CompletedResults.TryGetValue(source, out var saved))
            {
                results.Add(saved);
                progress?.Report(new BatchProgress(index, total, source, true, saved));
                continue;
            }
            DocumentResult result;
            JournalItemStatus status;
            try
            {
                result = _process(source);
                // An ERR flag from a completed run is journaled as Failed just like a thrown
                // exception, so both cases look the same on resume.
                status = result.RedFlags.Any(f => f.Code == "ERR") ? JournalItemStatus.Failed : JournalItemStatus.Done;
            }
            catch (Exception ex)
            {
                // A crash becomes one ERR row. The exception type is kept in the message,
                // so a resumed batch that reuses this row still shows the cause.
                result = new DocumentResult(
                    Path.GetFileName(source),
                    null,
                    ExtractionTier.TemplateText,
                    Array.Empty<ExtractedField>(),
                    new List<RedFlag> { new("ERR", $"Processing failed: {ex.GetType().Name}: {ex.Message}") },
                    Array.Empty<PaymentRow>(),
                    ExtractionRoute.Text);
                status = JournalItemStatus.Failed;
            }
            // Journaled before the progress report, so a listener that throws or a kill after this
            // line never loses a finished file.
            journal.RecordItem(source, status, result);
            results.Add(result);
            progress?.Report(new BatchProgress(index, total, source, false, result));
        }
        // Duplicate flags are added after the loop and are never journaled, so a resumed batch
        // recomputes them over the full set of results.
        return ApplyBatchFlags(results);
    }

    // Cross-document pass: each row named by the batch duplicate check gets that flag once.
    private static IReadOnlyList<DocumentResult> ApplyBatchFlags(List<DocumentResult> results)
    {
        var dupes = Validation.RedFlags.DuplicatesInBatch(results);
        for (int i = 0; i < results.Count; i++)
        {
            // Keyed by SourceFile, which holds only the file name, so two inputs with the same
            // name in different folders share one key.
            if (!dupes.TryGetValue(results[i].SourceFile, out var dup)) continue;
            // Never stack the flag onto a row that already carries it.
            if (results[i].RedFlags.Any(f => f.Code == dup.Code)) continue;
            // The with-expression builds a new record with a new list, so the saved result held by
            // the journal is left unchanged.
            results[i] = results[i] with { RedFlags = results[i].RedFlags.Concat(new[] { dup }).ToList() };
        }
        return results;
    }
}
