/*
 * Parses a JSON array of pack entries into a catalog, rejecting the whole manifest if any entry
 * lacks an id, a positive size or a 64-character checksum. Load reads a file and passes its text
 * to FromJson, and Find looks up one entry by id.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenriTra.Packs;

/// <summary>
/// A catalog entry. Field names match the camelCase keys of the manifest JSON.
/// </summary>
public sealed record PackEntry(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("sizeBytes")] long SizeBytes,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("url")] string Url)
{
    /// <summary>
    /// Sizes under 1 GiB show whole mebibytes, for example 524,288,000 bytes gives "500 MB"; larger
    /// sizes show gigabytes with one decimal.
    /// </summary>
    public string DisplaySize =>
        SizeBytes < 1L << 30 ? $"{SizeBytes / (double)(1 << 20):F0} MB" : $"{SizeBytes / (double)(1L << 30):F1} GB";
}

/// <summary>
/// The checksum manifest. Every pack must state its exact size and
/// checksum in advance.
/// </summary>
public sealed class PackCatalog
{
    public IReadOnlyList<PackEntry> Packs { get; }

    private PackCatalog(IReadOnlyList<PackEntry> packs) => Packs = packs;

    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public static PackCatalog FromJson(string json)
    {
        // A bare JSON null deserializes to null and takes the throw branch.
        var packs = JsonSerializer.Deserialize<List<PackEntry>>(json, Options)
            ?? throw new InvalidDataException("pack manifest did not parse to a list");
        foreach (var p in packs)
        {
            if (string.IsNullOrWhiteSpace(p.Id))
                throw new InvalidDataException("pack entry has no id");
            if (p.SizeBytes <= 0)
                throw new InvalidDataException($"pack '{p.Id}' has no size; the exact size is required up front");
            // A null checksum also fails, since the null-conditional length never equals 64; only
            // the length is checked.
            if (p.Sha256?.Length != 64)
                throw new InvalidDataException($"pack '{p.Id}' has no usable SHA-256");
        }
        return new PackCatalog(packs);
    }

    public static PackCatalog Load(string path) =>
        FromJson(File.ReadAllText(path));

    /// <summary>
    /// Returns null when no id matches ignoring case; among duplicate ids the first in manifest
    /// order wins.
    /// </summary>
    public PackEntry? Find(string id) =>
        Packs.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
}
