/*
 * Options for a rhythm change on up to 200 distinct clips. Validate accepts speed 0.5 to 2 and
 * pitch within 12 semitones, else throws IOException.
 */
using System.IO; using System.Linq;
namespace VideoWorkbench;

internal sealed class RhythmOptions
{
    public List<Guid> Clips { get; set; } = new();
    public double Speed { get; set; } = 1;
    public int Semitones { get; set; }
    public bool BlackFrames { get; set; }
    public bool Smooth { get; set; }
    public void Validate()
    {
        if (Clips.Count==0 || Clips.Count>200 || Clips.Distinct().Count()!=Clips.Count || !double.IsFinite(Speed) || Speed<.5 || Speed>2 || Semitones<-12 || Semitones>12) throw new IOException("请选择片段，并使用0.5至2倍速度、正负12范围内的音调。");
    }
}
