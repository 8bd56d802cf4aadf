/*
 * Models a multi-track editing project and the document that wraps it, and gives each a deep Clone
 * and a Validate that throws IOException with a user-facing message at the first rule broken.
 * CompositionDocument adds a media library and editor state around a CompositionProject. Its
 * Validate checks its own fields, then the project with an empty timeline allowed, then export
 * options, then that every clip's Info is in the library. CompositionProject.Validate checks
 * packaging, rights, tracks and dubbing, then voice ducking, captions, chapters, reviews and
 * caption bindings, then each track and clip, then metadata per source.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace VideoWorkbench;

/// <summary>
/// Pairs an original track that is not audio-only with a muted audio-only control track, plus
/// optional speech spans.
/// </summary>
public sealed record CompositionVoiceDucking(Guid OriginalTrack, Guid ControlTrack,
    IReadOnlyList<CompositionSpeechActivity>? Activities = null)
{
    /// <summary>
    /// Redeclaring the positional property lets null spans be left out of the JSON while still
    /// taking the constructor value.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<CompositionSpeechActivity>? Activities { get; init; } = Activities;

    public void Validate(CompositionProject project)
    {
        // Both ids must differ. The original must exist and not be audio-only, and the control
        // must exist, be audio-only and be muted.
        if (OriginalTrack == ControlTrack || project.Tracks.SingleOrDefault(track => track.Id == OriginalTrack) is not { AudioOnly: false }
            || project.Tracks.SingleOrDefault(track => track.Id == ControlTrack) is not
                { AudioOnly: true, Muted: true }) throw new IOException("解说压低的音轨来源无效。");
        // Spans must number at most 1000, be finite with 0 <= Start < End, and end within the
        // project duration plus 0.1s. Zip with Skip(1) pairs each span with the next one, so
        // [0,2],[1.5,3] fails (2 > 1.5) while touching spans [0,2],[2,3] pass.
        if (Activities is { } spans && (spans.Count > 1000 || spans.Any(item => !double.IsFinite(item.Start)
            || !double.IsFinite(item.End) || item.Start < 0 || item.End <= item.Start ||
            item.End > project.Duration + .1) || spans.Zip(spans.Skip(1)).Any(pair => pair.First.End > pair.Second.Start)))
            throw new IOException("解说发声时间记录无效，请重新生成解说。");
    }
}

/// <summary>
/// Root of the timeline: tracks of clips plus captions, chapters, reviews, rights, dubbing,
/// packaging and cover data.
/// </summary>
public sealed class CompositionProject
{
    public int Version { get; set; } = 1;
    public bool Engaged { get; set; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public CompositionVoiceDucking? VoiceDucking { get; set; }
    public CoverAsset? Cover { get; set; }
    public PackagingState? Packaging { get; set; }
    public List<MaterialRight> Rights { get; set; } = [];
    public CaptionSettings Captions { get; set; } = new();
    public List<TimelineChapter> Chapters { get; set; } = [];
    public List<ReviewNote> Reviews { get; set; } = [];
    public string DubbingTask { get; set; } = "";
    public List<Guid> DubbingTracks { get; set; } = [];
    /// <summary>
    /// A new project starts like the editor's empty timeline, a video track and an audio track;
    /// builders fill Tracks[0] (and Tracks[1]) directly. Loading replaces the list.
    /// </summary>
    public List<CompositionTrack> Tracks { get; set; } = [new() { Name = "视频 1" }, new() { Name = "音频 1", AudioOnly = true }];
    [System.Text.Json.Serialization.JsonIgnore]
    public double Duration => Tracks.SelectMany(t => t.Clips).Select(c => c.TimelineEnd).DefaultIfEmpty(0).Max();
    [System.Text.Json.Serialization.JsonIgnore]
    public IEnumerable<CompositionClip> Clips => Tracks.SelectMany(t => t.Clips);

    /// <summary>
    /// MemberwiseClone shares every reference, so each mutable list and object is replaced below.
    /// VoiceDucking is not reassigned, so the copy shares that record.
    /// </summary>
    public CompositionProject Clone()
    {
        var copy = (CompositionProject)MemberwiseClone();
        copy.Tracks = Tracks.Select(t => t.Clone()).ToList();
        copy.Captions = Captions.Clone();
        copy.Chapters = Chapters.Select(c => c.Clone()).ToList();
        copy.Reviews = Reviews.Select(note => note.Clone()).ToList();
        copy.Rights = Rights.Select(r => r.Clone()).ToList();
        copy.DubbingTracks = [.. DubbingTracks];
        copy.Cover = Cover?.Clone();
        // A `with` copy of the record still shares its Tracks list, so the list is copied
        // separately.
        copy.Packaging = Packaging is null ? null : Packaging with { Tracks = [.. Packaging.Tracks] };
        return copy;
    }
    /// <summary>
    /// Equality by serialized JSON, so ignored computed properties don't count. A null other is
    /// never equal.
    /// </summary>
    public bool SameAs(CompositionProject? other) => other is not null && JsonSerializer.Serialize(this, JsonStore.Options) == JsonSerializer.Serialize(other, JsonStore.Options);
    /// <summary>
    /// allowEmpty only relaxes the clip-count minimum; every other rule still applies.
    /// </summary>
    public void Validate(bool allowEmpty = false)
    {
        Cover?.Validate();
        // Intro length must be finite and within 0..10 seconds. There can be at most two packaging
        // tracks, none Guid.Empty and none repeated.
        if (Packaging is not null && (!double.IsFinite(Packaging.IntroSeconds) || Packaging.IntroSeconds < 0 || Packaging.IntroSeconds > 10 ||
            Packaging.Tracks is null || Packaging.Tracks.Count > 2 || Packaging.Tracks.Any(id => id == Guid.Empty) || Packaging.Tracks.Distinct().Count() != Packaging.Tracks.Count))
            throw new IOException("包装记录无效，请恢复之前的项目。");
        if (Rights is null || Rights.Count > 1000 || Rights.Any(r =>
            r is null || string.IsNullOrWhiteSpace(r.Source) || r.Owner is null || r.Owner.Length > 200 || r.Scope is null ||
            r.Scope.Length > 2000 || r.Evidence is null || r.SourceHash is null || r.Kind is not ("自有拍摄" or "已获授权" or "公版素材")))
            throw new IOException("素材来源登记不完整，请重新登记。");
        // Null tracks and null clip lists are rejected here, before the Clips enumeration below
        // walks them.
        if (Version != 1 || Tracks is null || Tracks.Count is < 1 or > 32 || Tracks.Any(t => t is null || t.Clips is null)) throw new IOException("多轨道项目支持1至32条轨道。");
        if (DubbingTracks is null || DubbingTracks.Count > 32 || DubbingTracks.Any(id => id == Guid.Empty) || DubbingTracks.Distinct().Count() != DubbingTracks.Count
            || DubbingTask is null || DubbingTask.Length > 4096) throw new IOException("配音轨道或任务信息无效。");
        // Runs after the track checks because it looks tracks up by id.
        VoiceDucking?.Validate(this);
        var clips = Clips.ToArray();
        if (Captions is null) throw new IOException("字幕设置缺失。");
        Captions.Validate(this);
        TimelineChapters.Validate(this);
        ReviewNotes.Validate(this);
        CaptionBindings.Validate(this);
        // One to 2000 clips, or zero to 2000 when allowEmpty is set.
        if (clips.Length > 2000 || (!allowEmpty && clips.Length == 0)) throw new IOException("多轨道项目需包含1至2000个片段。");
        // Track ids must be unique, and clip ids must be unique across the whole project, not just
        // per track.
        if (Tracks.Select(t => t.Id).Distinct().Count() != Tracks.Count || clips.Select(c => c.Id).Distinct().Count() != clips.Length) throw new IOException("轨道或片段编号重复。");
        foreach (var track in Tracks)
        {
            track.Watermark?.Validate();
            // AudioRole may be "", "voice" or "background", and tracks that are not audio-only
            // must leave it "".
            if (track.Id == Guid.Empty || string.IsNullOrWhiteSpace(track.Name) || track.Name.Length > 60 || !double.IsFinite(track.Volume)
                || track.Volume is < 0 or > 2 || track.AudioRole is not ("" or "voice" or "background") || (!track.AudioOnly && track.AudioRole != ""))
                throw new IOException("轨道名称、声音类型或音量无效。");
            // Sorting by start time lets overlap be checked against only the previous clip.
            var clipsOnTrack = track.Clips.OrderBy(c => c.At).ToArray();
            for (int i = 0; i < clipsOnTrack.Length; i++)
            {
                var c = clipsOnTrack[i];
                var info = c.Info;
                c.Frame?.Validate();
                c.Color?.Validate();
                c.Animation?.Validate(c.Duration);
                // A null Info skips this test; the Info checks below reject it.
                if (c.Info?.Kind == MediaKind.Audio && (c.Color != null || c.Animation != null)) throw new IOException("音频片段不支持调色和画面动画。");
                if (!double.IsFinite(c.FadeIn) || !double.IsFinite(c.FadeOut) || c.FadeIn < 0 || c.FadeOut < 0
                    || c.FadeIn + c.FadeOut > c.Duration + .001) throw new IOException("淡入淡出时长不能超过片段长度。");
                // && binds tighter than ||, so this fails for an unknown motion, or for an audio
                // clip whose motion isn't "none".
                if (!WorkflowProduction.Motions.Contains(c.Motion) || info?.Kind == MediaKind.Audio && c.Motion != "none") throw new IOException("片段动效无效，音频不支持画面动效。");
                // Info must describe the clip's own Source with the exact same path. HDR media is
                // rejected.
                if (info == null || c.Id == Guid.Empty || info.Path != c.Source || info.Hdr || info.Width < 2 || info.Height < 2
                    || info.AudioTracks is < 0 or > 16 || !double.IsFinite(info.Fps) || info.Fps <= 0
                    || !double.IsFinite(info.Duration) || info.Duration <= 0
                    || !double.IsFinite(info.DisplayAspect) || info.DisplayAspect <= 0 || !Enum.IsDefined(info.Kind)) throw new IOException("轨道素材信息无效，请重新导入SDR素材。");
                // Audio clips belong only on audio-only tracks, and video or image clips only on
                // the others.
                if (track.AudioOnly != (info.Kind == MediaKind.Audio)) throw new IOException("视频/图片放在视频轨道，音频放在音频轨道。");
                // Images have no source-end limit; other media may end at most 1ms past their
                // duration. X and Y stay in -1..1, Opacity in 0..1, and the timeline end must pass
                // V5DurationPolicy.
                if (new[] { c.At, c.Start, c.End, c.Volume, c.X, c.Y, c.Opacity }.Any(v => !double.IsFinite(v)) ||
                    c.At < 0 || c.Start < 0 ||
                    c.Duration < 0.03233333333333333 ||
                    c.End > (info.Kind == MediaKind.Image ? TimeSpan.MaxValue.TotalSeconds : info.Duration) + .001 ||
                    c.Volume is < 0 or > 2 || c.X is < -1 or > 1 || c.Y is < -1 or > 1 || c.Opacity is < 0 or > 1 ||
                    !V5DurationPolicy.Valid(c.TimelineEnd))
                    throw new IOException("片段范围或时间线时长无效，请核对来源与有效时间。");
                // Allows 1ms of slack: a previous clip ending at 5.0005 before a clip at 5.0
                // passes, while one ending at 5.01 fails.
                if (i > 0 && clipsOnTrack[i - 1].TimelineEnd > c.At + .001) throw new IOException("同一轨道的片段不能重叠，请移到其他轨道或空白位置。");
            }
        }
        // Sources are grouped ignoring case, and every clip in a group must carry Info matching
        // the first clip's under !=.
        foreach (var group in clips.GroupBy(c => c.Source, StringComparer.OrdinalIgnoreCase))
            if (group.Any(c => c.Info != group.First().Info)) throw new IOException("同一素材的元信息不一致，请重新导入。");
    }
}

/// <summary>
/// Saved file shape: the project plus library, canvas ratio, playhead cursor, export options and
/// waveform toggle.
/// </summary>
public sealed class CompositionDocument
{
    public int Version { get; set; } = 1;
    public CompositionProject Project { get; set; } = new();
    public List<VideoInfo> Library { get; set; } = [];
    public string AspectRatio { get; set; } = "source";
    public double Cursor { get; set; }
    public TranscodeOptions? ExportOptions { get; set; }
    public bool? Waveforms { get; set; }
    /// <summary>
    /// The library list is copied, but its VideoInfo entries are shared with the original.
    /// </summary>
    public CompositionDocument Clone()
    {
        var copy = (CompositionDocument)MemberwiseClone();
        copy.Project = Project.Clone();
        copy.Library = [.. Library];
        copy.ExportOptions = ExportOptions?.Clone();
        return copy;
    }
    public void Validate()
    {
        // AspectRatio must be one of CanvasRatios.Values, and the cursor must be finite and
        // non-negative.
        if (Version != 1 || Project is null || Library is null || Library.Count > 1000 || Library.Any(i => i is null) || !CanvasRatios.Values.Contains(AspectRatio) || !double.IsFinite(Cursor) || Cursor < 0)
            throw new IOException("请选择有效的多轨道项目文件。");
        // Passes true so a saved document with an empty timeline still loads.
        Project.Validate(true);
        ExportOptions?.Validate();
        // Library paths must be unique ignoring case, and each clip's Info must be found in the
        // library by List.Contains.
        if (Library.Select(i => i.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Library.Count ||
            Project.Clips.Any(c => !Library.Contains(c.Info))) throw new IOException("项目素材库与轨道引用不一致。");
    }
}
