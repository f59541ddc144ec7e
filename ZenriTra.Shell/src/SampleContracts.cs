using System.Reflection;

namespace ZenriTra.Shell;

/// <summary>The sample contracts offered on an empty start screen: an English one written by the specimen set
/// and a bilingual one copied from an embedded resource.</summary>
internal static class SampleContracts
{
    internal const string EnglishFileName = "sample-contract-english.pdf";
    internal const string BilingualFileName = "sample-contract-english-arabic.pdf";

    internal static IReadOnlyList<string> Write(string dir)
    {
        // The folder must exist before either file is written into it.
        Directory.CreateDirectory(dir);
        var english = SpecimenSet.WriteNeutralAs(dir, EnglishFileName);
        var bilingual = Path.Combine(dir, BilingualFileName);
        // If the resource is missing, the English file has already been written and stays on disk.
        using (var stock = Assembly.GetExecutingAssembly()
                   .GetManifestResourceStream(BilingualResource)
               ?? throw new InvalidOperationException($"missing embedded resource {BilingualResource}"))
        using (var output = File.Create(bilingual))
            stock.CopyTo(output);
        return [english, bilingual];
    }

    /// <summary>
    /// Must match the manifest resource name exactly, including the namespace prefix the build
    /// adds.
    /// </summary>
    internal const string BilingualResource = "ZenriTra.Shell.sample-english-arabic.pdf";
}
