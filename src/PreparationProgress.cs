/*
 * Immutable progress update: title, detail text and an optional fraction.
 */
namespace VideoWorkbench;

internal sealed record PreparationProgress(string Title, string Detail, double? Fraction = null);
