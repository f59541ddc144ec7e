namespace ZenriTra.Core.Export;

/// <summary>An export target that cannot be written; the message is a plain English sentence.</summary>
public sealed class ExportBlockedException : Exception
{
    public string Path { get; }

    public ExportBlockedException(string path, string message) : base(message) => Path = path;
}

/// <summary>
/// Checks export targets before anything is written. A file that does not exist yet is writable.
/// </summary>
public static class ExportGuard
{
    public static WriteBlock Probe(string path)
    {
        if (!File.Exists(path)) return WriteBlock.None;
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly)) return WriteBlock.ReadOnlyOrDenied;
        try
        {
            using var _ = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return WriteBlock.None;
        }
        catch (UnauthorizedAccessException) { return WriteBlock.ReadOnlyOrDenied; }
        catch (IOException) { return WriteBlock.Locked; }
    }

    public static void EnsureWritable(string path)
    {
        var name = System.IO.Path.GetFileName(path);
        switch (Probe(path))
        {
            case WriteBlock.Locked:
                throw new ExportBlockedException(path,
                    $"{name} is open in another program or locked; close it and try again. Nothing was written.");
            case WriteBlock.ReadOnlyOrDenied:
                throw new ExportBlockedException(path,
                    $"{name} is read-only or you do not have permission to write to it. Nothing was written.");
        }
    }

    /// <summary>Every target is checked before any is written, so one blocked file stops them all.</summary>
    public static void EnsureAllWritable(IEnumerable<string> paths)
    {
        foreach (var path in paths) EnsureWritable(path);
    }
}
