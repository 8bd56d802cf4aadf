/*
 * Holds one editable caption row; its optional evidence cue's word timings decide which timing
 * status label it shows.
 */
using System.Windows;
using System.Windows.Controls;

namespace VideoWorkbench;

internal sealed class CaptionEditRow
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Text { get; set; } = "";
    public string Speaker { get; set; } = "";
    public string Keywords { get; set; } = "";
    public string Placement { get; set; } = "bottom";
    public CaptionCue? Evidence { get; set; }
    /// <summary>
    /// A null cue makes the lifted comparison false, so a missing cue and an empty word list both
    /// give the needs-checking label.
    /// </summary>
    public string Timing => Evidence?.Words.Count > 0
        ? Evidence.TimingSource is "whisperx" or "whisper" ? "按人声校准" : "已校对"
        : "需校对";
    public double Start { get; set; }
    public double End { get; set; }
    public override string ToString() => Text;
}
