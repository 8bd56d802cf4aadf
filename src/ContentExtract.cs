/*
 * Holds the settings, sentence and source records for extracting content from recognized video
 * speech, plus the pick, issue and import-result records that carry the outcome. Validation runs
 * as a chain. Options check their own limits and then hand off to the output settings, which
 * finally validate through a mix-settings object. Each source checks its own fields and then every
 * sentence against that source's video info. Every Clone method goes through
 * ContentExtractSession.Copy.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace VideoWorkbench;

sealed class ContentExtractOutput
{
    public VideoInfo? Music { get; set; }
    public double OriginalVolume { get; set; } = 1;
    /// <summary>
    /// Validate accepts only an empty string or exactly 64 characters, the same length required of
    /// a source's Sha256.
    /// </summary>
    public string MusicHash { get; set; } = "";
    public double MusicVolume { get; set; } = .15;
    public bool Fill { get; set; }
    public bool Subtitles { get; set; } = true;
    public CaptionSettings Captions { get; set; } = new() { Accent = "#42D7CE" };
    public string Ratio { get; set; } = "9:16";
    public VideoMixVisualEffects VisualEffects { get; set; } = new();
    public string OutputMode { get; set; } = "视频";
    /// <summary>
    /// The initializer runs each time an instance is constructed, so every new instance reads the
    /// preferences again and appends the subfolder.
    /// </summary>
    public string OutputFolder { get; set; } = Path.Combine(
        ProductPreferences.Load().OutputFolder,
        "内容提炼");
    public string DraftFolder { get; set; } = "";

    internal ContentExtractOutput Clone() => ContentExtractSession.Copy(this);
    // 复用混剪设置校验配色与效果，避免两个页面出现不同结果。
    internal VideoMixSettings Settings() => new()
    {
        Mode = "自定义",
        Inputs = [],
        MaterialsPerVideo = 1,
        Videos = 1,
        AllowRepeat = true,
        SubtitleMode = "关闭",
        OriginalVolume = OriginalVolume,
        Music = Music,
        MusicVolume = MusicVolume,
        Captions = Captions.Clone(),
        Ratio = Ratio,
        Fill = Fill,
        VisualEffects = ContentExtractSession.Copy(VisualEffects),
        OutputMode = OutputMode,
        OutputFolder = OutputFolder,
        DraftFolder = DraftFolder,
    };

    /// <summary>
    /// The null checks must come first because Settings dereferences Captions and VisualEffects;
    /// without them a null value would surface as a NullReferenceException instead of this
    /// ArgumentException.
    /// </summary>
    internal void Validate()
    {
        if (Captions == null || VisualEffects == null || MusicHash == null ||
            MusicHash.Length is not (0 or 64))
            throw new ArgumentException("请检查字幕、画面和背景音乐设置。");
        Settings().Validate(false);
    }
}

sealed class ContentExtractOptions
{
    public List<Guid> SelectedSentenceIds { get; set; } = [];
    public double TargetSeconds { get; set; } = 60;
    public int RecommendationCount { get; set; } = 1;
    public string RequirementMode { get; set; } = "通用";
    public string Requirements { get; set; } = "";
    public string Model { get; set; } = TextRewriteDefaults.Model(null);
    public ContentExtractOutput Output { get; set; } = new();

    internal ContentExtractOptions Clone() => ContentExtractSession.Copy(this);
    internal void Validate()
    {
        // The IsFinite check is needed because NaN fails both range comparisons and would
        // otherwise pass. The Distinct comparison rejects repeats: [a, b, a] gives 2 against 3. An
        // unknown model resolves to null, which never equals "analysis".
        if (SelectedSentenceIds == null || SelectedSentenceIds.Count > 5000 ||
            SelectedSentenceIds.Any(id => id == Guid.Empty) ||
            SelectedSentenceIds.Distinct().Count() != SelectedSentenceIds.Count ||
            !double.IsFinite(TargetSeconds) ||
            TargetSeconds is < 1 or > 7200 ||
            RecommendationCount is < 1 or > 5 ||
            RequirementMode is not ("通用" or "自定义") ||
            Requirements == null || Requirements.Length > 2000 ||
            Model == null || TornerexCatalog.Resolve(Model)?.Purpose != "analysis" || Output == null)
            throw new ArgumentException("选句最多5000条，目标时长1秒至2小时，每次推荐1至5个方案，自定义要求最多2000字；请选择可用的文字分析服务。");
        // This is reached only after the condition above has confirmed Output is not null.
        Output.Validate();
    }
}

sealed class ContentExtractSentence
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SourceId { get; set; }
    public double Start { get; set; }
    public double End { get; set; }
    public string OriginalText { get; set; } = "";
    public string EditedText { get; set; } = "";
    public List<CaptionWord> Words { get; set; } = [];
    public string TimingSource { get; set; } = "";
    public string BoundaryKind { get; set; } = "recognition";
    [JsonIgnore]
    public double Seconds => End - Start;
    public override string ToString() => EditedText;

    internal ContentExtractSentence Clone() => ContentExtractSession.Copy(this);
    // 每个句子带着视频、时间和口播逐字证据，后续推荐才能定位也不能改写原文。
    internal void Validate(VideoInfo info)
    {
        // End may pass the video duration by up to 0.001 seconds. For a 10-second video, 10.0008
        // passes and 10.002 fails. Each sentence must span at least 0.034 seconds.
        if (Id == Guid.Empty || SourceId == Guid.Empty || !double.IsFinite(Start) ||
            !double.IsFinite(End) || Start < 0 || End > info.Duration + .001 ||
            End - Start < 0.034 || string.IsNullOrWhiteSpace(OriginalText) ||
            OriginalText.Length > 160 || string.IsNullOrWhiteSpace(EditedText) ||
            EditedText.Length > 160 || Words == null || Words.Count > 200 ||
            BoundaryKind is not ("recognition" or "punctuation" or "pause" or "provided"))
            throw new IOException("句子记录不完整或超出原视频，请回看来源并重新分段；不会截掉文字。");
        // The evidence check receives OriginalText rather than EditedText, so the word timings are
        // checked against the recognized text and edits are never compared with them.
        CaptionEvidence.Validate(new CaptionCue
        {
            Start = Start,
            End = End,
            Text = OriginalText,
            Words = Words,
            TimingSource = TimingSource,
        });
    }
}

// 来源只保存视频识别后的句子，不包含任何推荐生成状态。
sealed class ContentExtractSource
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public VideoInfo? Info { get; set; }
    public string Name { get; set; } = "视频";
    public string Sha256 { get; set; } = "";
    public string State { get; set; } = "待识别";
    public string Error { get; set; } = "";
    public string CacheFolder { get; set; } = "";
    public string DetailsFile { get; set; } = "";
    [JsonIgnore]
    public List<ContentExtractSentence> Sentences { get; set; } = [];
    public bool Skipped { get; set; }

    internal void Validate()
    {
        // Info is null-checked before its Kind, Hdr and Duration are read. Every sentence needs a
        // unique Id and a SourceId equal to this source's Id.
        if (Id == Guid.Empty || string.IsNullOrWhiteSpace(Name) || Name.Length > 100 ||
            Info == null || Info.Kind != MediaKind.Video || Info.Hdr ||
            Info.Duration is < 0.034 or > 7200 || Sha256.Length != 64 ||
            State is not ("待识别" or "识别中" or "已识别" or "需提供字幕" or "未完成") ||
            Error == null || Error.Length > 2000 || CacheFolder == null ||
            Sentences == null || Sentences.Count > 1500 ||
            Sentences.Select(sentence => sentence.Id).Distinct().Count() != Sentences.Count ||
            Sentences.Any(sentence => sentence.SourceId != Id))
            throw new IOException("来源记录不完整；每个视频支持2小时、1500句，请分段添加，高亮度画面请先完成兼容处理。");
        // Info is known to be non-null here, so each sentence can compare its End with the
        // duration.
        foreach (var sentence in Sentences)
            sentence.Validate(Info);
    }

    /// <summary>
    /// A skipped source shows the skipped label whatever its State is.
    /// </summary>
    public override string ToString() => Name + " · " + (Skipped ? "已跳过" : State);
}

sealed record ContentExtractPick(
    Guid SentenceId,
    Guid SourceId,
    string SourceName,
    VideoInfo Source,
    string Sha256,
    double Start,
    double End,
    double At,
    string OriginalText,
    string Text,
    List<CaptionWord> Words,
    string TimingSource)
{
    /// <summary>
    /// This is computed from Start and End only. For example, 12.5 to 15.0 gives 2.5, and At plays
    /// no part.
    /// </summary>
    public double Seconds => End - Start;
}

/// <summary>
/// Blocking defaults to true, so an issue blocks unless it is created with false. SourceId is
/// nullable, so an issue need not point to a source.
/// </summary>
sealed record ContentExtractIssue(
    Guid? SourceId,
    string Source,
    string Reason,
    bool Blocking = true);

sealed record ContentExtractImportResult(
    IReadOnlyList<ContentExtractSource> Sources,
    IReadOnlyList<ContentExtractIssue> Issues);
