using System.Globalization;
using System.Text;
using System.Text.Json;

namespace VideoWorkbench;

/// <summary>
/// The last stage of a candidate (画面与字幕): erasing the original burnt-in subtitles through the
/// MediaKit, and burning the new narration captions from the speech service's own word timings.
/// Each result is kept in a receipt keyed by its identity, so a resume reuses it instead of paying
/// again.
/// </summary>
internal static class V5Delivery
{
    internal static string Hash<T>(T value) => V5MixEnhancements.Hash(value);

    internal static V5DeliveryOptions? Clone(V5DeliveryOptions? value) => value == null ? null
        : JsonSerializer.Deserialize<V5DeliveryOptions>(JsonSerializer.Serialize(value, JsonStore.Options), JsonStore.Options);

    internal static void ValidateOptions(V4AutoMixOptions options)
    {
        V5DeliveryOptions? value = options.Delivery;
        if (value == null) return;
        // "auto" and null both take the language from the recognised dialogue.
        if (value.OutputLanguage is not (null or "auto" or "zh" or "en"))
            throw new IOException("成片语言只能选择自动、中文或English。");
        if (value.Layout != "framed") throw new IOException("字幕版式无效，请重新选择画面与字幕设置。");
        if (value.EraseOriginalSubtitles && options.VisualMode is not (null or "source"))
            throw new IOException("原字幕擦除只用于保留原片画面的成片。");
    }

    /// <summary>
    /// Stops before any paid step when a key the chosen features need is missing: the Ark key for
    /// analysis and narration scripts, the speech credentials for recognition and narration
    /// voices, the MediaKit key for subtitle erasing and weak-shot repair.
    /// </summary>
    internal static void EnsureServices(V4AutoMixOptions options, CancellationToken token, bool narrationRequested)
    {
        bool volcengine = options.SpeechProvider == "volcengine";
        if (volcengine && ((options.UseCloudAnalysis && options.MixStrategy != "random") || narrationRequested || options.Enhancements?.NeedsSemantic == true))
            AiAccountSetup.Ensure(AiService.VolcArk, token);
        if (volcengine && (options.RecognizeDialogue || narrationRequested))
            VolcSpeechSettings.Load().ReadCredentials();
        if (options.Delivery?.EraseOriginalSubtitles == true || options.Enhancements?.Picture?.CloudRestore == true)
            AiAccountSetup.Ensure(AiService.MediaKit, token);
    }

    /// <summary>The input of this stage: the newest of audio finish, visual rebuild and the plain candidate.</summary>
    private static (string Path, string Hash) Base(V4AutoMixJob job) => job.AudioFinish is { } finish ? (finish.OutputPath, finish.OutputHash)
        : job.VisualRebuild is { } visual ? (visual.OutputPath, visual.OutputHash) : (job.Session.ExportPath, job.Session.ExportHash);

    private static List<V5CaptionLine> Captions(V4AutoMixJob job)
    {
        if (job.Options.Delivery is not { NarrationCaptions: true } || !job.Session.NarrationRequested) return [];
        return job.Session.AudioRebuild?.Transition?.CaptionLines
            ?? throw new IOException("新解说字幕需要火山短解说的逐字时间；本任务没有可用的字幕时间，未提交识别。");
    }

    /// <summary>
    /// The identity covers the input, the options, the captions and what places and colours
    /// them, so any change gives a new folder and receipt.
    /// </summary>
    private static string Identity(V4AutoMixJob job, string hash) => Hash(new
    {
        version = 1, hash, options = job.Options.Delivery, restore = job.Options.Enhancements?.Picture?.CloudRestore == true,
        emphasis = job.Options.Enhancements?.Picture?.CaptionEmphasis == true, language = job.Session.ContentLanguage,
        editorial = job.Session.Editorial?.RawHash, captions = Captions(job)
    });

