/*
 * Holds the saved state of a batch mixing task. This covers the options for script or audio
 * inputs, the visual materials, speech, captions and volumes, the narrations built per input with
 * their voice pieces, and the jobs produced for each input copy. SmartMixOptions.Validate checks
 * every limit before the options are used. Two fingerprints hash serialized option subsets and
 * fold in the avoidance settings when any exist. SmartMixSession writes and reads the whole object
 * graph as one JSON file inside a task folder, and rejects loaded data whose version or list sizes
 * are out of range.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Linq.Expressions;
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using System.Windows.Automation;
using SDColor = System.Drawing.Color;
using SDFont = System.Drawing.Font;
using SDRect = System.Drawing.Rectangle;
using SDPoint = System.Drawing.Point;
using SDDouble = System.Double;

#nullable disable warnings
#pragma warning disable CA1861

namespace VideoWorkbench;

internal sealed class SmartMixInput
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "文案 1";
    public string Text { get; set; } = "";
    public string Audio { get; set; } = "";
    public VideoInfo AudioInfo { get; set; }
    public DubbingVoice Voice { get; set; }
    public DubbingVoice RandomVoice { get; set; }
    public override string ToString() => Name;
}

internal sealed class SmartMixOptions
{
    public List<SmartMixInput> Inputs { get; set; } = [];
    public List<SmartMixInput> SavedScriptInputs { get; set; } = [];
    public List<SmartMixInput> SavedAudioInputs { get; set; } = [];
    public List<VideoInfo> Materials { get; set; } = [];
    public List<ReuseExclusion> ExcludedRanges { get; set; } = [];
    public List<ReuseSource> ReuseReferences { get; set; } = [];
    public bool AudioMode { get; set; }
    public bool RandomVoices { get; set; }
    public bool AllowRepeat { get; set; }
    public int Copies { get; set; } = 1;
    public int Sampling { get; set; } = 6;
    /// <summary>
    /// Each of these two initializers calls TornerexSettings.Load on its own for every new
    /// instance; NewTask replaces both values from a single settings object.
    /// </summary>
    public string VisualMatchProvider { get; set; } = TornerexSettings.Load().VisualMatchProvider;
    public string VisualMatchModel { get; set; } = TornerexSettings.Load().AnalysisModel;
    public DubbingOptions Speech { get; set; } = new();
    public CaptionSettings Captions { get; set; } = new();
    public string Ratio { get; set; }
    public bool Fill { get; set; } = true;
    public double OriginalVolume { get; set; } = 0.65;
    public double VoiceVolume { get; set; } = 1;
    public double MusicVolume { get; set; } = 0.18;
    public string Music { get; set; }
    public VideoInfo MusicInfo { get; set; }
    public string Output { get; set; } = Path.Combine(ProductPreferences.Load().OutputFolder, "智能混剪");

    /// <summary>
    /// Takes the match provider and analysis model from the given settings, or loads settings when
    /// null is passed, so both values come from the same settings object.
    /// </summary>
    internal static SmartMixOptions NewTask(TornerexSettings settings = null)
    {
        var selected = settings ?? TornerexSettings.Load();
        return new SmartMixOptions
        {
            VisualMatchProvider = selected.VisualMatchProvider,
            VisualMatchModel = selected.AnalysisModel
        };
    }

    /// <summary>
    /// Throws ArgumentException with a user-facing message at the first failed check and returns
    /// normally only if all pass. Passing false for requireMaterials lets an empty material list
    /// through, but the cap of 500 still applies.
    /// </summary>
    public void Validate(bool requireMaterials = true)
    {
        // Both avoidance lists must be present, and at most 10 reuse references are allowed.
        if (ExcludedRanges == null || ReuseReferences == null || ReuseReferences.Count > 10)
        {
            throw new ArgumentException("避让设置不完整，请从原任务恢复。");
        }
        ReuseAvoid.ValidateExclusions(ExcludedRanges, Materials);
        foreach (var reference in ReuseReferences) { ReuseAvoid.ValidateSource(reference); }
        // The provider must be exactly "local" or "tornerex", and the model must resolve in the
        // catalog to an entry whose purpose is analysis.
        if (VisualMatchProvider is not ("local" or "tornerex") ||
            TornerexCatalog.Resolve(VisualMatchModel)?.Purpose != "analysis")
        {
            throw new ArgumentException("素材匹配方式或模型无效，请检查任务设置。");
        }
        // Inputs need 1 to 20 entries, each with a non-empty Id that no other entry shares, a name
        // of 1 to 80 characters, text of at most 24000 characters and an audio value of at most
        // 4096 characters.
        if (Inputs == null || Inputs.Count < 1 || Inputs.Count > 20 ||
            Inputs.Any(i => i == null || i.Id == Guid.Empty ||
                i.Name.Length is < 1 or > 80 || i.Text.Length > 24000 || i.Audio.Length > 4096) ||
            Inputs.Select(i => i.Id).Distinct().Count() != Inputs.Count)
        {
            throw new ArgumentException("每批支持1至20份文案或声音，每份文案最多24000字。");
        }
        // The product of inputs and copies is capped separately from the per-input limit. For
        // example, 20 inputs allow at most 3 copies (60 results), and 13 inputs with 5 copies fail
        // at 65. Sampling accepts only 3, 6 or 12.
        if (Copies is < 1 or > 5 ||
            Inputs.Count * Copies > 60 || Sampling is not 3 and not 6 and not 12)
        {
            throw new ArgumentException("每份支持1至5个版本，每批最多60个结果。");
        }
        // The saved script and audio lists follow the same per-entry limits as Inputs, at most 20
        // each, but duplicate Ids are not checked here.
        if (SavedScriptInputs == null || SavedAudioInputs == null ||
            SavedScriptInputs.Count > 20 || SavedAudioInputs.Count > 20 ||
            SavedScriptInputs.Concat(SavedAudioInputs).Any(i => i == null ||
                i.Id == Guid.Empty || i.Name.Length is < 1 or > 80 ||
                i.Text.Length > 24000 || i.Audio.Length > 4096))
        {
            throw new ArgumentException("保留的文案或声音记录不完整，请从任务中心检查。");
        }
        // Materials must not be audio or HDR, must have a positive duration, and must have paths
        // that stay unique when compared case-insensitively.
        if (Materials == null || Materials.Count > 500 ||
            (requireMaterials && Materials.Count == 0) ||
            Materials.Any(m => m == null || m.Kind == MediaKind.Audio || m.Hdr || m.Duration <= 0) ||
            Materials.Select(m => m.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Materials.Count)
        {
            throw new ArgumentException("请添加最多500份视频或图片作为画面素材，并移除重复或无法使用的素材。");
        }
        // Each volume must be finite and within 0 to 2 inclusive, so 0 mutes a track and 2 is the
        // highest value accepted.
        if (!CanvasRatios.Values.Contains(Ratio) ||
            new[] { OriginalVolume, VoiceVolume, MusicVolume }
                .Any(v => !double.IsFinite(v) || v is < 0 or > 2) ||
            string.IsNullOrWhiteSpace(Output))
        {
            throw new ArgumentException("请检查画幅、音量和保存位置。");
        }
        // Speech settings are checked only in text mode, because audio mode uses the supplied
        // audio files.
        if (!AudioMode) { Speech.Validate(); }
        var project = new CompositionProject();
        // Captions are validated on a clone against a fresh, empty project, so any changes
        // Validate makes do not reach the stored caption settings.
        Captions.Clone().Validate(project);
        foreach (var input in Inputs)
        {
            // Each input must carry the field that matches the mode: an audio path in audio mode,
            // script text otherwise.
            if (AudioMode ? string.IsNullOrWhiteSpace(input.Audio) : string.IsNullOrWhiteSpace(input.Text))
            {
                throw new ArgumentException("请为每份任务添加" + (AudioMode ? "声音文件。" : "文案内容。"));
            }
        }
    }

    /// <summary>
    /// Returns the hash unchanged when both avoidance lists are empty, so tasks without avoidance
    /// keep their plain fingerprint. Otherwise it hashes that hash again together with both lists.
    /// </summary>
    private string WithExclusions(string original) =>
        ExcludedRanges.Count == 0 && ReuseReferences.Count == 0
            ? original
            : DubbingProject.Hash(JsonSerializer.Serialize(new
            {
                original,
                ExcludedRanges,
                ReuseReferences
            }, JsonStore.Options));

    /// <summary>
    /// Covers every setting that shapes the output, including captions, ratio, fill, volumes and
    /// output folder, so changing any of them changes the value.
    /// </summary>
    internal string Fingerprint() => WithExclusions(DubbingProject.Hash(JsonSerializer.Serialize(
        new
        {
            Inputs,
            Materials,
            AudioMode,
            RandomVoices,
            AllowRepeat,
            Copies,
            Sampling,
            Speech,
            Captions,
            Ratio,
            Fill,
            OriginalVolume,
            VoiceVolume,
            MusicVolume,
            Music,
            MusicInfo,
            Output
        }, JsonStore.Options)));

    /// <summary>
    /// Uses a narrower set than Fingerprint. It leaves out captions, ratio, fill, volumes, output
    /// and all speech fields other than voice, model and speed, so changing only those keeps the
    /// value the same.
    /// </summary>
    internal string CreationFingerprint() => WithExclusions(DubbingProject.Hash(JsonSerializer.Serialize(
        new
        {
            Inputs,
            Materials,
            AudioMode,
            RandomVoices,
            AllowRepeat,
            Copies,
            Sampling,
            Voice = Speech.Voice,
            Model = Speech.Model,
            Speed = Speech.Speed,
            Music,
            MusicInfo
        }, JsonStore.Options)));
}

internal sealed class SmartMixVoicePiece
{
    public double Seconds { get; set; }
    public string Fingerprint { get; set; } = "";
    public string Text { get; set; } = "";
    public string File { get; set; } = "";
    public string State { get; set; } = "未生成";
}

internal sealed class SmartMixNarration
{
    public Guid InputId { get; set; }
    public DubbingVoice Voice { get; set; }
    public string Fingerprint { get; set; } = "";
    public string Audio { get; set; } = "";
    public VideoInfo Info { get; set; }
    public List<CaptionCue> Cues { get; set; } = [];
    public List<SmartMixVoicePiece> Pieces { get; set; } = [];
    public string Error { get; set; } = "";
}

internal sealed class SmartMixJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Batch { get; set; } = "";
    public Guid InputId { get; set; }
    public int Copy { get; set; }
    public string Name { get; set; } = "";
    public string State { get; set; } = "等待匹配";
    public string Error { get; set; } = "";
    public double Seconds { get; set; }
    public int Clips { get; set; }
    public string ProjectFile { get; set; } = "";
    public string Video { get; set; } = "";
    public string Draft { get; set; } = "";
    public string Voice { get; set; } = "";
    public List<string> Warnings { get; set; } = [];
    public override string ToString() => $"{Name} · {State}";
}

internal sealed class SmartMixSession
{
    public int Version { get; set; } = 1;
    public string Batch { get; set; } = "";
    public string PreparedCreationFingerprint { get; set; } = "";
    public List<SmartMixNarration> Narrations { get; set; } = [];
    public List<SmartMixJob> Jobs { get; set; } = [];
    public SmartMixOptions Options { get; set; } = new();
    /// <summary>
    /// Always writes to a fixed file name inside the given folder; LoadAsync reads from the same
    /// path.
    /// </summary>
    internal Task SaveAsync(string folder, CancellationToken token = default) =>
        JsonStore.SaveAsync(Path.Combine(folder, "智能混剪.json"), this, token);
    internal static async Task<SmartMixSession> LoadAsync(string folder)
    {
        // A factory for an empty session is passed to ReadAsync along with the path.
        var session = await StudioStorage.ReadAsync(Path.Combine(folder, "智能混剪.json"),
            () => new SmartMixSession());
        // Only version 1 is accepted. Null lists or options, more than 600 jobs or more than 200
        // narrations raise IOException rather than returning partial data.
        if (session.Version != 1 || session.Jobs == null || session.Jobs.Count > 600 ||
            session.Narrations == null || session.Narrations.Count > 200 || session.Options == null)
        {
            throw new IOException("混剪记录不完整，请从任务中心恢复之前的任务。");
        }
        return session;
    }
}
