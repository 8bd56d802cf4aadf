/*
 * Defines the persisted model for batch video mixing: a batch of source-video directories, each
 * carrying its own mixing settings, plus the issue and import-result records. Settings, inputs and
 * whole batches are deep-copied by a JSON round trip with the shared store options, so edits to a
 * copy never reach the original. VideoMixOptions.Validate checks the batch-wide limits and then
 * runs each directory's settings validation. SwitchMode keeps a separate saved input list for each
 * of the two input-driven modes. ApplyToAll relies on SwitchMode to copy one directory's settings
 * to the others while each keeps its own inputs and folders.
 */
namespace VideoWorkbench;

using System.IO;
using System.Text.Json;

sealed class VideoMixInput
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "内容 1";
    public string Text { get; set; } = "";
    public string Audio { get; set; } = "";
    public VideoInfo? AudioInfo { get; set; }
    public DubbingVoice? Voice { get; set; }
    public DubbingVoice? RandomVoice { get; set; }
    public List<CaptionCue> ProvidedCues { get; set; } = [];
    /// <summary>
    /// Deep copy by serializing and deserializing; a null result raises IOException instead of
    /// returning null.
    /// </summary>
    internal VideoMixInput Clone() => JsonSerializer.Deserialize<VideoMixInput>(JsonSerializer.Serialize(this, JsonStore.Options), JsonStore.Options) ?? throw new IOException("内容记录复制失败。");
    public override string ToString() => Name;
}

sealed class VideoMixVisualEffects
{
    public bool Enabled { get; set; }
    public FrameAdjustment Frame { get; set; } = new(1, false, 0, 0, 0, 0, 0);
    public ColorTreatment Color { get; set; } = new(0, 1, 1, 0);
    public string Motion { get; set; } = "none";
    public VisualAnimation Animation { get; set; } = new(0, 0, 0, 0, 1, 1, 0, 0, true, 0, 0);
    /// <summary>
    /// Motion must be one of WorkflowProduction.Motions, then each part validates itself, with the
    /// animation given a limit of 7200.
    /// </summary>
    internal void Validate()
    {
        if (Frame is null || Color is null || Animation is null || !WorkflowProduction.Motions.Contains(Motion)) throw new ArgumentException("请检查画面效果方案。");
        Frame.Validate();
        Color.Validate();
        Animation.Validate(7200);
    }
}

