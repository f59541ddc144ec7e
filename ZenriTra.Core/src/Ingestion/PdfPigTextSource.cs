using Pdf = UglyToad.PdfPig.PdfDocument;
using UglyToad.PdfPig.Core;

namespace ZenriTra.Core.Ingestion;

public sealed class PdfPigTextSource : ITextSource
{
    public SourceDocument Read(string pdfPath)
    {
        using var doc = Open(pdfPath);
        var lines = new List<TextLine>();
        long totalChars = 0;
        for (var p = 1; p <= doc.NumberOfPages; p++)
        {
            List<UglyToad.PdfPig.Content.Word> words;
            // A page PdfPig cannot parse is skipped and its words are lost, while the page still
            // counts toward NumberOfPages and the density divisor.
            try { words = doc.GetPage(p).GetWords().ToList(); }
            catch (PdfDocumentFormatException) { continue; }
            var first = true;
            foreach (var w in words)
            {
                var bb = w.BoundingBox;
                lines.Add(new TextLine(p, bb.Left, bb.Bottom, bb.Right - bb.Left, bb.Top - bb.Bottom, w.Text, 1.0));
                // Words on a page are counted with one separator between them, so two words of 3
                // and 4 characters add 8.
                totalChars += w.Text.Length + (first ? 0 : 1);
                first = false;
            }
        }

        string? producer = null;
        // Reading document information can throw on a damaged file; the producer is optional, so
        // any failure leaves it null.
        try { producer = doc.Information.Producer ?? doc.Information.Creator; } catch { }
        // Average characters per page; a document with no pages gives 0 rather than dividing by
        // zero.
        var density = doc.NumberOfPages > 0 ? (double)totalChars / doc.NumberOfPages : 0;
        return new SourceDocument(Path.GetFileName(pdfPath), doc.NumberOfPages, producer, lines, density);
    }

    /// <summary>
    /// Opens the PDF, rebuilding the cross-reference table if the file's own one does not hold.
    ///
    /// PdfPig already reconstructs a BROKEN table tolerantly. What it will not do is recognise one
    /// that exists but is a single line long, and yet that is what several real documents here
    /// carry. Left alone those documents are not merely mis-read but LOST: no field, no flag, and
    /// nothing that shows anything is missing, because there was never a place to put it.
    ///
    /// Rebuilding is allowed to fail. A document neither copy will read is still an error, and one of
    /// the two copies says why.
    /// </summary>
    internal static Pdf Open(string pdfPath)
    {
        try
        {
            return Pdf.Open(pdfPath);
        }
        catch (PdfDocumentFormatException primary)
        {
            var repaired = PdfXrefRepair.Rebuild(File.ReadAllBytes(pdfPath));
            // Nothing could be rebuilt, so the original format error propagates unchanged.
            if (repaired is null) { throw; }
            try
            {
                return Pdf.Open(repaired);
            }
            catch (Exception)
            {
                // Two readings of one failure are worse than one. The original says what is wrong
                // with THIS file, which is what someone trying to find it is looking for.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(primary).Throw();
                // Never reached, since Throw always throws; it is there so the compiler sees every
                // path end.
                throw;
            }
        }
    }
}
