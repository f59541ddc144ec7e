using ZenriTra.Core;
using ZenriTra.Core.KeyDates;

namespace ZenriTra.Tests;

public class KeyDateTests
{
    internal static ExtractedField F(string name, string? value, Confidence c = Confidence.High)
        => new(name, value, value ?? "", c, new Provenance(1, 10, 10, 50, 10), ExtractionTier.TemplateText);

    internal static DocumentResult Doc(string file, IReadOnlyList<ExtractedField> fields, IReadOnlyList<PaymentRow>? payments = null)
        => new(file, "ejari", ExtractionTier.TemplateText, fields, [], payments ?? []);

    [Fact]
    public void Start_end_notice_and_payments_are_worked_out()
    {
        var doc = Doc("a.pdf",
            [F("registration_number", "0123"), F("start_date", "2025-01-01"), F("end_date", "2025-12-31"), F("renewal_notice_days", "90")],
            [new PaymentRow(1, "2025-01-01", "1000", "AED", "1", "B", Confidence.High, Origin: PaymentOrigin.Manual)]);

        var c = KeyDateCalculator.For(doc, "C0001");

        Assert.Equal(NoNoticeDateReason.None, c.NoNoticeDate);
        var notice = Assert.Single(c.Dates, d => d.Kind == KeyDateKind.NoticeBy);
        Assert.Equal(new DateOnly(2025, 10, 2), notice.Date);
        Assert.True(notice.IsCalculated);
        Assert.Equal(4, c.Dates.Count);
        Assert.All(c.Dates, d => Assert.True(d.IsConfirmed));
        Assert.Equal("0123", c.ContractReference);
    }
}
