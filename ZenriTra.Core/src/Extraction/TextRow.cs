using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenriTra.Core.Extraction;

// TextRow = one reconstructed text row from page lines. Lines are clustered by Y (tol = 0.5 x median line
// height, at least 1); each cluster is sorted left to right and joined with single spaces.
internal sealed record TextRow(int Page, double Y, string Text, double Confidence,
                               IReadOnlyList<TextLine> Members)
{
    /// Build rows from page lines, page by page, top of the page first.
    public static List<TextRow> Build(IReadOnlyList<TextLine> lines)
    {
        var rows = new List<TextRow>();
        if (lines.Count == 0) return rows;
        // For an even count this takes the upper of the two middle heights; with heights 8, 10,
        // 12, 14 the median is 12, so tol is 6.
        double medianH = lines.Select(l => l.Height).OrderBy(h => h).ElementAt(lines.Count / 2);

        TextRow Finish(List<TextLine> members)
        {
            var ms = members.OrderBy(m => m.X).ToList();
            // Row Y is the lowest member Y and row confidence is the weakest member's, so one poor
            // line lowers the whole row.
            return new TextRow(ms[0].Page, ms.Min(m => m.Y),
                               string.Join(" ", ms.Select(m => m.Text)),
                               ms.Min(m => m.Confidence), ms);
        }

        double tol = Math.Max(1.0, medianH * 0.5);
        foreach (var g in lines.GroupBy(l => l.Page).OrderBy(g => g.Key))
        {
            List<TextLine>? cluster = null;
            double anchor = double.NaN;
            foreach (var l in g.OrderByDescending(l => l.Y))   // highest Y first -> top of the page first
            {
                // The anchor moves to each new line, so a slow drift of Y chains into one row even
                // when the first and last lines differ by more than tol.
                if (cluster is null || Math.Abs(anchor - l.Y) > tol)
                {
                    if (cluster is not null) rows.Add(Finish(cluster));
                    cluster = new();
                }
                cluster!.Add(l); anchor = l.Y;
            }
            if (cluster is not null) rows.Add(Finish(cluster));
        }
        return rows;
    }

    /// Word segmentation as (text,left,right).
    public IEnumerable<(string Text, double Left, double Right)> Words()
    {
        foreach (var m in Members.OrderBy(m => m.X))
        {
            if (m.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 1)
            { if (m.Text.Trim().Length > 0) yield return (m.Text.Trim(), m.X, m.X + m.Width); continue; }
            // Positions assume every character has equal width; with Width 60 and "ab cd" (5
            // chars) each char is 12, so "cd" spans X+36 to X+60.
            double perChar = m.Width / Math.Max(1, m.Text.Length);   // equal-width approximation
            int offset = 0;
            foreach (var part in m.Text.Split(' '))
            {
                if (part.Length > 0) yield return (part, m.X + offset * perChar,
                                                   m.X + (offset + part.Length) * perChar);
                // The +1 skips the single space that Split consumed; runs of spaces give empty
                // parts that still advance the offset.
                offset += part.Length + 1;
            }
        }
    }
}
