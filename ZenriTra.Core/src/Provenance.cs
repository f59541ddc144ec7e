/*
 * Locates content by page number and a rectangle's position and size.
 */
namespace ZenriTra.Core;

public sealed record Provenance(int Page, double X, double Y, double Width, double Height);
