/*
 * Immutable progress report: a stage number, a message, and an optional completion fraction.
 */
namespace VideoWorkbench;

internal sealed record V4Progress(int Stage, string Message, double? Fraction = null);
