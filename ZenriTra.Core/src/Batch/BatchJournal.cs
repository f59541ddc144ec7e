using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenriTra.Core.Batch;

/// <summary>
/// A crash-safe, append-only record of batch progress. The first line is the whole manifest;
/// every completed document follows as one JSON line, written and flushed before the next
/// document is touched — so a SIGKILL, OOM or host restart loses at most the document in
/// flight. A journal is only trusted if its manifest still matches the requested inputs:
/// resuming silently against different inputs would skip the wrong work.
/// </summary>
public sealed class BatchJournal
{
    /// <summary>
    /// Null members are omitted, so manifest lines and item lines share one record shape without
    /// carrying each other's fields.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Serialises appends and dictionary updates when items finish on several threads.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, DocumentResult> _completed;

    private BatchJournal(string path, DateTime createdUtc,
        IReadOnlyList<string> inputs, Dictionary<string, DocumentResult> completed)
    {
        Path = path;
        CreatedUtc = createdUtc;
        Inputs = inputs;
        _completed = completed;
    }

    public string Path { get; }
    public DateTime CreatedUtc { get; }
    public IReadOnlyList<string> Inputs { get; }
    public IReadOnlyDictionary<string, DocumentResult> CompletedResults => _completed;
    public IReadOnlyList<string> Remaining =>
        Inputs.Where(i => !_completed.ContainsKey(i)).ToList();
    /// <summary>
    /// Complete when every input has a result. Sources recorded outside Inputs do not count.
    /// </summary>
    public bool IsComplete => Remaining.Count == 0;

    public static BatchJournal Create(string path, IEnumerable<string> inputs)
    {
        var list = inputs.ToList();
        // Uses the full path so a bare file name still yields a directory to create.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
        var manifest = new Record { Inputs = list, CreatedUtc = DateTime.UtcNow };
        // Write-through, not append: a journal left with only the manifest must already be valid.
        File.WriteAllText(path, JsonSerializer.Serialize(manifest, JsonOpts) + Environment.NewLine,
            Encoding.UTF8);
        return new BatchJournal(path, manifest.CreatedUtc!.Value, list, new());
    }

    /// <summary>Reads an existing journal, tolerating a truncated final line (the crash case).</summary>
    public static BatchJournal? Open(string path)
    {
        if (!File.Exists(path)) return null;
        string[] lines;
        try { lines = File.ReadAllLines(path, Encoding.UTF8); }
        catch (IOException) { return null; }
        if (lines.Length == 0) return null;

        // If the manifest cannot be parsed, the whole journal is rejected, because without the
        // input list progress cannot be matched.
        var manifest = TryParse(lines[0]);
        if (manifest?.Inputs is null) return null; // corrupt header — cannot resume safely

        var completed = new Dictionary<string, DocumentResult>();
        var torn = false;
        for (var i = 1; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;
            var rec = TryParse(lines[i]);
            torn = rec?.Source is null || rec.Result is null;
            if (torn) continue; // torn final line: ignore
            // A later line for the same source replaces an earlier one, so the last recorded
            // result wins.
            completed[rec.Source] = rec.Result;
        }
        // A torn final line is ended here, so the next record starts on a line of its own instead
        // of being glued onto the torn one and lost on the next open.
        if (torn)
        {
            try { File.AppendAllText(path, Environment.NewLine, Encoding.UTF8); }
            catch (IOException) { }
        }
        // An old manifest without CreatedUtc gets the open time instead.
        return new BatchJournal(path, manifest.CreatedUtc ?? DateTime.UtcNow,
            manifest.Inputs, completed);
    }

    /// <summary>
    /// Opens the unfinished journal only while its manifest still describes the same set of
    /// inputs; anything else starts a fresh one (a stale journal must never skip work).
    /// </summary>
    public static BatchJournal OpenOrCreate(string path, IEnumerable<string> inputs)
    {
        var list = inputs.ToList();
        var existing = Open(path);
        // Inputs are compared as sorted sequences, so order does not matter but duplicates do. A
        // completed journal is always replaced by a fresh one, never resumed.
        if (existing is not null && !existing.IsComplete
            && existing.Inputs.OrderBy(x => x).SequenceEqual(list.OrderBy(x => x)))
        {
            return existing;
        }
        // Create overwrites the file, discarding any stale or foreign progress.
        return Create(path, list);
    }

    public void RecordItem(string source, JournalItemStatus status, DocumentResult result)
    {
        // Serialising happens outside the lock to keep the critical section short.
        var line = JsonSerializer.Serialize(
            new Record { Source = source, Status = status, Result = result }, JsonOpts)
            + Environment.NewLine;
        lock (_gate)
        {
            // The line is written before the in-memory entry is updated, so the journal never
            // records less than memory claims done.
            File.AppendAllText(Path, line, Encoding.UTF8);
            _completed[source] = result;
        }
    }

    private static Record? TryParse(string line)
    {
        try { return JsonSerializer.Deserialize<Record>(line, JsonOpts); }
        catch (JsonException) { return null; }
    }

    public sealed record Record(
        IReadOnlyList<string>? Inputs = null,
        DateTime? CreatedUtc = null,
        string? Source = null,
        JournalItemStatus? Status = null,
        DocumentResult? Result = null);
}
