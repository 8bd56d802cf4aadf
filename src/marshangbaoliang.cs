/*
 * Defines the options, shot list and project data for a video re-editing task, the checks that
 * keep them consistent, and a few WPF helpers for picking clips. CreativeOptions limits cropping,
 * canvas ratio, speed and intro to fixed choices. CreativeProject bundles those options with 1–200
 * source segments and an optional AI storyboard, and its Validate re-checks everything on load.
 * Durations sets how many storyboard shots there must be and how long each one is, and Validate
 * requires the storyboard to match that list exactly. CreatorControls builds clip combo boxes,
 * maps the selection back to a clip, and loads images or first-frame posters.
 */
namespace VideoWorkbench;

#nullable disable

using System.IO;
using ComboBox = System.Windows.Controls.ComboBox;

public sealed class CreativeOptions
{
    public bool QuickMode { get; set; } = true;
    public int EdgePixels { get; set; } = 40;
    public int BarPixels { get; set; } = 20;
    public string Ratio { get; set; } = "8.5:16";
    public double Speed { get; set; } = 1.05;
    public int FrameInterval { get; set; } = 25;
    public double OriginalTarget { get; set; } = 0.30;
    public int IntroSeconds { get; set; } = 3;
    public string IntroStyle { get; set; } = "自然引入";
    public string AccountId { get; set; } = "";
    public string Viewpoint { get; set; } = "";
    public bool InsertFrame { get; set; }
    public bool HighQuality { get; set; }

    public void Validate()
    {
        // Each option must equal one of the listed values. Speed is matched with Contains, so it
        // must equal one of those doubles exactly, as the default 1.05 does.
        if (EdgePixels is not (30 or 40 or 50) || BarPixels is not (10 or 15 or 20) ||
            !new[] { .97, 1.03, 1.05, 1.08, 1.10 }.Contains(Speed) ||
            FrameInterval is not (20 or 25 or 30) || Ratio is not ("8.5:16" or "9.5:16" or "16:9" or "9:16" or "1:1") ||
            OriginalTarget is not (.30 or .70) || IntroSeconds is not (3 or 7) ||
            IntroStyle is not ("自然引入" or "动物开场" or "特效开场"))
            throw new ArgumentException("请选择支持的画面改编参数。");
        if (string.IsNullOrWhiteSpace(AccountId) || AccountId.Length > 40 ||
            string.IsNullOrWhiteSpace(Viewpoint) || Viewpoint.Length > 100)
            throw new ArgumentException("请填写账号 ID（最多40字）与顶部观点（最多100字）。");
    }
}

public sealed class CreativeShot
{
    /// <summary>
    /// Role and Seconds must match the slot that Durations assigns at the same index. State and
    /// SpeechState must be one of the labels accepted by the project's Validate.
    /// </summary>
    public string Role { get; set; } = "comment";
    public int Seconds { get; set; } = 6;
    public string Narration { get; set; } = "";
    public string Visual { get; set; } = "";
    public string State { get; set; } = "未提交";
    public string TaskId { get; set; } = "";
    public string SpeechState { get; set; } = "未提交";
}

public sealed class CreativeStoryboard
{
    public string Title { get; set; } = "";
    public List<CreativeShot> Shots { get; set; } = [];
    public List<string> Keywords { get; set; } = [];
}

public sealed class CreativeProject
{
    public int Version { get; set; } = 1;
    public List<TrackSegment> Sources { get; set; } = [];
    public CreativeOptions Options { get; set; } = new();
    public TornerexSettings Models { get; set; } = new();
    public CreativeStoryboard Storyboard { get; set; }
    public string NarrativeContext { get; set; } = "";
    /// <summary>
    /// GetInt32's upper bound is exclusive, so the seed falls in 1 to int.MaxValue − 1. A new seed
    /// is drawn each time a project is constructed.
    /// </summary>
    public int OverlaySeed { get; set; } = System.Security.Cryptography.RandomNumberGenerator.GetInt32(1, int.MaxValue);
    public bool Finished { get; set; }
    public string FileName => "画面改编任务.json";
    /// <summary>
    /// This is the source length after the speed change. For example, 126 s of segments at speed
    /// 1.05 gives 120 s.
    /// </summary>
    public double BodySeconds => Sources.Sum(s => s.Duration) / Options.Speed;

