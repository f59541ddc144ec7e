using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenriTra.Core.Templates;

/// <summary>
/// The shipped template catalogue — one bundled pack per jurisdiction or lease type,
/// each loaded by name on first access.
/// </summary>
public static class BundledPacks
{
    // Compute on first access — not in a static constructor, which would eagerly load
    // every pack even when none of them is needed.
    private static readonly System.Lazy<TemplatePack> _dubai =
        new System.Lazy<TemplatePack>(() => PackLoader.Bundled("ejari-dubai"));

    /// <summary>
    /// Lazy defaults to thread-safe execution, so concurrent first reads load each pack once. If
    /// loading throws, that exception is cached and rethrown on every later read.
    /// </summary>
    private static readonly System.Lazy<TemplatePack> _ejar =
        new System.Lazy<TemplatePack>(() => PackLoader.Bundled("ejar-ksa"));

    private static readonly System.Lazy<TemplatePack> _tawtheeq =
        new System.Lazy<TemplatePack>(() => PackLoader.Bundled("tawtheeq-ad"));

    private static readonly System.Lazy<TemplatePack> _commercial =
        new System.Lazy<TemplatePack>(() => PackLoader.Bundled("commercial-lease"));

    private static readonly System.Lazy<TemplatePack> _residential =
        new System.Lazy<TemplatePack>(() => PackLoader.Bundled("residential-lease"));

    private static readonly System.Lazy<TemplatePack> _commercialB =
        new System.Lazy<TemplatePack>(() => PackLoader.Bundled("commercial-lease-b"));

    /// <summary>
    /// Each property loads its pack on first read only.
    /// </summary>
    public static TemplatePack Dubai => _dubai.Value;
    public static TemplatePack Ejar => _ejar.Value;
    public static TemplatePack Tawtheeq => _tawtheeq.Value;
    public static TemplatePack Commercial => _commercial.Value;
    public static TemplatePack Residential => _residential.Value;
    public static TemplatePack CommercialB => _commercialB.Value;

    /// <summary>
    /// Builds a new list on every read, so touching All forces all six packs to load, not just
    /// those a caller then uses. Each call returns a fresh list; the packs inside are the same
    /// cached instances.
    /// </summary>
    public static IReadOnlyList<TemplatePack> All =>
    [
        Dubai, Ejar, Tawtheeq, Commercial, Residential, CommercialB
    ];
}
