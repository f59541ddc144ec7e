using System.Text;
using System.Text.RegularExpressions;
using ZenriTra.Core.Normalization;
using ZenriTra.Core.Templates;

namespace ZenriTra.Core.Extraction;

/// <summary>
/// Layout-based schedule reading. Locates a schedule by its spec heading anchor,
/// establishes the column bands from the table's own heading lines, splits every row
/// on those column extents, and lets a terminator end the table.
/// </summary>
/// <remarks>
/// The column x-ranges are not template constants. They are discovered on the
/// document from the heading block's own words.
/// </remarks>
internal static class TableReader
{
    /// <summary>
    /// The most lines a heading block may span before its columns must have resolved.
    /// </summary>
    private const int MaxHeadingRows = 5;

    /// <summary>
    /// The fraction of the edge rows' pitch that a line outside the rows' vertical
    /// extent may lie from them and still be owned as a fragment.
    /// </summary>
    private const double OverhangReach = .6;

    /// <summary>
    /// How many consecutive lines no data row reaches end the table.
    /// </summary>
    private const int RunOffLimit = 3;

    /// <summary>Reads the first locatable instance in <paramref name="rows"/>, if any.</summary>
    public static TableRead? Read(TableSpec spec, IReadOnlyList<TextRow> rows)
    {
        for (var i = 0; i < rows.Count; i++)
        {
            if (spec.HeadingAnchors.Any(a => rows[i].Text.Contains(a, StringComparison.OrdinalIgnoreCase))
                && TryReadAt(spec, rows, i) is { } read)
                return read;
        }

        return null;
    }

    private static TableRead? TryReadAt(
        TableSpec spec, IReadOnlyList<TextRow> rows, int titleIndex)
    {
        // The anchor the title line matched; its words are stripped from that line
        // before the heading block votes for columns.
        var anchor = spec.HeadingAnchors.First(a =>
            rows[titleIndex].Text.Contains(a, StringComparison.OrdinalIgnoreCase));

        // Accumulate the heading block's lines until every mandatory column resolves.
        // The block stays on the title's page, and a line with two figures is already data.
        var heading = new List<TextRow>();
        List<Column>? columns = null;
        var i = titleIndex;
        for (; i < rows.Count && heading.Count < MaxHeadingRows; i++)
        {
            // A heading never crosses a page. A line with two or more figures is treated as the
            // first data row, so the heading block stops before it rather than letting its numbers
            // vote for columns.
            if (rows[i].Page != rows[titleIndex].Page || CountFigures(rows[i]) >= 2)
                break;

            // Only the title line loses the anchor phrase. Later heading lines keep all their
            // words.
            heading.Add(i == titleIndex ? StripAnchorPhrase(rows[i], anchor) : rows[i]);
            if (ResolveColumns(spec, heading) is { } resolved)
            {
                columns = resolved;
                // The break below skips the loop's own increment, so this step moves i past the
                // last heading line and the data scan starts on the next line.
                i++;
                break;
            }
        }

        if (columns is null)
            return null;

        if (Environment.GetEnvironmentVariable("ZENRITRA_SCHEDULE_DEBUG") == "1")
            System.Console.Error.WriteLine($"[table {spec.HeadingAnchors[0]}] p{rows[titleIndex].Page} " +
                $"heading={heading.Count} lines  " +
                string.Join("  ", columns.Select(c => $"{c.Role}[{c.Left:F0}-{c.Right:F0}]")));

        // The currency is read from the joined heading text. On the title line, the anchor phrase
        // has already been removed.
        var currency = Values.Currency(
            string.Join(" ", heading.Select(h => h.Text)));

        var dataRows = new List<DataRow>();
        // Lines that are not data rows are held and attached to their owning rows once
        // every row is known; lines no row owns are dropped.
        var pending = new List<TextRow>();
        Dictionary<string, List<string>>? terminatorCells = null;
        var miss = 0;
        var runPage = 0;

        for (; i < rows.Count; i++)
        {
            var row = rows[i];

            if (spec.Terminators.Any(t => row.Text.Contains(t, StringComparison.OrdinalIgnoreCase)))
            {
                // The closing line is split on the same columns, so its totals can be read by role
                // just like a row.
                terminatorCells = Split(row, columns);
                break;
            }

            if (IsDataRow(row, columns, spec))
            {
                dataRows.Add(new DataRow(row, new List<TextRow>()));
                miss = 0;
            }
            else
            {
                pending.Add(row);

                if (dataRows.Count > 0)
                {
                    // The miss count restarts once on each new page after the last
                    // data row's page.
                    if (row.Page != dataRows[^1].Row.Page && row.Page != runPage)
                    {
                        miss = 0;
                        runPage = row.Page;
                    }

                    // Reaches is checked against the rows found so far. The table ends after
                    // RunOffLimit consecutive lines that none of those rows can own, and any data
                    // row resets the count.
                    miss = Reaches(row, dataRows) ? 0 : miss + 1;
                    if (miss >= RunOffLimit)
                        break;
                }
            }
        }

        // Returning null lets Read move on to the next line that matches an anchor, so an earlier
        // mention of the heading with no data under it does not end the search.
        if (dataRows.Count == 0)
            return null;

        // Fragments are attached only after every data row is known. A wrapped line that sits
        // between two rows can then be given to whichever row is nearer, including one found after
        // it.
        AttachFragments(pending, dataRows);

        var result = new List<TableRow>(dataRows.Count);
        foreach (var data in dataRows)
        result.Add(ToRow(data, columns));

        return new TableRead(result, terminatorCells, currency);
    }

