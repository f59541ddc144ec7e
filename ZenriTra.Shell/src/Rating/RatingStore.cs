using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ZenriTra.Shell.Rating;

public sealed class RatingStore
{
    public RatingStore(string path) => Path = path;

    public string Path { get; }

    public static RatingStore Default => new(ShellPaths.SettingsFile);

    /// <summary>A ledger that cannot be parsed is empty, not corrupt — a lost counter re-meters, it never blocks the app.</summary>
    public RatingState Load()
    {
        try
        {
            if (!File.Exists(Path))
            {
                return RatingState.Empty;
            }

            // The whole file is shared, so only the rating node is read; other keys are ignored.
            var root = JsonNode.Parse(File.ReadAllText(Path));
            var parsed = root?[Node] is { } node
                ? JsonSerializer.Deserialize<RatingState>(node)
                : null;
            return parsed?.Sanitised() ?? RatingState.Empty;
        }
        catch
        {
            // Any read or parse error resets to empty, which re-meters the milestone instead of
            // blocking startup.
            return RatingState.Empty;
        }
    }

    /// <summary>
    /// Writes only the rating node. This file is shared with the shell's other preferences, and
    /// the two would otherwise overwrite each other.
    /// </summary>
    public bool Save(RatingState state)
    {
        try
        {
            // An existing file that cannot be read as an object is left as it is, since replacing
            // it would drop the other preferences it holds.
            var root = File.Exists(Path) ? ReadObject(Path) : new JsonObject();
            if (root is null) return false;
            root[Node] = JsonSerializer.SerializeToNode(state.Sanitised());
            WriteReplacing(Path, root);
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal const string Node = "rating";

    internal static JsonObject? ReadObject(string path)
    {
        try
        {
            // A file whose root is not an object, such as an array, is treated like no file.
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null;
        }
        catch
        {
            return null;
        }
    }

    internal static void WriteReplacing(string path, JsonNode root)
    {
        // GetFullPath first, so a bare file name still yields a directory to create.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
        var written = path + ".writing";
        // Written beside the target and moved over it, so a crash mid-write never leaves a
        // half-written settings file.
        File.WriteAllText(written, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(written, path, overwrite: true);
    }
}
