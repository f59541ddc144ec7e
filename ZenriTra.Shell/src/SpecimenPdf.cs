using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace ZenriTra.Shell;

/// <summary>One value the specimen drew, with the box it was drawn into (PDF points, y up from the
/// bottom edge).</summary>
internal sealed record PlacedValue(string Label, string Text, double X, double Y, double Width, double Height);

/// <summary>The shared drawing routine behind the synthetic specimen pages.
///   Labels sit in a left column and values in a right one, each on its own baseline rather than a wrapped
/// "Label: value" run.
///   Returns each drawn value's bounding box, so the values' positions are known by construction instead of
/// re-measuring what was just drawn.
///   Standard-14 Helvetica only — no embedded font program.</summary>
internal static class SpecimenPdf
{
    // A4, one page per document, 11pt body with the value in a right-hand column so the label and its value
    // extract as one line rather than interleaved narrow columns.
    const double LabelX = 56, ValueX = 230, TopY = 782, Leading = 21;
    const int Size = 11;
    const double TableLeading = 14;
    const int TableSize = 8;

    /// <param name="tables">Optional aligned tables drawn at a smaller size under the rows. Each row is tokens
    /// with their x positions.</param>
    public static IReadOnlyList<PlacedValue> Write(
        string path, string title, IReadOnlyList<(string Label, string Text)> rows,
        string? subtitle = null, IReadOnlyList<SpecimenTable>? tables = null)
    {
        var document = new PdfDocumentBuilder();
        var page = document.AddPage(PageSize.A4);
        var font = document.AddStandard14Font(Standard14Font.Helvetica);

        page.AddText(title, 13, new PdfPoint(LabelX, TopY), font);

        if (subtitle is not null)
            page.AddText(subtitle, 9, new PdfPoint(LabelX, 767.3), font);

        var placed = new List<PlacedValue>(rows.Count);
        for (var i = 0; i < rows.Count; i++)
        {
            // The +2 leaves two leadings for the title and subtitle, so row 0 sits at 782 − 42 =
            // 740 and the subtitle at 767.3 falls between.
            var y = TopY - (i + 2) * Leading;
            page.AddText(rows[i].Label, Size, new PdfPoint(LabelX, y), font);
            // AddText returns the placed letters, so the value's box comes from the glyphs
            // actually laid out.
            var letters = page.AddText(rows[i].Text, Size, new PdfPoint(ValueX, y), font);
            // Empty only for a blank value.
            var box = letters.Count == 0
                ? (X: ValueX, Y: y, Width: 0d, Height: 0d)
                : (X: letters.Min(l => l.BoundingBox.Left),
                   Y: letters.Min(l => l.BoundingBox.Bottom),
                   Width: letters.Max(l => l.BoundingBox.Right) - letters.Min(l => l.BoundingBox.Left),
                   Height: letters.Max(l => l.BoundingBox.Top) - letters.Min(l => l.BoundingBox.Bottom));
            // A blank value still gets an entry, with a zero-size box at the pen position, so the
            // result keeps one entry per row in order.
            placed.Add(new PlacedValue(rows[i].Label, rows[i].Text, box.X, box.Y, box.Width, box.Height));
        }

        // Tables sit under the rows, each cell at its own x.
        var y2 = TopY - (rows.Count + 3) * Leading;
        foreach (var table in tables ?? [])
        {
            page.AddText(table.Title, Size, new PdfPoint(LabelX, y2), font);
            // Table lines start one table leading below their title.
            y2 -= TableLeading;
            foreach (var line in table.Lines)
            {
                foreach (var (x, text) in line)
                    page.AddText(text, TableSize, new PdfPoint(x, y2), font);
                y2 -= TableLeading;
            }
            // The extra step leaves a blank line between consecutive tables.
            y2 -= TableLeading;
        }

        // GetFullPath gives a bare file name a parent directory, so GetDirectoryName is not null
        // here.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Build rather than Save: exactly what was built goes out to the file.
        File.WriteAllBytes(path, document.Build());
        return placed;
    }

    /// <summary>One positioned table for a specimen page: its title and, per line, the (x, text) cells.</summary>
    public sealed record SpecimenTable(string Title, IReadOnlyList<IReadOnlyList<(double X, string Text)>> Lines);
}