sealed class VideoMixSettings
{
    public string Mode { get; set; } = "自定义";
    public double MinSeconds { get; set; } = 6;
    public double MaxSeconds { get; set; } = 12;
    public int MaterialsPerVideo { get; set; } = 3;
    public int Videos { get; set; } = 3;
    public string Order { get; set; } = "随机";
    public bool AllowRepeat { get; set; }
    public int Copies { get; set; } = 1;
    public List<VideoMixInput> Inputs { get; set; } = [];
    public List<VideoMixInput>? SavedScriptInputs { get; set; } = [];
    public List<VideoMixInput>? SavedAudioInputs { get; set; } = [];
    public DubbingOptions? Speech { get; set; } = new();
    public bool RandomVoices { get; set; }
    public string SubtitleMode { get; set; } = "自动";
    public List<CaptionCue>? ProvidedCues { get; set; } = [];
    public CaptionSettings? Captions { get; set; } = new();
    public double OriginalVolume { get; set; } = 0.65;
    public double VoiceVolume { get; set; } = 1;
    public VideoInfo? Music { get; set; }
    public double MusicVolume { get; set; } = 0.18;
    public string Ratio { get; set; } = "source";
    public bool Fill { get; set; } = true;
    /// <summary>
    /// The initializer calls ProductPreferences.Load whenever an instance is constructed, including
    /// inside the JSON clones.
    /// </summary>
    public string OutputFolder { get; set; } = System.IO.Path.Combine(ProductPreferences.Load().OutputFolder, "视频混剪");
    public bool ExportDraft { get; set; }
    public string OutputMode { get; set; } = "视频";
    public string DraftFolder { get; set; } = "";
    public VideoMixVisualEffects? VisualEffects { get; set; } = new();
    /// <summary>
    /// Same JSON round-trip copy as the input clone, so the nested input lists and cues are
    /// duplicated too.
    /// </summary>
    internal VideoMixSettings Clone() => JsonSerializer.Deserialize<VideoMixSettings>(JsonSerializer.Serialize(this, JsonStore.Options), JsonStore.Options) ?? throw new IOException("目录方案复制失败。");
    /// <summary>
    /// requireInputs false skips the speech check and the non-empty input check, so incomplete
    /// settings can still be validated.
    /// </summary>
    internal void Validate(bool requireInputs = true)
    {
        // Clip length must satisfy 0.5 ≤ MinSeconds ≤ MaxSeconds ≤ 60, with MinSeconds at most 30.
        // For example, 6 and 12 pass, while 0.4 fails, as does a MaxSeconds of 5 with a MinSeconds
        // of 6.
        if (Mode is not ("自定义" or "文案" or "音频") || Order is not ("随机" or "顺序") || SubtitleMode is not ("自动" or "提供字幕" or "关闭") || new[] { MinSeconds, MaxSeconds, OriginalVolume, VoiceVolume, MusicVolume }.Any(value => !double.IsFinite(value)) || MinSeconds is < .5 or > 30 || MaxSeconds < MinSeconds || MaxSeconds > 60 || MaterialsPerVideo is < 1 or > 100 || Videos is < 1 or > 30 || Copies is < 1 or > 5) throw new ArgumentException("请检查模式、片段时长、素材数量、成片数量和抽取方式。");
        if (new[] { OriginalVolume, VoiceVolume, MusicVolume }.Any(value => value is < 0 or > 2) || !CanvasRatios.Values.Contains(Ratio) || string.IsNullOrWhiteSpace(OutputFolder) || OutputMode is not ("视频" or "草稿" or "同时两种") || DraftFolder is null || Speech is null || Captions is null || VisualEffects is null) throw new ArgumentException("请检查声音、画幅和保存位置。");
        if (Mode == "文案" && requireInputs) Speech.Validate();
        // The live list and both saved lists each allow at most 20 inputs, and ids must be
        // distinct within each list.
        foreach (var collection in new[] { Inputs, SavedScriptInputs, SavedAudioInputs })
            if (collection is null || collection.Count > 20 || collection.Any(input => input is null || input.Id == Guid.Empty || input.Name.Length is < 1 or > 80 || input.Text.Length > 24000 || input.Audio.Length > 4096 || input.ProvidedCues is null || input.ProvidedCues.Count > 1500) || collection.Select(input => input.Id).Distinct().Count() != collection.Count) throw new ArgumentException("每个目录支持最多20份文案或声音，每份文案最多24000字。");
        // In the text mode every input needs non-blank Text. In the audio mode every input needs a
        // non-blank Audio path. At least one input is required in both.
        if (requireInputs && Mode != "自定义" && (Inputs.Count == 0 || Inputs.Any(input => Mode == "文案" ? string.IsNullOrWhiteSpace(input.Text) : string.IsNullOrWhiteSpace(input.Audio)))) throw new ArgumentException("请为当前目录添加完整文案或声音。");
        if (Music is not null && (Music.Kind == MediaKind.Image || Music.AudioTracks < 1 || Music.Duration <= 0)) throw new ArgumentException("背景音乐没有可用声音。");
        if (ProvidedCues is null || ProvidedCues.Count > 1500) throw new ArgumentException("每个结果最多1500条字幕。");
        // Validation runs on a clone, so any changes Validate makes do not reach the stored
        // caption settings.
        Captions.Clone().Validate(new());
        VisualEffects.Validate();
        // The result is discarded. The call only makes a malformed output path throw here.
        Path.GetFullPath(OutputFolder);
    }
    internal void SwitchMode(string mode)
    {
        if (mode is not ("自定义" or "文案" or "音频")) throw new ArgumentException("请选择制作模式。");
        if (Mode == mode) return;
        // The outgoing mode's inputs are saved before Inputs is replaced, so switching back
        // restores them.
        if (Mode == "文案") SavedScriptInputs = Inputs.Select(input => input.Clone()).ToList();
        if (Mode == "音频") SavedAudioInputs = Inputs.Select(input => input.Clone()).ToList();
        // The custom mode starts with an empty list. The null-forgiving operators assume the saved
        // lists are non-null, as Validate requires.
        Inputs = mode == "文案" ? SavedScriptInputs!.Select(input => input.Clone()).ToList() : mode == "音频" ? SavedAudioInputs!.Select(input => input.Clone()).ToList() : [];
        // An input mode never starts empty, because a default input is added.
        if (mode != "自定义" && Inputs.Count == 0) Inputs.Add(new());
        Mode = mode;
    }
}