    internal static async Task<V5DeliveryResult?> PrepareAsync(V4AutoMixJob job, string source, Action<string> progress, CancellationToken token, IVolcMediaKitClient? mediaKit = null)
    {
        V5DeliveryOptions? options = job.Options.Delivery;
        if (options == null) return null;
        if (job.Delivery != null) { await ValidateResultAsync(job, token); return job.Delivery; }
        var engine = new Transcoder();
        string hash = await ProjectTransport.HashAsync(source, token);
        string identity = Identity(job, hash);
        string folder = Path.Combine(job.Session.Folder, "画面与字幕", identity[..24]);
        Directory.CreateDirectory(folder);
        string receipt = Path.Combine(folder, "画面与字幕.json");
        if (File.Exists(receipt))
        {
            if (new FileInfo(receipt).Length > 2_000_000) throw new IOException("画面与字幕记录超过容量。");
            job.Delivery = JsonSerializer.Deserialize<V5DeliveryResult>(await File.ReadAllTextAsync(receipt, token), JsonStore.Options)
                ?? throw new IOException("画面与字幕记录为空。");
            try { await ValidateResultAsync(job, token); return job.Delivery; }
            catch { job.Delivery = null; throw; }
        }
        bool restore = job.Options.Enhancements?.Picture?.CloudRestore == true;
        // Both cloud steps need a MediaKit connection; without one nothing is uploaded or billed.
        if ((options.EraseOriginalSubtitles || restore) && mediaKit == null)
            throw new IOException("原字幕擦除与弱画质修复需要火山 MediaKit 服务连接，本次尚未提交任何云端画面处理。");
        if (restore) throw new IOException("弱画质片段修复尚不能在本版本执行，请关闭“云端画质修复”后继续；尚未提交任何请求。");
        var result = new V5DeliveryResult { Identity = identity, BasePath = source, BaseHash = hash, Captions = Captions(job) };
        VideoInfo info = await engine.ProbeAsync(source, token);
        string current = source;
        if (options.EraseOriginalSubtitles)
        {
            progress("原字幕云端精细擦除：上传本轮候选，成功段复用，未知任务只恢复查询");
            result.Cleaned = await V5SubtitleSegments.ProcessAsync(mediaKit!, source, Path.Combine(folder, "原字幕擦除"), progress, token,
                async check => { await V4AutoMix.VerifyPersistedAsync(job, check); await MatchAsync(source, hash, check); });
            if (!result.Cleaned.TechnicalValidationPassed || result.Cleaned.SourceHash != hash || result.Cleaned.Info == null
                || Math.Abs(result.Cleaned.Info.Duration - info.Duration) > .15)
                throw new IOException("原字幕擦除结果与本轮候选不符，已付费记录保留。");
            await MatchAsync(result.Cleaned.Path, result.Cleaned.Hash, token);
            current = result.Cleaned.Path;
        }
        if (result.Captions.Count > 0)
        {
            progress("压制新解说字幕：按语音原生逐字时间，避开构图建议的人物区域");
            string ass = Path.Combine(folder, "解说字幕.ass");
            await File.WriteAllTextAsync(ass, Ass(job, result.Captions, info), new UTF8Encoding(false), token);
            string output = Path.Combine(folder, "字幕成片_" + Guid.NewGuid().ToString("N") + ".mp4");
            // The subtitle file is named relative to the working folder, so no drive colon needs
            // escaping inside the filter.
            await ProcessRunner.RunAsync(engine.Ffmpeg, ["-v", "error", "-nostdin", "-i", current, "-map", "0:v:0", "-map", "0:a?",
                "-vf", "ass=filename=解说字幕.ass", "-c:v", "libx264", "-preset", "fast", "-crf", "18", "-pix_fmt", "yuv420p", "-c:a", "copy",
                "-map_metadata", "-1", "-movflags", "+faststart", output], folder, token);
            current = output;
        }
        result.OutputPath = current;
        VideoInfo outputInfo = result.OutputInfo = await engine.ProbeAsync(current, token);
        if (outputInfo.Width != info.Width || outputInfo.Height != info.Height || Math.Abs(outputInfo.Duration - info.Duration) > .15
            || outputInfo.AudioTracks != info.AudioTracks)
            throw new IOException("画面与字幕处理改变了成片尺寸、时长或音轨，已有结果保留。");
        if (current != source)
            await ProcessRunner.RunAsync(engine.Ffmpeg, ["-v", "error", "-xerror", "-nostdin", "-i", current, "-f", "null", "-"], null, token);
        // Inputs are checked once more before the receipt is written, so a file changed meanwhile
        // is never recorded as valid.
        await V4AutoMix.VerifyPersistedAsync(job, token);
        await MatchAsync(source, hash, token);
        result.OutputHash = await ProjectTransport.HashAsync(current, token);
        await JsonStore.SaveAsync(receipt, result, CancellationToken.None);
        return result;
    }

