using System.IO;

namespace ZenriTra.Shell.Maintenance;

/// <summary>
/// What one pass over the staging area did.
/// </summary>
public sealed record SweepResult(int FilesDeleted, long BytesFreed, int Skipped)
{
    public static readonly SweepResult Nothing = new(0, 0, 0);

    /// <summary>What the line after this sweep says.</summary>
    public string Describe()
    {
        if (FilesDeleted == 0)
        {
            // With no deletions, a nonzero Skipped means files were present but could not be
            // removed.
            return Skipped != 0
                ? string.Format(Strings.Temp_NothingCleared, Skipped)
                : Strings.Temp_NothingToClear;
        }

        return Skipped > 0
            ? string.Format(Strings.Temp_ClearedSomeInUse, FilesDeleted, SizeText(BytesFreed), Skipped)
            : string.Format(Strings.Temp_Cleared, FilesDeleted, SizeText(BytesFreed));
    }

    /// <summary>
    /// Below one megabyte the size shows in whole kilobytes, at least 1, so 300 bytes reads as 1 KB
    /// rather than 0.
    /// </summary>
    private static string SizeText(long bytes) => bytes < 1L << 20
        ? string.Format(Strings.Unit_Kilobytes, Math.Max(1L, bytes / 1024))
        : string.Format(Strings.Unit_Megabytes, bytes / (double)(1L << 20));
}

/// <summary>
/// Housekeeping for the staging area and the journals.
/// </summary>
public static class TempMaintenance
{
    /// <summary>How long a file may sit untouched before a startup sweep removes it. A day is too short: a laptop closed over a weekend is still a past session.</summary>
    public const int StaleAfterDays = 7;

    /// <summary>Startup's sweep: stale staging files and stale journals, bar the current journal and the inputs it still reads.</summary>
    public static SweepResult SweepOnStartup(DateTime now) =>
        SweepOnStartup(ShellPaths.TempDir, ShellPaths.JournalsDir, ShellPaths.CurrentJournal, now);

    /// <summary>The folders and <paramref name="currentJournal"/> are passed in rather than read from <see cref="ShellPaths"/> so the sweep can be exercised against scratch folders instead of real data.</summary>
    internal static SweepResult SweepOnStartup(string tempDir, string journalsDir, string currentJournal, DateTime now) =>
        Delete(Stale(tempDir, now), Stale(journalsDir, now, currentJournal).Where(NotNeededBy(currentJournal)));

    /// <summary>The editor's button.</summary>
    public static SweepResult ClearNow(bool keepResumableJournal) =>
        ClearNow(
            ShellPaths.TempDir,
            ShellPaths.JournalsDir,
            ShellPaths.CurrentJournal,
            keepResumableJournal);

    internal static SweepResult ClearNow(
        string tempDir,
        string journalsDir,
        string currentJournal,
        bool keepResumableJournal) =>
        Delete(
            All(tempDir),
            keepResumableJournal ? All(journalsDir, currentJournal).Where(NotNeededBy(currentJournal)) : All(journalsDir));

    /// <summary>
    /// The current journal's inputs that sit among the journals, such as the photo-set manifests
    /// written beside it, stay with it: resuming reads them again.
    /// </summary>
    private static Func<FileInfo, bool> NotNeededBy(string currentJournal)
    {
        var inputs = (Core.Batch.BatchJournal.Open(currentJournal)?.Inputs ?? [])
            .Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return f => !inputs.Contains(f.FullName);
    }

    private static IEnumerable<FileInfo> All(string dir, string? keep = null)
    {
        if (!Directory.Exists(dir))
        {
            return [];
        }

        // Compared by full path and case-insensitively, so a relative or differently cased current
        // journal is still kept.
        var kept = keep is null ? null : Path.GetFullPath(keep);
        return new DirectoryInfo(dir)
            .EnumerateFiles("*", SearchOption.AllDirectories)
            .Where(f => kept is null || !string.Equals(f.FullName, kept, StringComparison.OrdinalIgnoreCase));
    }

    private static IEnumerable<FileInfo> Stale(string dir, DateTime now, string? keep = null) =>
        All(dir, keep).Where(f => (now - f.LastWriteTime).TotalDays > StaleAfterDays);

    private static SweepResult Delete(params IEnumerable<FileInfo>[] sets)
    {
        // Enumeration is lazy, so a file that disappears between listing and reading its length is
        // counted as skipped, not fatal.
        int deleted = 0, skipped = 0;
        long freed = 0;
        foreach (var file in sets.SelectMany(s => s))
        {
            long length;
            try
            {
                length = file.Length;
            }
            catch
            {
                skipped++;
                continue;
            }

            try
            {
                file.Delete();
                deleted++;
                // Bytes are added only after a successful delete, so locked files never inflate
                // the freed total.
                freed += length;
            }
            catch
            {
                skipped++;
            }
        }

        return new SweepResult(deleted, freed, skipped);
    }
}