sealed class VideoMixDirectory
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Path { get; set; } = "";
    public string Name { get; set; } = "素材目录";
    /// <summary>
    /// Random default per directory. It is serialized with the directory and survives clones.
    /// </summary>
    public int Seed { get; set; } = Random.Shared.Next();
    public List<VideoInfo> Sources { get; set; } = [];
    public VideoMixSettings Settings { get; set; } = new();
    public override string ToString() => Name;
}

sealed class VideoMixOptions
{
    public List<VideoMixDirectory> Directories { get; set; } = [];
    internal void Validate(bool requireSources = true)
    {
        // Every source must be a non-HDR video of 0.034 to 7200 seconds, with paths unique
        // regardless of case. There can be at most 500 sources per directory, 1000 across the
        // batch, and 20 directories with distinct ids.
        if (Directories is null || Directories.Count > 20 || (requireSources && Directories.Count == 0) || Directories.Any(directory => directory is null || directory.Id == Guid.Empty || directory.Name.Length is < 1 or > 80 || directory.Path is null || directory.Sources is null || directory.Sources.Count > 500 || requireSources && directory.Sources.Count == 0 || directory.Sources.Any(source => source is null || source.Kind != MediaKind.Video || source.Hdr || source.Duration < .034 || source.Duration > 7200) || directory.Sources.Select(source => source.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != directory.Sources.Count || directory.Settings is null) || Directories.Select(directory => directory.Id).Distinct().Count() != Directories.Count || Directories.Sum(directory => directory.Sources.Count) > 1000) throw new ArgumentException("每批支持最多20个目录、1000份视频，每目录最多500份；高亮度画面请先完成素材兼容处理。");
        // requireSources is reused as requireInputs, so a relaxed batch check also relaxes the
        // input checks.
        foreach (var directory in Directories) directory.Settings.Validate(requireSources);
        // Output count is Videos for the custom mode, otherwise inputs × copies. For example, 4
        // inputs × 5 copies gives 20, and the batch total must stay at or below 300.
        if (Directories.Sum(directory => directory.Settings.Mode == "自定义" ? directory.Settings.Videos : directory.Settings.Inputs.Count * directory.Settings.Copies) > 300) throw new ArgumentException("每批最多300个成片，请减少份数或拆分目录任务。");
    }
    internal VideoMixOptions Clone() => JsonSerializer.Deserialize<VideoMixOptions>(JsonSerializer.Serialize(this, JsonStore.Options), JsonStore.Options) ?? throw new IOException("目录批次复制失败。");
    /// <summary>
    /// Hash of the serialized batch, so any serialized property change yields a different
    /// fingerprint.
    /// </summary>
    internal string Fingerprint() => DubbingProject.Hash(JsonSerializer.Serialize(this, JsonStore.Options));
    internal void ApplyToAll(Guid sourceId)
    {
        // Single throws unless exactly one directory has sourceId.
        var source = Directories.Single(directory => directory.Id == sourceId);
        foreach (var directory in Directories.Where(directory => directory.Id != sourceId))
        {
            var original = directory.Settings; var settings = source.Settings.Clone();
            // The target first receives its own mode and input lists, so SwitchMode below saves
            // and loads the target's inputs rather than the source's.
            var mode = settings.Mode; settings.Mode = original.Mode; settings.Inputs = original.Inputs.Select(input => input.Clone()).ToList(); settings.SavedScriptInputs = original.SavedScriptInputs!.Select(input => input.Clone()).ToList(); settings.SavedAudioInputs = original.SavedAudioInputs!.Select(input => input.Clone()).ToList(); settings.ProvidedCues = original.ProvidedCues!.Select(cue => cue.Clone()).ToList();
            // Example: with the source in audio mode and the target in text mode, SwitchMode
            // stores the target's text inputs and loads the target's saved audio inputs.
            settings.OutputFolder = original.OutputFolder; settings.DraftFolder = original.DraftFolder; settings.SwitchMode(mode);
            directory.Settings = settings;
        }
    }
}

/// <summary>
/// Blocking defaults to true, so an issue is blocking unless created otherwise.
/// </summary>
sealed record VideoMixIssue(Guid DirectoryId, string Source, string Reason, bool Blocking = true);
sealed record VideoMixImportResult(IReadOnlyList<VideoMixDirectory> Directories, IReadOnlyList<VideoMixIssue> Issues);
