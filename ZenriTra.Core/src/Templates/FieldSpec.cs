using System.Collections.Generic;

namespace ZenriTra.Core.Templates;

/// <summary>
/// One extractable field. The template declares the label variants the document is known
/// to use and where the value sits relative to that label.
/// </summary>
public sealed record FieldSpec(
    /// <summary>Stable, machine-readable field name.</summary>
    string Name,
    /// <summary>Label variants in priority order.</summary>
    string[] Labels,
    /// <summary>Where the value sits relative to the label line.</summary>
    ZoneRule Rule,
    /// <summary>The shape the value is expected to have.</summary>
    string ShapePattern,
    /// <summary>Alternative zones to try when <paramref name="Rule"/> finds nothing,
    /// in order.</summary>
    ZoneRule[] Fallbacks = null,
    /// <summary>Arabic label words, for bilingual documents.</summary>
    string[] ArabicLabelWords = null,
    /// <summary>Section this field lives under, by anchor text — null when the template
    /// is flat.</summary>
    string Section = null);

/// <summary>
/// How to find a declared column inside a repeating schedule: the anchor vocabulary
/// whose presence proves the template speaks that column.
/// </summary>
/// <param name="Role">Role name of the column.</param>
/// <param name="Anchors">Known vocabulary for the column header.</param>
/// <param name="Optional">May legitimately be absent from this family's documents.</param>
public sealed record ScheduleColumn(string Role, IReadOnlyList<string> Anchors, bool Optional = false);

/// <summary>
/// Where a schedule's rows live: when the table starts, when it ends, and which of its
/// figures are not money.
/// </summary>
/// <param name="HeadingAnchors">Column-header anchors that together mark the start of
/// the table.</param>
/// <param name="Columns">The columns the table is known to carry.</param>
/// <param name="Terminators">Phrases that end the table's scope.</param>
/// <param name="FigureRoles">Figures on the column that are not charge amounts, such as
/// a VAT rate.</param>
public sealed record TableSpec(
    IReadOnlyList<string> HeadingAnchors,
    IReadOnlyList<ScheduleColumn> Columns,
    IReadOnlyList<string> Terminators,
    IReadOnlyList<string> FigureRoles);

/// <summary>
/// A declarative extraction spec for one document family. Adding a template is
/// describing a document shape as data.
/// </summary>
public sealed record TemplatePack(
    /// <summary>Lowercase family identifier.</summary>
    string Family,
    string DisplayName,
    IReadOnlyList<FieldSpec> Fields,
    /// <summary>Printed anchors that identify the family.</summary>
    IReadOnlyList<string> IdentifyingAnchors = null,
    /// <summary>Printed section anchors the family's facts live under.</summary>
    IReadOnlyList<string> Sections = null,
    /// <summary>The printed charges and fees table.</summary>
    TableSpec Schedule = null,
    /// <summary>The printed rent schedule table.</summary>
    TableSpec RentSchedule = null,
    /// <summary>The role of the documents in this family.</summary>
    DocumentRole Role = DocumentRole.Unknown);
