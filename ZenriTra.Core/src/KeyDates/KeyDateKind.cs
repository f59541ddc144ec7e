namespace ZenriTra.Core.KeyDates;

public enum KeyDateKind
{
    Start,
    End,
    NoticeBy,
    PaymentDue,
}

// Why no notice date could be worked out.
public enum NoNoticeDateReason
{
    /// <summary>
    /// None means a notice date was found; the other values each name one missing input.
    /// </summary>
    None,
    NoNoticeDays,
    NoticeDaysUnreadable,
    NoEndDate,
    EndDateUnreadable,
}
