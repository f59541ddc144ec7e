/*
 * Reads and writes the shell's typed preferences in the JSON file it shares with the rating
 * ledger. Load never throws: a missing file gives defaults silently, while a null or unreadable
 * file gives defaults plus a problem message naming the exception type. Save serialises the
 * sanitised settings, copies over the existing rating node, and writes through the ledger's
 * replace-by-move helper.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenriTra.Shell.Rating;

namespace ZenriTra.Shell.Settings;

public sealed class SettingsStore
{
    public SettingsStore(string path) => Path = path;

    public string Path { get; }

    public static SettingsStore Default => new(ShellPaths.SettingsFile);

    public AppSettings Load(out string? problem)
    {
        problem = null;
        try
        {
            if (!File.Exists(Path))
            {
                return AppSettings.Defaults;
            }

            var parsed = JsonSerializer.Deserialize<AppSettings>(
                File.ReadAllText(Path),
                Json);
            // A JSON literal null deserialises to null without throwing, so it is reported apart
            // from an unreadable file.
            if (parsed is null)
            {
                problem = Strings.Settings_FileEmpty;
                return AppSettings.Defaults;
            }

            return parsed.Sanitised();
        }
        catch (Exception ex)
        {
            problem = string.Format(Strings.Settings_FileUnreadable, ex.GetType().Name);
            return AppSettings.Defaults;
        }
    }

    public AppSettings Load() => Load(out _);

    public bool Save(AppSettings settings)
    {
        try
        {
            var root = JsonSerializer.SerializeToNode(settings.Sanitised(), Json)!.AsObject();

            // The rating ledger shares this preferences file. The shell's typed save rewrites
            // the whole object, so carry the one node it does not own rather than erase it.
            var existing = RatingStore.ReadObject(Path)?["rating"];
            // A missing file, or one that does not parse as a JSON object, carries no rating node,
            // so the ledger restarts empty.
            if (existing is not null)
            {
                root["rating"] = existing.DeepClone();
            }

            RatingStore.WriteReplacing(Path, root);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
