/*
 * Enumerates producer families; Unknown, the first member, is the default value.
 */
namespace ZenriTra.Core.Normalization;

public enum ProducerFamily
{
    Unknown,
    TelerikDld,
    PresentationVisual,
    PlainVisual,
}