    /// <summary>
    /// A stored result is reused only while its input, options, captions and every file still
    /// match; a mismatch throws instead of quietly making a new paid result.
    /// </summary>
    internal static async Task ValidateResultAsync(V4AutoMixJob job, CancellationToken token)
    {
        V5DeliveryResult? saved = job.Delivery;
        if (saved == null) return;
        (string path, string hash) = Base(job);
        if (job.Options.Delivery == null || saved.Revision != 1 || saved.BasePath != path || saved.BaseHash != hash
            || saved.Identity != Identity(job, saved.BaseHash) || saved.OutputInfo == null || saved.OutputInfo.Path != saved.OutputPath
            || saved.Captions.Count != Captions(job).Count || saved.AsrPending
            || (job.Options.Delivery.EraseOriginalSubtitles && saved.Cleaned == null))
            throw new IOException("画面与字幕记录与当前任务不一致，原成片保留。");
        await MatchAsync(saved.BasePath, saved.BaseHash, token);
        if (saved.Cleaned != null)
        {
            await MatchAsync(saved.Cleaned.Path, saved.Cleaned.Hash, token);
            await MatchAsync(saved.Cleaned.ReceiptPath, saved.Cleaned.ReceiptHash, token);
        }
        await MatchAsync(saved.OutputPath, saved.OutputHash, token);
        if (await new Transcoder().ProbeAsync(saved.OutputPath, token) != saved.OutputInfo)
            throw new IOException("画面与字幕成片信息已变化。");
    }

    internal static void AddReport(V4AutoMixJob job, V4AutoMixReport report)
    {
        V5DeliveryResult? saved = job.Delivery;
        if (saved == null) return;
        if (saved.Cleaned is { } cleaned)
        {
            report.Findings.Add(new V4AutoMixFinding { Dimension = "原字幕擦除", Status = "云端处理已完成，技术检查通过",
                Evidence = $"火山 MediaKit {cleaned.ToolName}，任务 {cleaned.TaskId}；成片尺寸、时长和原声轨已核对。{cleaned.FeeState}",
                Suggestion = "擦除效果未经人工确认：请回看字幕区域的背景重建，以及衣服、道具或画面文字是否被误擦。" });
            report.CompletedActions.Add("已用火山 MediaKit 擦除原片内嵌字幕，保留原声轨");
        }
        if (saved.Captions.Count > 0)
            report.CompletedActions.Add($"已压制{saved.Captions.Count}条新解说字幕，时间来自火山语音原生逐字时间；"
                + (job.Session.Editorial is { Options.SafeFraming: true } ? "按构图建议放在人物较少的一侧" : "统一放在画面下方"));
    }

    private static string Ass(V4AutoMixJob job, IReadOnlyList<V5CaptionLine> captions, VideoInfo info)
    {
        bool english = V5ContentLanguage.English(job.Session);
        bool emphasize = job.Options.Enhancements?.Picture?.CaptionEmphasis == true;
        double size = V5PictureCaptions.FontSize(english, info.Width, info.Height);
        // BorderStyle 3 puts an opaque band behind each line: the framed layout stays readable over
        // any picture and keeps its own caption band.
        var ass = new StringBuilder("[Script Info]\nScriptType: v4.00+\nPlayResX: " + info.Width + "\nPlayResY: " + info.Height + "\nWrapStyle: 0\nScaledBorderAndShadow: yes\n\n"
            + "[V4+ Styles]\nFormat: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding\n"
            + $"Style: Bottom,Microsoft YaHei,{N(size)},&H00FFFFFF,&H00FFFFFF,&H00111111,&H80000000,-1,0,0,0,100,100,0,0,3,{N(size * .18)},0,2,40,40,{N(info.Height * .08)},1\n"
            + $"Style: Top,Microsoft YaHei,{N(size)},&H00FFFFFF,&H00FFFFFF,&H00111111,&H80000000,-1,0,0,0,100,100,0,0,3,{N(size * .18)},0,8,40,40,{N(info.Height * .08)},1\n\n"
            + "[Events]\nFormat: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\n");
        foreach (V5CaptionLine line in captions.Where(line => line.End > line.Start && line.Text.Trim().Length > 0))
        {
            string style = V5MixEnhancements.CaptionZone(job.Session, (line.Start + line.End) / 2) == "top" ? "Top" : "Bottom";
            ass.Append("Dialogue: 0,").Append(Time(line.Start)).Append(',').Append(Time(line.End)).Append(',').Append(style).Append(",,0,0,0,,")
                .Append(V5PictureCaptions.Text(line.Text.Trim(), emphasize, true, english)).Append('\n');
        }
        return ass.ToString();
    }

    /// <summary>ASS time, h:mm:ss.cc.</summary>
    private static string Time(double seconds)
    {
        long centiseconds = (long)Math.Round(Math.Max(0, seconds) * 100);
        return $"{centiseconds / 360000}:{centiseconds / 6000 % 60:00}:{centiseconds / 100 % 60:00}.{centiseconds % 100:00}";
    }

    private static string N(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    private static async Task MatchAsync(string path, string hash, CancellationToken token)
    {
        if (hash.Length != 64 || !File.Exists(path) || await ProjectTransport.HashAsync(path, token) != hash)
            throw new IOException("画面与字幕处理的来源或成品已变化，停止重复收费。");
    }
}
