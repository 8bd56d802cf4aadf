/*
 * Holds the montage data types: the options a user picks, the shots and stories produced, and the
 * results of a run. MontageOptions.Validate checks the composition document first. It then
 * resolves the selected clips through Sources, which throws if an id has left the project and
 * orders clips by timeline position. Last, it applies the limits for the chosen mode.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace VideoWorkbench;

internal sealed class MontageRun
{
    public string Mode { get; set; } = "";
    public string Folder { get; set; } = "";
    public List<MontageResult> Results { get; set; } = [];
}

internal sealed class MontageOptions
{
    public string Mode { get; set; } = "剧情混剪";
    public List<Guid> Clips { get; set; } = [];
    public double TargetSeconds { get; set; } = 60;
    public string Ratio { get; set; } = "source";
    public string Music { get; set; } = "";
    public double MusicVolume { get; set; } = .35;
    public bool OriginalSound { get; set; } = true;
    public string Model { get; set; } = "qwen3.5-plus";
    public Dictionary<string, bool> OriginalSoundChoices { get; set; } = [];
    /// <summary>
    /// Each new instance gets a cryptographically random seed from 1 to int.MaxValue - 1 unless one
    /// is set.
    /// </summary>
    public int Count { get; set; } = 3; public int Seed { get; set; } = RandomNumberGenerator.GetInt32(1, int.MaxValue); public double SegmentSeconds { get; set; } = 3; public Dictionary<Guid, string> Roles { get; set; } = [];
    /// <summary>
    /// Validate accepts 0 as well as 40 to 240.
    /// </summary>
    public double Bpm { get; set; }
    public double BeatOffset { get; set; }
    public int BeatsPerShot { get; set; } = 4;
    public string ResultFolder { get; set; } = "";
    /// <summary>
    /// Clips come back in timeline order (At), not in selection order; a missing id raises
    /// IOException, and SingleOrDefault throws if the project holds two clips with one id.
    /// </summary>
    internal CompositionClip[] Sources(CompositionDocument document) => Clips.Select(id => document.Project.Clips.SingleOrDefault(c => c.Id == id) ?? throw new IOException("选择的素材已被移除，请重新选择。")).OrderBy(c => c.At).ToArray();
    internal void Validate(CompositionDocument document)
    {
        document.Validate();
        // Requires 1 to 30 ids; duplicates are caught because the distinct count then differs from
        // Count.
        if (Clips == null || Clips.Count is < 1 or > 30 || Clips.Distinct().Count() != Clips.Count) throw new IOException("请选择1至30个视频片段。");
        var sources = Sources(document);
        // Rejects non-video clips, reversed clips and clips shorter than 0.5 s, and a combined
        // duration above 7200 s.
        if (sources.Any(c => c.Info.Kind != MediaKind.Video || c.Reversed || c.Duration < .5) || sources.Sum(c => c.Duration) > 7200) throw new IOException("请选择正常播放的视频片段，总时长不超过2小时。");
        if (!double.IsFinite(TargetSeconds) || TargetSeconds is < 3 or > 600 || !CanvasRatios.Values.Contains(Ratio) || !double.IsFinite(MusicVolume) || MusicVolume is < 0 or > 1) throw new IOException("请填写3至600秒的目标时长，并重新选择画面比例与音乐音量。");
        if (Mode is not ("剧情混剪" or "节奏卡点" or "批量混剪")) throw new IOException("请选择可用的混剪模式和剧情解读方式。");
        // Only "剧情混剪" needs a model whose catalog purpose is "analysis"; an unknown model resolves
        // to null and fails here.
        if (Mode == "剧情混剪" && TornerexCatalog.Resolve(Model)?.Purpose != "analysis") throw new IOException("请选择可用的混剪模式和剧情解读方式。");
        // Batch mode needs 1 to 20 copies and 0.5 to 15 s shots, and every role key must be a
        // selected clip with a value from BatchRoles.
        if (Mode == "批量混剪" && (Count is < 1 or > 20 || !double.IsFinite(SegmentSeconds) || SegmentSeconds is < .5 or > 15 || Roles == null || Roles.Keys.Any(id => !Clips.Contains(id)) || Roles.Values.Any(r => !MontageProduction.BatchRoles.Contains(r)))) throw new IOException("批量份数请选择1至20份，单个镜头长度为0.5至15秒，并重新检查素材分组。");
        // Beat mode needs music, a Bpm of 0 or 40 to 240, an offset of 0 to 3 s, and 1, 2, 4 or 8
        // beats per shot.
        if (Mode == "节奏卡点" && (string.IsNullOrWhiteSpace(Music) || !double.IsFinite(Bpm) || Bpm is not (0 or >= 40 and <=240) || !double.IsFinite(BeatOffset) || BeatOffset is < 0 or > 3 || BeatsPerShot is not (1 or 2 or 4 or 8))) throw new IOException("卡点需要背景音乐；每分钟拍数可留0自动识别，或填写40至240，切换拍数请选择1、2、4或8拍。");
        // Applies in every mode: null music is rejected, while an empty string passes unless beat
        // mode already required music.
        if (Music == null || Music.Length > 0 && !File.Exists(Music)) throw new IOException("背景音乐已找不到，请重新选择。");
    }
}


internal sealed class MontageShot
{
    public Guid ClipId { get; set; }
    public double Start { get; set; }
    public double End { get; set; }
    public string Id { get; set; } = "";
    public string Description { get; set; } = "";
    public int Importance { get; set; }
    public List<CaptionCue> Captions { get; set; } = [];
}

internal sealed class MontageStory
{
    public string Title { get; set; } = ""; public string Summary { get; set; } = ""; public List<string> ShotIds { get; set; } = [];
}

internal sealed class MontageResult
{
    public string Title { get; set; } = "";
    public string Video { get; set; } = "";
    public string Md5 { get; set; } = ""; public CompositionDocument Document { get; set; } = new();
    public List<MontageShot> Shots { get; set; } = [];
}