    /// <summary>
    /// Removes the first run of words spelling the anchor phrase, in left-to-right
    /// order, from the title line, so the title's own words do not vote for a column.
    /// The line is returned unchanged when the phrase is not found word for word.
    /// </summary>
    private static TextRow StripAnchorPhrase(TextRow row, string anchor)
    {
        var anchorWords = anchor.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var ordered = row.Members.OrderBy(m => m.X).ToList();

        var start = -1;
        for (var i = 0; i + anchorWords.Length <= ordered.Count; i++)
        {
            var matched = true;
            for (var w = 0; w < anchorWords.Length; w++)
                matched &= string.Equals(ordered[i + w].Text.Trim(), anchorWords[w],
                    StringComparison.OrdinalIgnoreCase);
            if (matched) { start = i; break; }
        }

        if (start < 0)
            return row;

        // Here i is the word's position in the left-to-right order, not a row index.
        var rest = ordered.Where((_, i) => i < start || i >= start + anchorWords.Length).ToList();
        return row with { Text = string.Join(" ", rest.Select(m => m.Text)), Members = rest };
    }

    /// <summary>The column heading's anchor word, whatever punctuation surrounds it.
    /// Raw words carry theirs: "GST," and "$400,000.00)" are the same
    /// printed column title the clean spellings are.</summary>
    private static string HeadingWord(string word)
    {
        var start = 0;
        var end = word.Length;
        while (start < end && !char.IsLetterOrDigit(word[start]))
            start++;
        while (end > start && !char.IsLetterOrDigit(word[end - 1]))
            end--;
        // A word made only of punctuation reduces to an empty string, and that never equals a
        // non-empty anchor.
        return word[start..end];
    }

    /// <summary>
    /// Bands from the table's own heading words. A column with anchors takes the extent
    /// of the first anchor that matches exactly one heading word; null when a mandatory
    /// column has no such anchor, and an optional one without it is left out. A column
    /// with no anchors sits at the midpoint between its anchored neighbours. Every
    /// heading word then widens the band whose centre is nearest to its own.
    /// </summary>
    private static List<Column>? ResolveColumns(TableSpec spec, List<TextRow> heading)
    {
        var hw = heading.SelectMany(h => h.Words()).ToList();

        var spans = new (string Role, double Left, double Right)?[spec.Columns.Count];
        var orphan = new bool[spec.Columns.Count];

        for (var i = 0; i < spec.Columns.Count; i++)
        {
            var column = spec.Columns[i];
            if (column.Anchors is not { Count: > 0 })
                continue;

            foreach (var anchor in column.Anchors)
            {
                var hits = hw.Where(w => string.Equals(HeadingWord(w.Text), anchor,
                    StringComparison.OrdinalIgnoreCase)).ToList();
                // An anchor that matches two or more heading words is ambiguous and is skipped in
                // favour of the column's next anchor.
                if (hits.Count == 1)
                {
                    spans[i] = (column.Role, hits[0].Left, hits[0].Right);
                    break;
                }
            }

            if (spans[i] is null)
            {
                if (column.Optional)
                    orphan[i] = true;
                else
                    return null;
            }
        }

        // A column without anchors takes the midpoint of the gap between its nearest
        // anchored neighbours; without a neighbour on both sides nothing resolves.
        for (var i = 0; i < spec.Columns.Count; i++)
        {
            // An optional column whose anchors all failed stays absent; it is not placed by
            // midpoint.
            if (spans[i] is not null || orphan[i])
                continue;

            int? left = null;
            for (var j = i - 1; j >= 0; j--)
                if (spans[j] is not null)
                {
                    left = j;
                    break;
                }

            int? right = null;
            for (var j = i + 1; j < spec.Columns.Count; j++)
                if (spans[j] is not null)
                {
                    right = j;
                    break;
                }

            if (left is null || right is null)
                return null;

            // The band has zero width and sits halfway across the gap. For example, a left
            // neighbour ending at 200 and a right neighbour starting at 300 give a band of 250 to
            // 250, which later heading words may widen.
            var edge = (spans[left.Value]!.Value.Right + spans[right.Value]!.Value.Left) / 2;
            spans[i] = (spec.Columns[i].Role, edge, edge);
        }

        var anchored = spans.Where((a) => a is not null).Select((a) => a!.Value).ToList();
        if (anchored.Count == 0)
            return null;

        // Each column's extent is the union of the heading words nearest to it.
        var extents = anchored.ToDictionary(a => a.Role, a => (a.Left, a.Right));
        foreach (var headingWord in hw)
        {
            var centre = (headingWord.Left + headingWord.Right) / 2;
            // Heading words are assigned by the distance between centres. On a tie, the column
            // that comes first in spec order wins.
            var owner = anchored.OrderBy(a => Math.Abs((a.Left + a.Right) / 2 - centre)).First();
            var prior = extents[owner.Role];
            extents[owner.Role] = (Math.Min(prior.Left, headingWord.Left),
                Math.Max(prior.Right, headingWord.Right));
        }

        // Columns are returned left to right by their left edge, whatever order the spec lists
        // them in.
        return anchored
            .Select(a => new Column(a.Role, extents[a.Role].Left, extents[a.Role].Right))
            .OrderBy(c => c.Left).ToList();
    }

