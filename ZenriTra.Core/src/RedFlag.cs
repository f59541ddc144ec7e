/*
 * A coded warning message, tied to one field when FieldName is set.
 */
namespace ZenriTra.Core;

public sealed record RedFlag(string Code, string Message, string? FieldName = null);
