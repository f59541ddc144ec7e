using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenriTra.Core.Templates;

public static class PackLoader
{
    /// <summary>
    /// Case-insensitive names let pack files use any casing. The string enum converter allows enums
    /// written as names.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private sealed record PackDto(
        [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
        string Family,
        string DisplayName,
        Dictionary<string, string> Shapes,
        List<FieldDto> Fields,
        List<string> IdentifyingAnchors,
        List<string> Sections,
        TableDto? Schedule,
        TableDto? RentSchedule,
        // Absent in a pack written before the role was declared, so an absent
        // value is rejected rather than defaulted.
        [property: JsonPropertyName("documentRole")] string DocumentRole);

    private sealed record TableDto(List<string> HeadingAnchors, List<TableColumnDto> Columns, List<string> Terminators,
        List<string>? FigureRoles);

    private sealed record TableColumnDto(string Role, List<string> Anchors, bool Optional = false);

    private sealed record FieldDto(string Name, string[] Labels, string Rule, string Shape, string[]? Fallbacks,
        string[]? ArabicLabelWords, string? Section);

    public static TemplatePack FromJson(string json)
    {
        // Deserialize returns null for the JSON literal null, so that case is reported here
        // instead of surfacing as a null reference later.
        var dto = JsonSerializer.Deserialize<PackDto>(json, Options)
                  ?? throw new InvalidOperationException("empty pack JSON");
        // Only version 1 is accepted. Any other number, including 0 when the property is absent,
        // fails before fields are read.
        if (dto.SchemaVersion != 1)
            throw new NotSupportedException($"pack schemaVersion {dto.SchemaVersion} not supported (this build reads 1)");

        var fields = dto.Fields.Select(f =>
        {
            // A field's shape is looked up in the pack's named shapes, and a name not found there,
            // or a pack with no shapes map, uses the shape as the placement text itself.
            var placement = dto.Shapes is not null && dto.Shapes.TryGetValue(f.Shape, out var p) ? p : f.Shape;
            return new FieldSpec(f.Name, f.Labels, ParseRule(f.Rule), placement,
                f.Fallbacks?.Select(ParseRule).ToArray(), f.ArabicLabelWords, f.Section);
        }).ToList();
        return new TemplatePack(dto.Family, dto.DisplayName, fields, dto.IdentifyingAnchors, dto.Sections,
            ToTable(dto.Schedule, ["amount", "total"]),
            ToTable(dto.RentSchedule, ["annual_amount", "calculated_amount"]),
            ParseRole(dto.DocumentRole, dto.Family));
    }

    public static TemplatePack FromFile(string path) => FromJson(File.ReadAllText(path));

    private static TableSpec? ToTable(TableDto? dto, string[] defaultFigureRoles) => dto is null ? null : new(
        dto.HeadingAnchors,
        [.. dto.Columns.Select(c => new ScheduleColumn(c.Role, c.Anchors, c.Optional))],
        dto.Terminators,
        // a pack that declares its own roles keeps them; one that does not falls back on the defaults given
        dto.FigureRoles is { Count: > 0 } roles ? roles : defaultFigureRoles);

    /// <summary>
    /// Enum.Parse throws for an unknown rule name, so one bad rule in a field or its fallbacks
    /// rejects the whole pack.
    /// </summary>
    private static ZoneRule ParseRule(string s) => Enum.Parse<ZoneRule>(s, ignoreCase: true);

    /// <summary>Fails LOUD. A bundled PDF is merged by document PRECEDENCE, and a pack that
    /// never said what it reads cannot take part in that at all, so no default is invented.</summary>
    private static DocumentRole ParseRole(string s, string family)
    {
        if (string.IsNullOrWhiteSpace(s))
            throw new InvalidOperationException(
                $"pack '{family}' declares no documentRole. Every pack must say whether it reads a " +
                "'registration-record' or a 'signed-agreement': a bundled PDF is merged by " +
                "that precedence and an undeclared pack cannot be merged at all.");
        // Hyphens and underscores are stripped before parsing, so "registration-record",
        // "registration_record" and "RegistrationRecord" all map to the same member. Unknown is
        // rejected even when spelled out, because it has no place in the precedence.
        if (!Enum.TryParse<DocumentRole>(s.Replace("-", "").Replace("_", ""), ignoreCase: true, out var role) ||
            role == DocumentRole.Unknown)
            throw new InvalidOperationException($"pack '{family}' declares documentRole '{s}', which is not one of 'registration-record' or 'signed-agreement'.");
        return role;
    }

    public static TemplatePack Bundled(string family)
    {
        // The resource name is built from the family, so a pack is only found if it is embedded
        // under packs with exactly that family name.
        var resource = $"ZenriTra.Core.Templates.packs.{family}.json";
        using var s = typeof(PackLoader).Assembly.GetManifestResourceStream(resource)
                      ?? throw new FileNotFoundException($"bundled pack '{family}' not found ({resource})");
        using var r = new StreamReader(s);
        return FromJson(r.ReadToEnd());
    }
}
