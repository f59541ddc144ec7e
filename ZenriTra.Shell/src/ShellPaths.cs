namespace ZenriTra.Shell;

/// <summary>Folder logic for a no-install standalone app. No installer, no service — everything is one
/// folder in the user's profile.</summary>
public static class ShellPaths
{
    /// <summary>The per-user root. Derived, never passed.</summary>
    public static string Root { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenriTra");

    /// <summary>
    /// Lives inside JournalsDir, so anything that clears that folder also removes the current
    /// journal.
    /// </summary>
    public static string CurrentJournal => Path.Combine(Root, "journals", "current.jsonl");

    public static string JournalsDir => Path.Combine(Root, "journals");

    /// <summary>In-flight snapshot/extraction artifacts.</summary>
    public static string TempDir => Path.Combine(Root, "temp");

    /// <summary>The pack registry lives here — a rule pack is data the user can inspect and replace.</summary>
    public static string PacksRoot => Path.Combine(Root, "packs");

    /// <summary>Persisted settings. Data folder only, never the app bundle.</summary>
    public static string SettingsFile => Path.Combine(Root, "settings.json");

    /// <summary>User-placed OCR models. Checked before the models shipped beside the binary.</summary>
    public static string ModelsDir => Path.Combine(Root, "models");

    /// <summary>
    /// ResolveModelsDir uses only this file name, so a folder counts as holding models when
    /// det_v3.onnx is present in it.
    /// </summary>
    public static string DetectionModel => Path.Combine(ModelsDir, "det_v3.onnx");

    /// <summary>Models shipped with the app: Contents/Resources/models in a macOS .app, "models" beside the
    /// binary elsewhere.</summary>
    public static string BundledModelsDir => Path.Combine(ShippedDir, "models");

    /// <summary>The read-only data folder shipped beside the binary — Contents/Resources inside an .app bundle,
    /// the app folder itself on Linux/Windows.</summary>
    public static string ShippedDir => ShippedDirFor(AppContext.BaseDirectory);

    /// <summary>The bundle's Resources folder when <paramref name="baseDir"/> is a Contents/MacOS directory and
    /// that folder exists; otherwise <paramref name="baseDir"/> itself.</summary>
    public static string ShippedDirFor(string baseDir)
    {
        // AppContext.BaseDirectory normally ends in a separator, and without trimming, GetFileName
        // would return an empty string and the bundle check would never match.
        var trimmed = baseDir.TrimEnd('/', '\\');
        var parent = Path.GetDirectoryName(trimmed);
        // Matches only a path ending in exactly Contents/MacOS (ordinal, case-sensitive). For
        // "/A/X.app/Contents/MacOS/", parent is "/A/X.app/Contents" and the result is
        // "/A/X.app/Contents/Resources".
        if (Path.GetFileName(trimmed) == "MacOS" && parent is not null && Path.GetFileName(parent) == "Contents")
        {
            var resources = Path.Combine(parent, "Resources");
            // A MacOS folder with no sibling Resources falls through to baseDir, so a loose layout
            // still resolves.
            if (Directory.Exists(resources))
                return resources;
        }
        // Returns baseDir as given, including any trailing separator, not the trimmed form.
        return baseDir;
    }

    /// <summary>The folder the OCR engine actually reads: the user folder first, then the shipped one.</summary>
    public static string ActiveModelsDir => ResolveModelsDir(ModelsDir, BundledModelsDir);

    /// <summary>First candidate holding the detection model, in the order given; null when none does.</summary>
    public static string ResolveModelsDir(params string[] candidates) =>
        candidates.FirstOrDefault(d => File.Exists(Path.Combine(d, Path.GetFileName(DetectionModel))));

    /// <summary>A fresh, visibly ZenriTra-owned scratch path under the user's temp folder for a throwaway
    /// harness workspace.</summary>
    public static string HarnessScratch(string kind)
        => Path.Combine(Path.GetTempPath(), $"zenritra-{kind}-{Guid.NewGuid():N}");
}
