/*
 * Checks key-date calculation from a document's fields and payments, each reason a notice date can
 * be missing, and the iCalendar text built from the dates. F and Doc build inputs with fixed
 * provenance and the template-text tier; they are internal static so the export tests reuse them.
 */
using ZenriTra.Core;
using ZenriTra.Core.KeyDates;

namespace ZenriTra.Tests;

public class KeyDateTests
{
    /// <summary>
    /// A null value gives an empty raw-text string, and confidence defaults to High, so fields
    /// count as confirmed unless a test says otherwise.
    /// </summary>
    internal static ExtractedField F(string name, string? value, Confidence c = Confidence.High)
        => new(name, value, value ?? "", c, new Provenance(1, 10, 10, 50, 10), ExtractionTier.TemplateText);

    /// <summary>
    /// Every document built here is form family "ejari" with no red flags, and payments default to
    /// an empty list.
    /// </summary>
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
        // The notice date is the end date less the notice days: 2025-12-31 minus 90 days is
        // 2025-10-02.
        Assert.Equal(new DateOnly(2025, 10, 2), notice.Date);
        Assert.True(notice.IsCalculated);
        // Start, end, notice-by and the single payment make four.
        Assert.Equal(4, c.Dates.Count);
        // All four are confirmed: every field is High confidence and the payment is entered by
        // hand.
        Assert.All(c.Dates, d => Assert.True(d.IsConfirmed));
        Assert.Equal("0123", c.ContractReference);
    }

    /// <summary>
    /// A missing end date wins over the notice days, and an unreadable end date is reported even
    /// when notice days are absent; "30.5" counts as unreadable, not rounded.
    /// </summary>
    [Theory]
    [InlineData("2025-12-31", null, NoNoticeDateReason.NoNoticeDays)]
    [InlineData("2025-12-31", "about ninety", NoNoticeDateReason.NoticeDaysUnreadable)]
    [InlineData("2025-12-31", "30.5", NoNoticeDateReason.NoticeDaysUnreadable)]
    [InlineData(null, "90", NoNoticeDateReason.NoEndDate)]
    [InlineData(null, null, NoNoticeDateReason.NoEndDate)]
    [InlineData("31/12/2025", "90", NoNoticeDateReason.EndDateUnreadable)]
    [InlineData("31/12/2025", null, NoNoticeDateReason.EndDateUnreadable)]
    public void Each_reason_there_is_no_notice_date(string? endDate, string? noticeDays, NoNoticeDateReason expected)
    {
        var fields = new List<ExtractedField> { F("start_date", "2025-01-01") };
        if (endDate is not null) fields.Add(F("end_date", endDate));
        if (noticeDays is not null) fields.Add(F("renewal_notice_days", noticeDays));

        var c = KeyDateCalculator.For(Doc("a.pdf", fields), "C0001");

        Assert.Equal(expected, c.NoNoticeDate);
        Assert.DoesNotContain(c.Dates, d => d.Kind == KeyDateKind.NoticeBy);
    }

    [Fact]
    public void The_calendar_holds_confirmed_dates_only_in_folded_lines()
    {
        var reference = "DXB, " + new string('\u0639', 40);      // 85 octets: a comma to escape, then two-byte letters
        var doc = Doc("a.pdf",
            [F("registration_number", reference), F("start_date", "2025-01-01"),
             F("end_date", "2025-12-31", Confidence.Medium), F("renewal_notice_days", "90")],
            [new PaymentRow(1, "2025-02-01", "1000", "AED", "1", "B", Confidence.High, Origin: PaymentOrigin.Manual),
             new PaymentRow(2, "2025-03-01", "1000", "AED", "2", "B", Confidence.Low)]);

        var ics = KeyDateCalendar.Build(KeyDateCalculator.For(doc, "C0001").Dates, new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc));

        // Each physical line must fit the iCalendar limit of 75 octets, counted in UTF-8 bytes,
        // not characters.
        var lines = ics.Split("\r\n");
        Assert.All(lines, l => Assert.True(System.Text.Encoding.UTF8.GetByteCount(l) <= 75, l));
        // Unfolding removes each CRLF followed by a space, which puts the long lines back
        // together.
        var unfolded = ics.Replace("\r\n ", "").Split("\r\n");
        // Only the start and the first payment remain: the end date is Medium confidence, the
        // notice date comes from it, and the second payment is Low.
        Assert.Equal(["DTSTART;VALUE=DATE:20250101", "DTSTART;VALUE=DATE:20250201"], unfolded.Where(l => l.StartsWith("DTSTART")));
        // The comma in the reference is escaped as backslash-comma in the SUMMARY text.
        Assert.Contains("SUMMARY:DXB\\, " + new string('\u0639', 40) + ": Start", unfolded);
        // At least one continuation line exists, so folding really happened for the 85-octet
        // reference.
        Assert.Contains(lines, l => l.StartsWith(' '));
    }
}