    public void Validate(bool needStoryboard = false)
    {
        Options.Validate();
        Models.Validate();
        if (Version != 1 || Sources is null || Sources.Count is < 1 or > 200 || BodySeconds > 1800)
            throw new ArgumentException("单次画面改编支持1–200个片段，总长不超过30分钟。");
        // The shared track check receives every segment but takes Source and Info from the first
        // one only.
        TrackEditing.Validate(new TranscodeJob { Source = Sources[0].Source, Info = Sources[0].Info, Segments = Sources });
        foreach (var s in Sources)
        {
            // Cropping EdgePixels from both sides must leave at least 128 px. At the default of
            // 40, a source must be at least 208 px wide.
            if (s.Info.Width - Options.EdgePixels * 2 < 128)
                throw new ArgumentException("素材太窄，无法安全裁掉两侧边缘。");
            // The chosen canvas aspect must differ from every source's display aspect, so every
            // output is reshaped.
            if (Math.Abs(CanvasRatios.Aspect(Options.Ratio, s.Info.DisplayAspect) - s.Info.DisplayAspect) < .00001)
                throw new ArgumentException("所选画幅与某条原素材相同，请选择偏移比例或其他画幅。");
        }
        if (needStoryboard && Storyboard is null)
            throw new ArgumentException("请先分析素材并检查文案。");
        // Without a storyboard, the project is valid once the source checks pass.
        if (Storyboard is not { } story) return;
        int[] expected = Durations(BodySeconds, Options.OriginalTarget, Options.IntroSeconds);
        if (story.Shots is null || story.Shots.Count != expected.Length || story.Shots.Count > 600 ||
            story.Keywords is null || story.Keywords.Count < 2 || story.Keywords.Any(k => string.IsNullOrWhiteSpace(k) || k.Length > 30) ||
            string.IsNullOrWhiteSpace(story.Title))
            throw new ArgumentException("AI分镜数量、标题或关键词不符合要求，请重新分析。");
        for (int i = 0; i < story.Shots.Count; i++)
        {
            var shot = story.Shots[i];
            // The first shot must be intro and the last must be outro. A middle shot of 2 s must
            // be summary, and any other middle shot must be comment.
            string expectedRole = i == 0 ? "intro" : i == story.Shots.Count - 1 ? "outro" : shot.Seconds == 2 ? "summary" : "comment";
            if (shot.Seconds != expected[i] || shot.Role != expectedRole ||
                string.IsNullOrWhiteSpace(shot.Narration) || shot.Narration.Length > 150 ||
                string.IsNullOrWhiteSpace(shot.Visual) || shot.Visual.Length > 1500 ||
                shot.State is not ("未提交" or "提交未确认" or "已提交" or "已下载") ||
                shot.SpeechState is not ("未提交" or "提交未确认" or "已下载"))
                throw new ArgumentException($"第{i + 1}段文案、时长或状态无效。");
        }
        double total = story.Shots.Sum(s => s.Seconds);
        // The storyboard's share of the finished video must reach the target. For example, 54 s of
        // shots over a 120 s body gives 54/174 ≈ 0.31, which passes 30%.
        if (total / (BodySeconds + total) < Options.OriginalTarget)
            throw new ArgumentException($"独立原创画面不足成品的{Options.OriginalTarget:P0}，请重新分析。");
    }

    public static int[] Durations(double body, double target = .30, int intro = 3)
    {
        if (!double.IsFinite(body) || body <= 0 || body > 1800 || (target != .30 && target != .70) || intro is not (3 or 7))
            throw new ArgumentException("请检查画面时长与制作目标。");
        List<int> result = [intro];
        // There is one comment block for each started minute of body, so 61 s gives two blocks.
        int comments = Math.Max(1, (int)Math.Ceiling(body / 60));
        // For shots to make up share t, their total must be at least body·t/(1−t). Two seconds of
        // slack are added, then the fixed intro, the 4 s outro and each block's 2 s lead shot are
        // subtracted.
        int extra = Math.Max(0, (int)Math.Ceiling(body * target / (1 - target) + 2) - intro - 4 - comments * 2);
        for (int i = 0; i < comments; i++)
        {
            result.Add(2);
            // The remaining seconds are spread over the blocks still to come, with earlier blocks
            // taking the rounded-up share.
            int total = (int)Math.Ceiling((double)extra / (comments - i));
            extra -= total;
            if (total <= 0) continue;
            // Each block is split into pieces of at most ten seconds, and the remainder goes to
            // the first pieces. A piece is never shorter than 4 s, so a 1 s block still yields one
            // 4 s shot.
            int count = (int)Math.Ceiling(total / 10.0);
            for (int j = 0; j < count; j++) result.Add(Math.Max(4, total / count + (j < total % count ? 1 : 0)));
        }
        // Traced for 120 s, 30% and a 3 s intro: comments is 2 and extra is 43, giving blocks of
        // 22 and 21. The result is 3,2,8,7,7,2,7,7,7,4, which totals 54 s.
        result.Add(4);
        return result.ToArray();
    }

