using System.ComponentModel;
using System.IO;
using System.Windows.Media;

namespace VideoWorkbench;

/// <summary>One imported video in the effect batch source list.</summary>
internal sealed class EffectSourceRow : INotifyPropertyChanged
{
    private ImageSource? thumbnail;
    public event PropertyChangedEventHandler? PropertyChanged;
    public VideoInfo Info { get; init; } = null!;
    public string Name => Path.GetFileName(Info.Path);
    public string Duration => TimeSpan.FromSeconds(Info.Duration).ToString(@"hh\:mm\:ss");
    public string Size => $"{Info.Width}×{Info.Height}";
    public ImageSource? Thumbnail
    {
        get => thumbnail;
        set
        {
            if (ReferenceEquals(thumbnail, value)) return;
            thumbnail = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumbnail)));
        }
    }
}
