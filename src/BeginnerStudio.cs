/*
 * Runs a guided one-shot production. A BeginnerPlan records which stages are skipped and which
 * options are on, and BeginnerSession stores that plan, with title, voice and ratio, as JSON under
 * the studio storage root. BeginnerProduction turns a composition document and plan into a
 * validated CreationRecipe, checks the source files and accounts before work starts, and copies a
 * finished task's output into its own work folder. BoundaryRepaint separately renders the first
 * and last stills of a timeline range to hashed PNG files, then builds a generation request from
 * them, rejecting frames whose files or offsets no longer match.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VideoWorkbench;

/// <summary>
/// Stage ids in Skipped are compared with BeginnerStage.Id values; Includes is true for any id not
/// in the set, so an empty set includes every stage.
/// </summary>
sealed class BeginnerPlan
{
    public int Step { get; set; }
    public HashSet<string> Skipped { get; set; } = new();
    public bool Scenes { get; set; } = true;
    public bool Crop { get; set; }
    public bool Creative { get; set; }
    public bool Captions { get; set; } = true;
    public bool Cover { get; set; } = true;
    public bool Retranscode { get; set; } = true;
    public bool HighQuality { get; set; }
    public string Viewpoint { get; set; } = "";
    public string Account { get; set; } = "我的账号";
    public string Profile { get; set; } = "custom";
    public Dictionary<int, string> RequirementStates { get; set; } = new();
    public Dictionary<string, int> RequirementPositions { get; set; } = new();
    public double OriginalTarget { get; set; } = .30;
    public int IntroSeconds { get; set; } = 3;
    public string IntroStyle { get; set; } = "自然引入";
    internal bool Includes(string stage) => !Skipped.Contains(stage);
}

sealed record BeginnerStage(string Id, string Name, string Description, string[] Tools);

static class BeginnerStages
{
    /// <summary>
    /// Stage order is fixed here; Recipe tests the ids "visual", "voice", "captions", "packaging"
    /// and "output", and does not test "source".
    /// </summary>
    internal static readonly BeginnerStage[] All =
    {
        new("source", "添加素材", "添加视频、图片和声音，或接着上次的项目继续制作。",
            ["屏幕录制", "重复素材检查", "项目打包", "智能找素材", "流畅预览", "使用帮助", "手机兼容"]),
        new("visual", "剪辑与画面", "整理片段顺序，调整画面、节奏和效果；不需要改变画面时可以跳过。",
            ["智能换人", "章节导航", "局部重做", "智能构图", "曲线变速", "智能混剪", "效果处理",
             "视频混剪", "分类混剪", "内容提炼", "短剧混剪", "规则混剪", "按文字编排", "跟随遮挡", "人物抠像",
             "画面防抖", "流畅慢动作", "基础裁剪", "节奏音调", "画面改编", "镜头分段", "人物跟踪", "动画转场",
             "画面调色", "画面修复", "去停顿", "多选分组", "精彩片段"]),
        new("voice", "文案与声音", "保留原声，或改写文案、选择新声音；也可添加音乐和处理人声。",
            ["文案改写", "口播精简", "音量统一", "轨道波形", "直接录音", "短剧解说", "配音口型调整", "语义改编",
             "替换配音", "多角色配音", "人声分离", "人声净化", "说话人分离", "智能音乐", "AI编排建议"]),
        new("captions", "字幕与批注", "制作、校对和翻译字幕，添加重点提示，或清除画面中原有的字幕。",
            ["字幕动效", "画面字幕提取", "字幕编辑", "字幕纠错", "字幕翻译", "关键词批注", "精确对齐", "硬字幕清除"]),
        new("packaging", "封面与包装", "修改作品标题与封面，添加水印、补充画面，保存自己的风格和常用方案。",
            ["包装模板", "修改封面", "添加水印", "补充素材", "编排模板", "账号风格", "智能编排"]),
        new("output", "检查与导出", "核对处理项目和成品效果，再导出视频；也能制作多个版本和整理发布素材。",
            ["审片批注", "批量制作", "平台预设", "前后对比", "成品检查", "重新转码", "独立多版", "批量版本", "发布素材包", "剪辑工程导出"])
    };
}

sealed class BeginnerSession
{
    public string Title { get; set; } = "";
    public string ResultFolder { get; set; } = "";
    public string VoiceId { get; set; } = "";
    public string Ratio { get; set; } = "source";
    public bool ReplaceVoice { get; set; }
    public Guid? TaskId { get; set; }
    public BeginnerPlan Plan { get; set; } = new();
    /// <summary>
    /// LoadAsync hands ReadAsync a factory that yields a default session, with default plan
    /// options, instead of loading one from disk.
    /// </summary>
    internal static string FileName => Path.Combine(StudioStorage.Root, "beginner.json");
    internal static Task<BeginnerSession> LoadAsync() => StudioStorage.ReadAsync(FileName, () => new BeginnerSession());
    internal async Task SaveAsync()
    {
        // Creates the storage root before writing, so the first save has a folder to write into.
        Directory.CreateDirectory(StudioStorage.Root);
        await JsonStore.SaveAsync(FileName, this);
    }
}

static class BeginnerProduction
{
    /// <summary>
    /// Sound counts only when an unmuted track with volume above zero holds an unmuted clip with
    /// volume above zero whose media has an audio track; muting or zero volume at either level
    /// hides it.
    /// </summary>
    internal static bool HasSound(CompositionProject project) => project.Tracks.Any(t =>
        !t.Muted && t.Volume > 0 && t.Clips.Any(c => !c.Muted && c.Volume > 0 && c.Info.AudioTracks > 0));

    internal static CreationRecipe Recipe(CompositionDocument document, string title,
        bool replaceVoice, DubbingVoice voice, string ratio, BeginnerPlan? choices = null)
    {
        document.Validate();
        document.Project.Validate(false);
        // Needs a visible track that is not audio-only and carries at least one non-audio clip.
        if (!document.Project.Tracks.Any(t => t.Visible && !t.AudioOnly && t.Clips.Any(c => c.Info.Kind != MediaKind.Audio)))
            throw new IOException("请先添加视频或图片。");
        // Accepts durations from 1 to 600 seconds inclusive; for example 0.5 or 601 is rejected.
        if (document.Project.Duration is < 1 or > 600)
            throw new IOException("一键制作支持1秒到10分钟的内容。请在“剪辑与画面”中剪短，或使用“直接导出当前项目”。");
        var plan = choices ?? new();
        // A skipped "voice" stage turns off voice replacement even when the caller asked for it.
        replaceVoice &= plan.Includes("voice");
        bool cover = plan.Cover && plan.Includes("packaging");
        title = title.Trim();
        // The title is checked after trimming; over 40 characters always fails, while an empty
        // title fails only when a cover will be made and otherwise falls back to the default
        // below.
        if (title.Length > 40 || (cover && title.Length == 0))
            throw new IOException("请填写1到40个字的作品标题，用于制作封面；不需要封面时可跳过“封面与包装”。");
        if (title.Length == 0) title = "我的作品";
        bool hasSound = HasSound(document.Project);
        if (replaceVoice && !hasSound) throw new IOException("这份素材没有可识别的声音。请选择保留原声，或在“替换配音”中填写文案。");
        // Voice replacement is refused when any video clip plays reversed.
        if (replaceVoice && document.Project.Clips.Any(c => c.Info.Kind == MediaKind.Video && c.Reversed))
            throw new IOException("当前画面中有倒放片段，无法直接识别对白。请保留原声制作，或在“替换配音”中准备文案。");
        var settings = TornerexSettings.Load();
        // Each stage-gated flag needs both the plan option and its stage not skipped; captions
        // also need audible sound or existing cues, Dubbing and Rewrite both follow replaceVoice,
        // and Export is always on.
        var recipe = new CreationRecipe
        {
            Name = "小白模式 · " + title,
            Title = title,
            Crop = plan.Crop && plan.Includes("visual"),
            Scenes = plan.Scenes && plan.Includes("visual"),
            Creative = plan.Creative && plan.Includes("visual"),
            Viewpoint = plan.Viewpoint.Trim(),
            Account = plan.Account.Trim(),
            Dubbing = replaceVoice,
            Rewrite = replaceVoice,
            Captions = plan.Captions && plan.Includes("captions") && (hasSound || document.Project.Captions.Cues.Count > 0),
            Cover = cover,
            Retranscode = plan.Retranscode && plan.Includes("output"),
            Export = true,
            OriginalTarget = plan.OriginalTarget,
            IntroSeconds = plan.IntroSeconds,
            IntroStyle = plan.IntroStyle,
            GuideReview = DocumentGuide.Review(plan),
            Voice = new() { Voice = voice, Model = settings.SpeechModel, RequireRewrite = replaceVoice },
            Models = settings,
            Output = new() { AspectRatio = ratio, HighQuality = plan.HighQuality }
        };
        recipe.Validate();
        return recipe;
    }

    internal static async Task CheckAsync(CompositionDocument document, CreationRecipe recipe,
        CancellationToken token, bool checkAccounts = true)
    {
        document.Validate();
        recipe.Validate();
        var engine = new Transcoder();
        // Each source path is probed once, compared case-insensitively, and the fresh probe must
        // equal the stored info, so a moved or altered file stops the run.
        foreach (VideoInfo info in document.Project.Clips.Select(c => c.Info).DistinctBy(i => i.Path, StringComparer.OrdinalIgnoreCase))
        {
            token.ThrowIfCancellationRequested();
            if (!File.Exists(info.Path) || await engine.ProbeAsync(info.Path, token) != info)
                throw new IOException("素材已移动或修改，请重新选择视频。");
            if (info.Hdr) throw new IOException("这份视频的画面暂不适合一键制作，请换一份普通画面的视频。");
        }
        // Force parameter validation before any paid or irreversible work begins.
        TranscodePlan.Create(document.Project.Clips.First(c => c.Info.Kind != MediaKind.Audio).Info, recipe.Output);
        // Dubbing needs both services; otherwise a creative plan needs the video service when
        // IntroSeconds is 7 and the script service for any other value, and a plan with neither
        // asks for no account.
        if (!checkAccounts) return;
        if (recipe.Dubbing) AiAccountSetup.Ensure(AiService.Both, token);
        else if (recipe.Creative) AiAccountSetup.Ensure(recipe.IntroSeconds == 7 ? AiService.Video : AiService.Script, token);
    }

    internal static async Task<string> PublishAsync(StudioTask task, CancellationToken token = default)
    {
        // Only completed creation tasks can be published.
        if (task.Kind != "creation" || task.State != "已完成")
            throw new IOException("请等待制作完成后查看成品。");
        var request = await StudioStorage.ReadAsync<CreationRequest>(task.Request, () => throw new IOException("制作记录未找到，请在任务中心查看。"));
        request.Validate();
        string source = Path.Combine(task.Folder, "成品.mp4");
        if (!File.Exists(source)) throw new IOException("成品尚未生成，请在任务中心继续制作。");
        // When a test root is set, output goes under the storage root instead of the user's Videos
        // folder.
        string parent = StudioStorage.TestRoot == null
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "短剧剪辑助手", "作品")
            : Path.Combine(StudioStorage.Root, "作品");
        // Invalid file-name and control characters become '_', then spaces and trailing dots are
        // trimmed; for example "A/B. " becomes "A_B", and a title that trims to nothing uses the
        // default name.
        string safe = new(request.Recipe.Title.Select(c => Path.GetInvalidFileNameChars().Contains(c) || char.IsControl(c) ? '_' : c)
            .ToArray());
        safe = safe.Trim().TrimEnd('.');
        if (safe.Length == 0) safe = "我的作品";
        // The first eight hex digits of the task id keep same-titled works apart, while publishing
        // the same task again reuses its folder.
        string destination = Path.Combine(parent, safe + "_" + task.Id.ToString("N")[..8]);
        Directory.CreateDirectory(destination);
        await CopyAsync(source, Path.Combine(destination, "视频.mp4"), token);
        // The cover export is given the path of the copied video.
        if (request.Working.Project.Cover is { } cover)
            await CoverProduction.ExportAsync(cover, Path.Combine(destination, "视频.mp4"), token);
        await File.WriteAllTextAsync(Path.Combine(destination, "作品说明.txt"),
            "作品标题：" + request.Recipe.Title + "\n视频与封面已保存。可以在软件的任务中心找到制作记录，继续精修。", token);
        if (request.Recipe.GuideReview.Length > 0)
            await File.WriteAllTextAsync(Path.Combine(destination, "制作步骤核对.txt"), request.Recipe.GuideReview, token);
        return destination;
    }

    private static async Task CopyAsync(string source, string destination, CancellationToken token)
    {
        // Skips the copy when the destination already has identical content by hash, so repeated
        // publishing does no extra writing.
        if (File.Exists(destination) && await ProjectTransport.HashAsync(source, token) == await ProjectTransport.HashAsync(destination, token)) return;
        // A random suffix gives each attempt its own temporary file, which CreateNew requires to
        // be new.
        string partial = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            await using (var input = File.OpenRead(source))
            await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
                await input.CopyToAsync(output, token);
            token.ThrowIfCancellationRequested();
            // The destination is replaced only after the full copy and a last cancellation check,
            // and the finally block removes any leftover partial file.
            File.Move(partial, destination, true);
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }
}

static class BoundaryRepaint
{
    internal static async Task<object> PayloadAsync(TimelineRepaintSession session, CancellationToken token)
    {
        session.Validate(true);
        // "assetshot" sessions use a single frame; every other mode needs a first and a last
        // frame.
        int frameCount = session.Mode == "assetshot" ? 1 : 2;
        if (session.Frames.Count != frameCount) throw new IOException("请先准备并检查设计帧图。");
        // The first frame must sit at offset 0 within 0.001 s, and the last at range length minus
        // 1/30 within 0.002 s; with Start 4 and End 9 that is about 4.967, matching the offsets
        // ExtractAsync writes.
        if (Math.Abs(session.Frames[0].Seconds) > .001 || frameCount == 2 &&
            Math.Abs(session.Frames[1].Seconds - (session.End - session.Start - 1 / 30.0)) > .002)
            throw new IOException("首尾帧与当前范围不对应，请按新范围重新抽取。");
        var content = new List<object> { new { type = "text", text = session.Prompt +
            "。从首帧自然过渡到尾帧，不生成文字，保持角色身份。" } };
        for (int i = 0; i < frameCount; i++)
        {
            var frame = session.Frames[i];
            // Each frame file is checked again before use: it must exist, be at most 5,000,000
            // bytes and still match its recorded hash.
            if (!File.Exists(frame.Path) || new FileInfo(frame.Path).Length > 5_000_000 ||
                await ProjectTransport.HashAsync(frame.Path, token) != frame.Sha256)
                throw new IOException("首尾帧已变化，请重新抽取。");
            byte[] png = await File.ReadAllBytesAsync(frame.Path, token);
            // Each PNG is embedded as a base64 data URL, with its role taken from its index.
            content.Add(new
            {
                type = "image_url",
                image_url = new { url = "data:image/png;base64," + Convert.ToBase64String(png) },
                role = i == 0 ? "first_frame" : "last_frame"
            });
        }
        // Duration is the range length rounded to whole seconds; for example a 4.6 s range
        // requests 5.
        return new
        {
            model = "doubao-seedance-2-5-260628", content, generate_audio = "auto", ratio = "adaptive",
            duration = (int)Math.Round(session.End - session.Start), resolution = "720p",
            watermark = false, return_last_frame = false, output_format = "mp4"
        };
    }

    internal static async Task ExtractAsync(TimelineRepaintSession session, string folder, CancellationToken token)
    {
        session.Validate(true);
        // A new GUID subfolder keeps earlier extractions from being overwritten.
        string frameFolder = Path.Combine(folder, "首尾帧", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(frameFolder);
        // Renders from a clone with captions hidden, so the stills carry no subtitle text and the
        // original project is left unchanged.
        var copy = session.Original.Project.Clone();
        copy.Captions.Visible = false;
        var frames = new List<RepaintFrame>();
        // Offsets are relative to session.Start; the same two values are the ones PayloadAsync
        // checks.
        foreach (double seconds in new[] { 0, session.End - session.Start - 1 / 30.0 })
        {
            string file = Path.Combine(frameFolder, frames.Count == 0 ? "首帧.png" : "尾帧.png");
            await CompositionRenderer.RenderStillAsync(copy, CreationPipeline.PreviewPlan(copy, session.Original.AspectRatio, 720),
                file, session.Start + seconds, token);
            frames.Add(new RepaintFrame(file, await ProjectTransport.HashAsync(file, token), seconds));
        }
        session.Frames = frames;
        // New frames make any earlier generated result and its review out of date, so they are
        // cleared.
        session.Generated = ""; session.GeneratedHash = ""; session.Reviewed = false;
    }
}
