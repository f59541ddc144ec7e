namespace ZenriTra.Shell.ViewModels;

/// <summary>
/// Where one field's value sits against what the parser extracted from the document, for the colour
/// seam on its box: the parser's confidence until the owner accepts or edits the value.
/// </summary>
public enum FieldStatus
{
    /// <summary>Seated where the parser found it, and the parser is sure.</summary>
    High,

    /// <summary>Seated where the parser found it, but the parser is not certain about it.</summary>
    Medium,

    /// <summary>The parser did not find it in the document — the owner has to place it.</summary>
    Low,

    /// <summary>
    /// Accepted and Edited are the owner's decisions and replace the parser's confidence above.
    /// </summary>
    Accepted,
    Edited
}
