/*
 * Pairs a caption event with a start, an end and an Acoustic flag.
 */
namespace VideoWorkbench;

internal sealed record TimedEvent(CaptionEvent Event, double Start, double End, bool Acoustic);
