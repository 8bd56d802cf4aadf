/*
 * Row wrappers that expose material files, timeline clips and caption cues for WPF binding; only
 * the thumbnail raises change notification.
 */
using System.ComponentModel;
using System.IO;
using System.Windows.Media;

namespace VideoWorkbench;

internal sealed class SmartMixMaterialRow : INotifyPropertyChanged
{
    private ImageSource? thumbnail;
    public event PropertyChangedEventHandler? PropertyChanged;
    internal required VideoInfo Info { get; init; }
    public string Name => Path.GetFileName(Info.Path);
    /// <summary>
    /// Name of the immediate parent directory, or empty when there is none.
    /// </summary>
    public string Folder => Path.GetFileName(Path.GetDirectoryName(Info.Path)) ?? "";
    public string Duration => Info.Kind == MediaKind.Image ? "图片" : TimeSpan.FromSeconds(Info.Duration).ToString(@"hh\:mm\:ss");
    public ImageSource? Thumbnail
    {
        get => thumbnail;
        set
        {
            // Assigning the same instance raises no event.
            if (ReferenceEquals(thumbnail, value)) return;
            thumbnail = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumbnail)));
        }
    }
}

internal sealed class SmartMixClipRow
{
    public required CompositionClip Clip { get; init; }
    public string Name => Path.GetFileName(Clip.Source);
    /// <summary>
    /// Each value is read live from the clip and rounded to two decimals.
    /// </summary>
    public double At => Math.Round(Clip.At, 2);
    public double Start => Math.Round(Clip.Start, 2);
    public double Seconds => Math.Round(Clip.Duration, 2);
}

internal sealed class SmartMixCaptionRow
{
    public required CaptionCue Cue { get; init; }
    public double Start => Math.Round(Cue.Start, 2);
    public double End => Math.Round(Cue.End, 2);
    public string Text
    {
        get => Cue.Text;
        set
        {
            // Editing the text clears the word timings and marks the timing as "provided", since
            // the old words no longer match; no change event is raised.
            if (value == Cue.Text) return;
            Cue.Text = value;
            Cue.Words.Clear();
            Cue.TimingSource = "provided";
        }
    }
}