    /// <summary>
    /// Buckets each word of the row into the column whose band holds the word's centre,
    /// or else the column whose centre is nearest; each cell reads left to right.
    /// </summary>
    private static Dictionary<string, List<string>> Split(
        TextRow row, List<Column> columns)
    {
        var cells = columns.ToDictionary(c => c.Role, _ => new List<(string Word, double Left)>());
        foreach (var (word, left, right) in row.Words())
        {
            var centre = (left + right) / 2;
            // A band that contains the word's centre always wins. Only when no band contains it
            // does the nearest band centre decide, and that covers words in the gaps between
            // columns.
            var nearest = columns.OrderBy(c => centre >= c.Left && centre <= c.Right ? 0 : 1)
                .ThenBy(c => Math.Abs(c.Centre - centre)).First();
            cells[nearest.Role].Add((word, left));
        }

        // Each cell is re-ordered by each word's left edge, so a cell reads left to right on the
        // page.
        return cells.ToDictionary(kv => kv.Key, kv => kv.Value.OrderBy(x => x.Left).Select(x => x.Word).ToList());
    }

    /// <summary>The role's cell as one value. A word ending in a hyphen is a wrap
    /// hyphen and joins the next word without a space ("Sep-" + "26" is "Sep-26").</summary>
    internal static string Join(Dictionary<string, List<string>> cells, string role)
    {
        // A role with no cell, or with an empty cell, reads as an empty string.
        if (!cells.TryGetValue(role, out var words) || words.Count == 0)
            return "";

        var sb = new StringBuilder(words[0]);
        for (var i = 1; i < words.Count; i++)
        {
            var prev = words[i - 1];
            var cur = words[i];
            // A lone "-" is not treated as a wrap hyphen, because prev must have more than one
            // character. For example, "Sep-" followed by "26" gives "Sep-26", but "-" followed by
            // "26" gives "- 26".
            var wrap = prev.Length > 1 && prev[^1] == '-' && cur.Length > 0 && char.IsLetterOrDigit(cur[0]);
            if (!wrap)
                sb.Append(' ');
            sb.Append(cur);
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// The first figure-shaped word in the role's cell, when there is one.
    /// </summary>
    internal static string? FirstFigure(Dictionary<string, List<string>> cells, string role)
    {
        return cells.TryGetValue(role, out var words)
            ? words.FirstOrDefault(w => Figure.IsMatch(w))
            : null;
    }

    /// <summary>A money-shaped word: grouped thousands, one or two decimals, or at least
    /// three digits, optionally signed or in parentheses. A date's "26" is not one.</summary>
    internal static readonly Regex Figure = new(
        @"^\(?-?(?:\d{1,3}(?:,\d{3})+(?:\.\d{1,2})?|\d+\.\d{1,2}|\d{3,})\)?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>The number of figure-shaped words on the line.</summary>
    private static int CountFigures(TextRow row) => row.Words().Count(w => Figure.IsMatch(w.Text));

    /// <summary>True when any of the spec's figure roles carries a figure on this line.</summary>
    private static bool IsDataRow(TextRow row, List<Column> columns, TableSpec spec)
    {
        var cells = Split(row, columns);
        return spec.FigureRoles.Any(role => FirstFigure(cells, role) is not null);
    }

    /// <summary>
    /// Attaches each held line to the data row that owns it; a line no row owns is dropped.
    /// </summary>
    private static void AttachFragments(List<TextRow> fragments, List<DataRow> dataRows)
    {
        foreach (var fragment in fragments)
        {
            var owner = Owner(fragment, dataRows);
            if (owner is not null)
                owner.Fragments.Add(fragment);
        }
    }

    /// <summary>True when the fragment is owned by some row in <paramref name="dataRows"/>.</summary>
    private static bool Reaches(TextRow row, List<DataRow> dataRows) => Owner(row, dataRows) is not null;

    /// <summary>
    /// The row a line continues: the nearest data row on the same page. A line inside
    /// the rows' vertical extent always belongs to it; a line above or below must lie
    /// within <see cref="OverhangReach"/> of the edge rows' own spacing.
    /// </summary>
    private static DataRow? Owner(TextRow line, List<DataRow> dataRows)
    {
        var page = dataRows.Where(d => d.Row.Page == line.Page)
            .OrderByDescending(d => d.Row.Y).ToList();

        if (page.Count == 0)
            return null;

        var nearest = page.MinBy(d => Math.Abs(d.Row.Y - line.Y))!;

        // The page's rows are sorted by Y, highest first, so first is the top row and last is the
        // bottom row.
        var first = page[0].Row.Y;
        var last = page[^1].Row.Y;

        // Any line that lies between the top and bottom rows on its page is always owned by the
        // row nearest in Y.
        if (line.Y <= first && line.Y >= last)
            return nearest;

        // Outside the extent the allowance is measured on the spacing of the two rows at
        // that edge, or on the table's typical pitch when the page holds a single row.
        var above = line.Y > first;
        // The allowance comes from the spacing at that edge. For example, with a top row at Y 700
        // and the next row at 686, the spacing is 14, so a line above the top row may lie up to
        // 8.4 points above it.
        var spacing = page.Count > 1
            ? above ? first - page[1].Row.Y : page[^2].Row.Y - last
            : RowPitch(dataRows);

        var distance = above ? line.Y - first : last - line.Y;
        var reach = spacing * OverhangReach;

        return distance <= reach ? nearest : null;
    }

    /// <summary>
    /// The median spacing of consecutive data rows that share a page; 12 points when
    /// no pair shares one.
    /// </summary>
    private static double RowPitch(List<DataRow> dataRows)
    {
        var steps = new List<double>();
        for (var i = 1; i < dataRows.Count; i++)
        {
            if (dataRows[i].Row.Page == dataRows[i - 1].Row.Page)
                steps.Add(Math.Abs(dataRows[i - 1].Row.Y - dataRows[i].Row.Y));
        }

        if (steps.Count == 0)
            return 12;

        steps.Sort();
        // With an even number of steps, this takes the upper of the two middle values. For
        // example, steps of 10, 12, 14 and 16 give 14.
        return steps[steps.Count / 2];
    }

    /// <summary>
    /// Merges a data row's own line and its fragments, top to bottom, into cells. The
    /// row's confidence is its lowest line's.
    /// </summary>
    private static TableRow ToRow(DataRow data, List<Column> columns)
    {
        // Lines are sorted by descending Y, so the line with the greater Y comes first and its
        // words head each cell.
        var lines = data.Fragments.Append(data.Row).OrderByDescending(r => r.Y).ToList();

        var cells = new Dictionary<string, List<string>>();
        foreach (var line in lines)
        foreach (var kv in Split(line, columns))
        {
            (string role, var words) = kv;
            if (!cells.TryGetValue(role, out var list))
                cells[role] = list = new List<string>();
            list.AddRange(words);
        }

        // One poorly read line lowers the whole row's confidence.
        return new TableRow(cells, lines.Min(r => r.Confidence));
    }

    /// <summary>A schedule's rows, the terminator line's cells, and the heading's currency.</summary>
    internal sealed record TableRead(
        IReadOnlyList<TableRow> Rows,
        Dictionary<string, List<string>>? TerminatorCells,
        string? Currency);

    /// <summary>One schedule row's words, bucketed by owning column and unjoined.</summary>
    internal sealed record TableRow(Dictionary<string, List<string>> Cells, double Confidence);

    private sealed record DataRow(TextRow Row, List<TextRow> Fragments);

    private readonly record struct Column(string Role, double Left, double Right)
    {
        public double Centre => (Left + Right) / 2;
    }
}
