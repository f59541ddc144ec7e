using System.Reflection;

namespace ZenriTra.Shell
{
    /// <summary>
    /// The attribution text shown under Help > About: the build's own
    /// <c>THIRD-PARTY-NOTICES.md</c>, embedded as an assembly resource and
    /// read from the same stream on every platform.
    /// </summary>
    internal static class Notices
    {
        /// <summary>
        /// The manifest name is built from the project's default namespace and the file's path;
        /// renaming either makes the stream null.
        /// </summary>
        internal const string ResourceName = "ZenriTra.Shell.THIRD-PARTY-NOTICES.md";

        /// <summary>The text, or a stub naming the problem: the About line must
        /// open on every machine even with a missing or unreadable file.</summary>
        public static string Text
        {
            get
            {
                // Any read failure shows only the exception's type name inside the stub.
                try
                {
                    using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
                    // Null means nothing by this name is embedded.
                    if (stream is null) return Strings.Notices_NotLoaded;
                    using var reader = new StreamReader(stream);
                    var text = reader.ReadToEnd();
                    // A whitespace-only file gets its own stub, not a blank About pane.
                    return string.IsNullOrWhiteSpace(text) ? Strings.Notices_Empty : text;
                }
                catch (Exception ex) { return string.Format(Strings.Notices_Unreadable, ex.GetType().Name); }
            }
        }
    }
}
