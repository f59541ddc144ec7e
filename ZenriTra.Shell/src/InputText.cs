using System.Linq;
using ZenriTra.Core.Ingestion;

namespace ZenriTra.Shell;

/// <summary>What the platforms' 'Add files' and 'Open file' controls admit.</summary>
/// <remarks>The single definition behind the pickers' filters and the drop test, so the set a user is offered
/// and the set the file reader reads cannot drift apart (ImageFiles.PhotoExtensions is that reader's own list).</remarks>
public static class InputText
{
    /// <summary>The file dialog's title.</summary>
    public static string ChooseTitle => Strings.Dialog_ChooseDocuments;

    /// <summary>The name a dialog's type comboBox shows next to the extensions it admits.</summary>
    public static string FileTypeName => Strings.Dialog_PdfAndPhotoFiles;

    /// <summary>What the empty main screen names as the way in.</summary>
    public static string AddFilesTip => Strings.Main_AddFilesPhotosTip;

    /// <summary>The drop is named for what it accepts, like the dialog and the button.</summary>
    public static string DropHere => Strings.Main_DropHerePhotos;

    /// <summary>The status line when a pick added nothing new.</summary>
    public static string NothingNew => Strings.Notice_NoNewDocuments;

    /// <summary>The status line when the phone's picker returned nothing.</summary>
    public static string NothingPicked => Strings.Phone_NoDocumentsPicked;

    /// <summary>The phone's open-files button, named for what it takes.</summary>
    public static string PhoneOpenTip => Strings.Phone_OpenDocumentsTip;

    /// <summary>The admitted file types: '*.pdf' and the photo extensions.</summary>
    public static string[] Patterns => ["*.pdf", .. ImageFiles.PhotoExtensions.Select(e => "*" + e)];

    /// <summary>The Apple pickers' uniform type identifiers.</summary>
    public static string[] AppleTypes => ["com.adobe.pdf", "public.jpeg", "public.png", "public.heic", "public.heif"];

    /// <summary>The phone's Android mime types.</summary>
    public static string[] MimeTypes => ["application/pdf", "image/jpeg", "image/png", "image/heic", "image/heif"];

    /// <summary>The Windows dialog's filter string. HEIF patterns are admitted but not shown in the label.</summary>
    public static string WindowsFilter
    {
        // Patterns is rebuilt on each access, so the label and the filter are built from two fresh
        // reads of the same list.
        get
        {
            // The filter half admits every pattern, HEIF ones included.
            var all = string.Join(";", Patterns);
            // Case-insensitive match, so .HEIC and .heif are hidden from the label as well.
            var shown = string.Join(";", Patterns.Where(p => !IsHeifPattern(p)));
            // Windows splits the filter on '|', so a translated FileTypeName must not contain one.
            // With .jpg and .heic listed this yields "Name (*.pdf;*.jpg)|*.pdf;*.jpg;*.heic".
            return $"{FileTypeName} ({shown})|{all}";
        }
    }

    /// <summary>
    /// Only the extension at the pattern's end is tested.
    /// </summary>
    private static bool IsHeifPattern(string pattern) =>
        pattern.EndsWith(".heic", StringComparison.OrdinalIgnoreCase) || pattern.EndsWith(".heif", StringComparison.OrdinalIgnoreCase);
}
