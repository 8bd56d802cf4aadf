using System.IO;
using System.Text.Json.Serialization;

namespace VideoWorkbench;

/// <summary>
/// One short-drama mix task: imported episodes, candidate shots, the ordered plan, the optional AI
/// analysis, the picture treatment and the output settings. It is saved as 短剧混剪.v4drama in its
/// own task folder through V4ShortDramaProduction, which checks and locks the record.
/// </summary>
internal sealed class V4ShortDramaSession
{
    public int Version { get; set; } = 1;
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "新的短剧混剪";
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>0 to 4: 素材基线, 镜头对白, 去重编排, 检测核对, 转码导出.</summary>
    public int Step { get; set; }
    public string Mode { get; set; } = "剧情精剪";
    public double TargetSeconds { get; set; } = 30;
    public string Requirements { get; set; } = "";
    public string Notice { get; set; } = "";
    public List<V4ShortDramaSource> Sources { get; set; } = new();
    public List<V4ShortDramaShot> Shots { get; set; } = new();
    public List<Guid> Plan { get; set; } = new();
    public V4ShortDramaAnalysis Analysis { get; set; } = new();
    public V4ShortDramaDedupOptions Dedup { get; set; } = new();
    public string OutputAspect { get; set; } = "source";
    /// <summary>0 follows the short edge of the first planned source.</summary>
    public int OutputShortSide { get; set; }
    public string OutputRate { get; set; } = "30";
    public bool BurnCaptions { get; set; }
    public string CaptionStyle { get; set; } = "clean";
    public string OutputDirectory { get; set; } = DefaultOutputDirectory();
    public string ReviewFingerprint { get; set; } = "";
    public string PreviewFingerprint { get; set; } = "";
    public string PreviewHash { get; set; } = "";
    public string PreviewPath { get; set; } = "";
    public string ExportFingerprint { get; set; } = "";
    public string ExportHash { get; set; } = "";
    public string ExportPath { get; set; } = "";
    public bool NarrationRequested { get; set; }
    public string? NarrativeEditStrategy { get; set; }
    public string? SourceEditStrategy { get; set; }
    public bool? EpisodesConfirmed { get; set; }
    public string? TransitionMode { get; set; }
    public string? MixStrategy { get; set; }
    public string? ContentLanguage { get; set; }
    public string? SpeechProvider { get; set; }
    public V5NarrationOptions? NarrationOptions { get; set; }
    public V5EditorialPlan? Editorial { get; set; }
    public V4AutoMixMusicOptions? Music { get; set; }
    public V4OriginalSoundOptions? OriginalSound { get; set; }
    public V4AutoMixNarrationResult? AudioRebuild { get; set; }

    /// <summary>The task folder is where the record was found, never a value stored inside it.</summary>
    [JsonIgnore]
    public string Folder { get; set; } = "";
    [JsonIgnore]
    public string FileName => Path.Combine(Folder, "短剧混剪.v4drama");
    /// <summary>Hash of the text last read or written, used to detect saves from other windows.</summary>
    [JsonIgnore]
    public string PersistedHash { get; set; } = "";

    internal void Validate() => V4ShortDramaProduction.Validate(this);

    internal Task SaveAsync(CancellationToken token = default) => V4ShortDramaProduction.SaveAsync(this, token);

    private static string DefaultOutputDirectory()
    {
        string videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        return Path.Combine(videos.Length > 0 ? videos : V4ShortDramaProduction.Root, "短剧混剪成片");
    }
}