    /// <summary>
    /// A new task for the account with the saved model choice. Portrait work (9, as in 9:16)
    /// starts on the offset 8.5:16 canvas, so a 9:16 source is still reshaped; 16 starts on 16:9.
    /// This is the choice the creation pipeline makes for its own tasks.
    /// </summary>
    public static CreativeProject Create(string accountId, int ratioWidth) => new()
    {
        Options = new CreativeOptions { AccountId = accountId ?? "", Ratio = ratioWidth == 16 ? "16:9" : "8.5:16" },
        Models = TornerexSettings.Load()
    };

    public Task SaveAsync(string folder, CancellationToken token = default) =>
        JsonStore.SaveAsync(Path.Combine(folder, FileName), this, token);
    public static async Task<CreativeProject> LoadAsync(string path, CancellationToken token)
    {
        // A JSON null literal deserializes to null, and that case is reported as an IOException.
        var p = System.Text.Json.JsonSerializer.Deserialize<CreativeProject>(await File.ReadAllTextAsync(path, token), JsonStore.Options) ?? throw new IOException("制作任务为空。");
        // The storyboard is checked only when the file contains one.
        p.Validate(p.Storyboard is not null);
        return p;
    }
}

internal sealed record CreatorClipChoice(Guid Id, string Label)
{
    /// <summary>
    /// Returning the label keeps the display text consistent wherever the record is shown as text.
    /// </summary>
    public override string ToString() => Label;
}
internal sealed class ClipProcessOptions
{
    public Guid ClipId { get; set; }
    public int Strength { get; set; } = 24;
    public bool KeepVoice { get; set; } = true;
    public bool KeepBackground { get; set; } = true;
    public double PreviewAt { get; set; }
    public string File { get; set; } = "";
    public int Scale { get; set; } = 2;
}
internal static class CreatorControls
{
    internal static ComboBox Clips(CompositionDocument document, Func<CompositionClip, bool> predicate, Guid selected)
    {
        // The label shows the file name and the duration to at most two decimals, for example
        // "a.mp4 · 12.5 秒".
        var choices = document.Project.Clips.Where(predicate)
            .Select(c => new CreatorClipChoice(c.Id, $"{Path.GetFileName(c.Source)} · {c.Duration:0.##} 秒")).ToArray();
        return new ComboBox
        {
            ItemsSource = choices,
            DisplayMemberPath = nameof(CreatorClipChoice.Label),
            SelectedValuePath = nameof(CreatorClipChoice.Id),
            SelectedValue = choices.Any(c => c.Id == selected) ? selected : choices.FirstOrDefault()?.Id,
            MinHeight = 36
        };
    }
    internal static CompositionClip Clip(CompositionDocument document, ComboBox selector) =>
        document.Project.Clips.SingleOrDefault(c => c.Id == (selector.SelectedValue as Guid? ?? Guid.Empty))
        ?? throw new IOException("请先在轨道加入符合要求的素材，再选择要处理的片段。");
    internal static System.Windows.Media.Imaging.BitmapImage Picture(string path)
    {
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
        // Freezing lets the image be used from other threads.
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        // Uri needs an absolute path here, so a relative path is resolved against the current
        // directory.
        image.UriSource = new Uri(Path.GetFullPath(path));
        image.EndInit(); image.Freeze(); return image;
    }
    /// <summary>A frozen solid brush of the colour; alpha 255 is opaque.</summary>
    internal static System.Windows.Media.SolidColorBrush Brush(byte red, byte green, byte blue, byte alpha = 255)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, red, green, blue));
        brush.Freeze(); return brush;
    }
    internal static async Task<string> PosterAsync(string path, string folder, CancellationToken token = default)
    {
        var info = await new Transcoder().ProbeAsync(path, token);
        // Images are shown directly, and only videos get a poster frame.
        if (info.Kind == MediaKind.Image) return path;
        Directory.CreateDirectory(folder);
        // The poster name comes from the probed info, so an existing poster is reused and ffmpeg
        // runs only the first time.
        string picture = Path.Combine(folder, CreatorProduction.Key((info, 0)) + ".png");
        if (!File.Exists(picture))
            await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-i", path, "-frames:v", "1", "-threads", "1", picture], folder, token);
        return picture;
    }
}
