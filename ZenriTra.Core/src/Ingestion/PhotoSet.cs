namespace ZenriTra.Core.Ingestion;

/// <summary>
/// A set of photos as one document: the file itself is a text manifest of paths, one per line,
/// in page order. A manifest rather than a copy, because the photos are the sender's and are
/// not touched. LF endings either way.
/// </summary>
public static class PhotoSet
{
    public const string Extension = ".lrphotos";
    const string Header = "ZenriTra photo set 1";

    public static bool IsManifest(string path)
    {
        try
        {
            using var reader = new StreamReader(path, System.Text.Encoding.UTF8);
            // Only the first line is read; the header alone decides whether the file is a
            // manifest.
            return reader.ReadLine() == Header;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return false; }
    }

    public static IReadOnlyList<string> Read(string manifestPath)
    {
        var lines = File.ReadAllLines(manifestPath, System.Text.Encoding.UTF8);
        if (lines.Length == 0 || lines[0] != Header)
        {
            throw new InvalidDataException(
                $"{Path.GetFileName(manifestPath)} is not a ZenriTra photo set");
        }
        var photos = new List<string>();
        // Blank lines, including the one after the final LF, are dropped rather than read as
        // paths.
        photos.AddRange(lines.Skip(1).Where(l => l.Length > 0));
        return photos.AsReadOnly();
    }

    public static string Write(IReadOnlyList<string> photos, string directory)
    {
        if (photos.Count == 0) { throw new ArgumentException("A photo set needs at least one photo.", nameof(photos)); }
        Directory.CreateDirectory(directory);
        // Full paths, so the manifest still resolves when read from another working directory.
        var body = Header + "\n" + string.Join("\n", photos.Select(System.IO.Path.GetFullPath)) + "\n";

        // Named for the first page and the count, so the queue shows what it is. Same text, same
        // file: merging twice gives the same card.
        var stem = System.IO.Path.GetFileNameWithoutExtension(photos[0])
                   + (photos.Count > 1 ? $"+{photos.Count - 1}" : "");
        for (var n = 1; ; n++)
        {
            var candidate = System.IO.Path.Combine(directory, (n == 1 ? stem : $"{stem} ({n})") + Extension);
            if (!File.Exists(candidate))
            {
                File.WriteAllText(candidate, body, new System.Text.UTF8Encoding(false));
                return candidate;
            }
            // A name taken by a manifest with different text moves on to "stem (2)", "stem (3)"
            // and so on; one with the same text is reused.
            if (File.ReadAllText(candidate, System.Text.Encoding.UTF8) == body) { return candidate; }
        }
    }

    /// <summary>
    /// Photo files among an input list, grouped: the first photo's position takes the set, the
    /// rest drop away, order otherwise preserved.
    ///
    /// One manifest per argument would quietly read four photos of one page as
    /// four one-page documents, which is not what one holding four frames means.
    /// </summary>
    public static IReadOnlyList<string> Group(
        IEnumerable<string> files, string setDirectory, bool orderPhotosByName)
    {
        var result = new List<string>();
        var photos = new List<string>();
        var mark = -1;
        foreach (var f in files)
        {
            // Classify reads each file's bytes, so a photo with a wrong extension still joins the
            // group and an unreadable file stays in place as a non-photo.
            if (ImageFiles.IsPhoto(ImageFiles.Classify(f)))
            {
                // A blank slot holds the first photo's position; it is replaced by the set once
                // all photos are known.
                if (mark < 0) { mark = result.Count; result.Add(""); }
                photos.Add(f);
            }
            else
            {
                result.Add(f);
            }
        }

        if (mark >= 0)
        {
            // Paths arrive in whatever order they were selected or listed. What you selected is
            // rarely what you meant by it, and "Sort by name" is how this channel says otherwise.
            if (orderPhotosByName)
            {
                photos = photos
                    .OrderBy(System.IO.Path.GetFileName, NaturalComparer.Instance)
                    .ThenBy(p => p, StringComparer.Ordinal)
                    .ToList();
            }
            // A single photo is passed on as itself; only a real group takes a manifest.
            result[mark] = photos.Count == 1 ? photos[0] : Write(photos, setDirectory);
        }
        return result;
    }

    /// <summary>
    /// "1.jpg" precedes "10.jpg": digit runs by numeric value, so a run of any length is exact.
    /// </summary>
    sealed class NaturalComparer : IComparer<string>
    {
        public static readonly NaturalComparer Instance = new();

        public int Compare(string? a, string? b)
        {
            if (a is null || b is null) { return string.CompareOrdinal(a, b); }
            var i = 0;
            var j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
                {
                    var startA = i;
                    var startB = j;
                    while (i < a.Length && char.IsAsciiDigit(a[i])) { i++; }
                    while (j < b.Length && char.IsAsciiDigit(b[j])) { j++; }
                    // Leading zeros are removed so "007" equals "7"; comparing lengths before
                    // digits orders runs of any length without parsing them to a number.
                    var na = a[startA..i].TrimStart('0');
                    var nb = b[startB..j].TrimStart('0');
                    var cmp = na.Length == nb.Length ? string.CompareOrdinal(na, nb) : na.Length.CompareTo(nb.Length);
                    if (cmp != 0) { return cmp; }
                    continue;
                }
                var c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                if (c != 0) { return c; }
                i++;
                j++;
            }
            // When one name is a prefix of the other, the shorter one sorts first.
            return (a.Length - i).CompareTo(b.Length - j);
        }
    }
}
