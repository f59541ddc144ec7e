using ZenriTra.Core;
using ZenriTra.Core.Ingestion;
using ZenriTra.Ocr;
using ZenriTra.Shell;
using ZenriTra.Stubs;

namespace ZenriTra.Tests;

/// <summary>One OCR engine for the class, built as App builds it; loading the models takes a while.</summary>
public sealed class OcrModels : IDisposable
{
    public PaddleOcrEngine Engine { get; } = new(ShellPaths.ActiveModelsDir!);

    public void Dispose() => Engine.Dispose();
}

/// <summary>
/// Scans and photos read through OCR. data/specimen-scan.pdf is specimen-ejari-clean.pdf rendered to a
/// 150 dpi grayscale JPEG and wrapped as the only content of a PDF page, with no text layer.
/// </summary>
public class OcrTests(OcrModels models) : IClassFixture<OcrModels>, IDisposable
{
    private static readonly byte[] ScanBytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "specimen-scan.pdf"));
    private readonly string _dir = Directory.CreateTempSubdirectory("zenritra-ocr-").FullName;
    private readonly IImageDecoder? _decoder = PageRasterizer.ImageDecoder;

    public void Dispose()
    {
        PageRasterizer.ImageDecoder = _decoder;
        Directory.Delete(_dir, true);
    }

    private string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>The scan's page image, a JPEG stream, as a photo of the same page.</summary>
    private string Photo(string name)
    {
        var start = ScanBytes.AsSpan().IndexOf(new byte[] { 0xFF, 0xD8, 0xFF });
        var end = ScanBytes.AsSpan().LastIndexOf("\nendstream"u8);
        return Write(name, ScanBytes[start..end]);
    }

    /// <summary>Every field the specimen's text layer gives, with the same value, read from the scan.</summary>
    private void AssertSpecimenRead(DocumentResult ocr)
    {
        var text = new ZenriTraEngine().Process(SpecimenSet.Write(Path.Combine(_dir, "text")).Paths[0]);
        Assert.Equal(ExtractionTier.TemplateOcr, ocr.Tier);
        Assert.Equal(ExtractionRoute.Ocr, ocr.Route);
        Assert.Equal(text.FormFamily, ocr.FormFamily);
        foreach (var name in SpecimenSet.Expected[0].FoundFields)
            Assert.Equal((name, text.Field(name)?.Value), (name, ocr.Field(name)?.Value));
    }

    [Fact]
    public void A_scanned_contract_is_read_through_ocr_and_without_an_engine_gives_RF15()
    {
        var scan = Write("scan.pdf", ScanBytes);

        AssertSpecimenRead(new ZenriTraEngine(ocr: models.Engine).Process(scan));

        var unread = new ZenriTraEngine().Process(scan);
        Assert.Contains(unread.RedFlags, f => f.Code == "RF15");
        Assert.Empty(unread.Fields);
    }

    [Fact]
    public void Photos_are_read_through_the_decoder_and_one_it_cannot_open_gives_RF24()
    {
        var engine = new ZenriTraEngine(ocr: models.Engine);
        var photo = Photo("contract.jpg");
        PageRasterizer.ImageDecoder = new StbPhotoDecoder();

        AssertSpecimenRead(engine.Process(photo));

        // A set of two photos is read page by page.
        var pages = new PagesSeen(models.Engine);
        var set = PhotoSet.Write([photo, Photo("contract-2.jpg")], _dir);
        AssertSpecimenRead(new ZenriTraEngine(ocr: pages).Process(set));
        Assert.Equal([1, 2], pages.Pages.Order());

        // A HEIC photo the decoder has no codec for, and any photo with no decoder at all.
        var heic = Write("phone.heic", [0, 0, 0, 24, .. "ftypheic"u8, 0, 0, 0, 0, .. "mif1heic"u8]);
        Assert.Contains(engine.Process(heic).RedFlags, f => f.Code == "RF24" && f.Message.Contains("HEIC photo phone.heic"));
        PageRasterizer.ImageDecoder = null;
        Assert.Contains(engine.Process(photo).RedFlags, f => f.Code == "RF24");

        // A shrink whose last box edge works out a hair past the source's edge.
        Assert.Equal(19 * 19 * 4, ImagePageSource.Resample(new byte[21 * 21 * 4], 21, 21, 19, 19).Length);
    }

    [Theory]
    [InlineData(90)]
    [InlineData(270)]
    public void A_sideways_page_is_read_in_both_rotations(int rotate)
    {
        // The page's /Rotate entry is padded to room for three digits, so it is set in place.
        var at = ScanBytes.AsSpan().IndexOf("/Rotate 0  "u8);
        var sideways = ScanBytes.ToArray();
        System.Text.Encoding.ASCII.GetBytes($"/Rotate {rotate}".PadRight(11)).CopyTo(sideways, at);

        AssertSpecimenRead(new ZenriTraEngine(ocr: models.Engine).Process(Write("sideways.pdf", sideways)));
    }

    /// <summary>Hands the pages on to the engine and notes which pages came back with text.</summary>
    private sealed class PagesSeen(IOcrEngine inner) : IOcrEngine
    {
        public HashSet<int> Pages { get; } = [];
        public string Name => inner.Name;

        public IReadOnlyList<TextLine> Recognize(string pdfPath)
        {
            var lines = inner.Recognize(pdfPath);
            Pages.UnionWith(lines.Select(l => l.Page));
            return lines;
        }
    }
}
