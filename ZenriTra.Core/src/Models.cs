using System.Collections.Generic;

namespace ZenriTra.Core;

/// <summary>
/// One line of extracted text as it sits in the source document.
///
/// <list type="bullet">
///   <item><term>X</term><description>
///     Horizontal position of the line.
///   </description></item>
///   <item><term>Y</term><description>
///     Vertical position of the line.
///   </description></item>
///   <item><term>Width</term><description>
///     Width of the line.
///   </description></item>
///   <item><term>Height</term><description>
///     Height of the line.
///   </description></item>
/// </list>
/// </summary>
public sealed record TextLine(
    int    Page,
    double X,
    double Y,
    double Width,
    double Height,
    string Text,
    double Confidence
);

/// <summary>
/// Result of opening a source PDF via <see cref="SourceFormats.ReadPdfText"/>.
/// </summary>
public sealed record SourceDocument(
    string SourceFile,
    int    PageCount,
    string Producer,
    IReadOnlyList<TextLine> Lines,
    double TextCharsPerPage
)
{
    /// <summary>
    /// Inclusive lower bound for HasUsableTextLayer, which compares with &gt;=, so an average of
    /// exactly 100 characters per page counts as a usable text layer while 99.9 does not and the
    /// document is not parsed directly.
    /// </summary>
    public const double MinTextCharsPerPage = 100;

    /// <summary>
    /// True when the average text density across all pages clears
    /// <see cref="MinTextCharsPerPage"/>.
    /// </summary>
    public bool HasUsableTextLayer => TextCharsPerPage >= MinTextCharsPerPage;
}
