/*
 * Holds the data types for key dates: one dated entry with its inputs and basis, a contract's
 * dates together with the reason it has no notice-by date, the rules that decide confirmation, and
 * the kind tokens used in calendar ids.
 */
using System;
using System.Collections.Generic;

namespace ZenriTra.Core.KeyDates;

/// <summary>
/// EndDate and NoticeDays are set only on calculated notice-by dates, and PaymentSequence only on
/// payment dates.
/// </summary>
public sealed record KeyDate(
    string ContractId, string ContractReference, string SourceFile,
    KeyDateKind Kind, DateOnly Date, bool IsConfirmed, bool IsCalculated,
    IReadOnlyList<string> Inputs, DateOnly? EndDate = null, int? NoticeDays = null,
    int? PaymentSequence = null, Provenance? Provenance = null);

public sealed record ContractKeyDates(
    string ContractId, string ContractReference,
    IReadOnlyList<KeyDate> Dates, NoNoticeDateReason NoNoticeDate);

public sealed class KeyDateConfirmation
{
    public Func<ExtractedField, bool> Field { get; }
    public Func<PaymentRow, bool> Payment { get; }

    public KeyDateConfirmation(Func<ExtractedField, bool> field, Func<PaymentRow, bool> payment)
        => (Field, Payment) = (field, payment);

    /// <summary>
    /// A field counts as confirmed only at high confidence. A payment row counts when it was
    /// entered manually, or when it was extracted with high confidence.
    /// </summary>
    public static KeyDateConfirmation Default { get; } = new(
        f => f.Confidence == Confidence.High,
        p => p.Origin == PaymentOrigin.Manual || (p.Origin == PaymentOrigin.Extracted && p.Confidence == Confidence.High));
}

/// <summary>
/// Stable ASCII tokens for each kind; used inside the .ics UID.
/// </summary>
public static class KeyDateTokens
{
    /// <summary>
    /// Any value outside the four named kinds throws, so no UID can be built for it.
    /// </summary>
    public static string Of(KeyDateKind kind) => kind switch
    {
        KeyDateKind.Start => "start",
        KeyDateKind.End => "end",
        KeyDateKind.NoticeBy => "notice_by",
        KeyDateKind.PaymentDue => "payment_due",
        _ => throw new System.ArgumentOutOfRangeException(nameof(kind))
    };
}
