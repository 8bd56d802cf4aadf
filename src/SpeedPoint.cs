/*
 * Holds a position and a playback speed, which defaults to 1.
 */
namespace VideoWorkbench;

internal sealed class SpeedPoint
{
    public double Position { get; set; }
    public double Speed { get; set; } = 1;
}
