/*
 * Declares the zone rules and the document roles, with Unknown as the default role.
 */
namespace ZenriTra.Core.Templates;

public enum ZoneRule { Inline, ShapeScan, Above, Below, ArabicValue }

public enum DocumentRole { Unknown, RegistrationRecord, SignedAgreement }
