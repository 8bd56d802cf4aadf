using System.Globalization;
using System.IO;

namespace VideoWorkbench;

/// <summary>
/// The 画面改编 job. Analysis sends frames of the material to the analysis model, which writes one
/// narration and one picture description per planned shot. Generation submits every picture to the
/// video model, speaks every narration, downloads the pictures and renders the finished video:
/// the intro, then each minute of the reshaped original (edges cropped, bars drawn, speed changed)
/// followed by that minute's summary and comment shots, then the outro, with the viewpoint on top
/// and the narration as captions; with InsertFrame, a second of a generated shot every FrameInterval
/// seconds of the original. Each step leaves its file in the task folder and its state in
/// the task file, so a paused or failed run resumes without submitting a paid request twice.
/// </summary>
internal static class CreativeProduction
{
    internal const string OutputName = "画面改编成品.mp4";

    static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    static string Picture(string folder, int index) => Path.Combine(folder, $"ai-{index:D3}.mp4");
    static string Speech(string folder, int index) => Path.Combine(folder, $"speech-{index:D3}.wav");

    /// <summary>Every source file must still be the one that was imported.</summary>
    internal static async Task CheckSourcesAsync(CreativeProject project, CancellationToken token)
    {
        var transcoder = new Transcoder();
        foreach (var source in project.Sources.DistinctBy(s => s.Source, StringComparer.OrdinalIgnoreCase))
        {
            token.ThrowIfCancellationRequested();
            if (!File.Exists(source.Source) || await transcoder.ProbeAsync(source.Source, token) != source.Info)
                throw new IOException("素材已发生变化，请重新导入：" + Path.GetFileName(source.Source));
        }
    }

    internal static async Task AnalyzeAsync(CreativeProject project, string folder, TornerexClient tornerex, Action<string> log, CancellationToken token)
    {
        // The old storyboard is set aside while the new one is made, and comes back if analysis
        // fails, so a failed run never leaves a half-checked storyboard behind.
        var previous = project.Storyboard;
        project.Storyboard = null;
        try
        {
            project.Validate(false);
            await CheckSourcesAsync(project, token);
            Directory.CreateDirectory(folder);
            int[] durations = CreativeProject.Durations(project.BodySeconds, project.Options.OriginalTarget, project.Options.IntroSeconds);
            log("正在抽取素材画面");
            var images = await FramesAsync(project, Path.Combine(folder, "分析画面"), token);
            log("正在分析素材并编写分镜文案");
            var answer = await tornerex.AnalyzeAsync<CreativeAnalysis>(project.Models.AnalysisModel, Prompt(project, durations), images, token);
            if (answer.Shots is null || answer.Shots.Count != durations.Length)
                throw new IOException("AI分镜数量不符合要求，请重新分析。");
            project.Storyboard = new CreativeStoryboard
            {
                Title = answer.Title?.Trim() ?? "",
                Keywords = (answer.Keywords ?? []).Select(k => k?.Trim() ?? "").Where(k => k.Length > 0).ToList(),
                Shots = durations.Select((seconds, i) => new CreativeShot
                {
                    // Roles follow from position and length, as CreativeProject.Validate expects.
                    Role = i == 0 ? "intro" : i == durations.Length - 1 ? "outro" : seconds == 2 ? "summary" : "comment",
                    Seconds = seconds,
                    Narration = answer.Shots[i]?.Narration?.Trim() ?? "",
                    Visual = answer.Shots[i]?.Visual?.Trim() ?? ""
                }).ToList()
            };
            project.NarrativeContext = answer.Context?.Trim() ?? "";
            project.Finished = false;
            project.Validate(true);
        }
        catch
        {
            project.Storyboard = previous;
            throw;
        }
        await project.SaveAsync(folder, token);
    }

    /// <summary>
    /// One frame from the middle of each equal part of the material: one part per 10 seconds, at
    /// least 4 and at most 24. For example 40 s gives frames at 5, 15, 25 and 35 s.
    /// </summary>
    static async Task<List<string>> FramesAsync(CreativeProject project, string folder, CancellationToken token)
    {
        Directory.CreateDirectory(folder);
        double total = project.Sources.Sum(s => s.Duration);
        int count = Math.Clamp((int)Math.Ceiling(total / 10), 4, 24);
        string ffmpeg = new Transcoder().Ffmpeg;
        List<string> images = [];
        for (int i = 0; i < count; i++)
        {
            double at = (i + .5) * total / count;
            int index = 0;
            while (index < project.Sources.Count - 1 && at >= project.Sources[index].Duration) at -= project.Sources[index++].Duration;
            var source = project.Sources[index];
            double offset = Math.Clamp(at, 0, Math.Max(0, source.Duration - .05));
            double position = source.Reversed ? source.End - offset - .05 : source.Start + offset;
            string image = Path.Combine(folder, $"frame-{i:D2}.jpg");
            if (File.Exists(image)) File.Delete(image);
            await ProcessRunner.RunAsync(ffmpeg, ["-v", "error", "-nostdin", "-y", "-ss", N(Math.Max(0, position)), "-i", source.Source, "-frames:v", "1", "-vf", "scale=512:-2", "-q:v", "4", image], folder, token);
            if (File.Exists(image)) images.Add(image);
        }
        if (images.Count == 0) throw new IOException("未能从素材抽取画面，请检查素材后重试。");
        return images;
    }

    static string Prompt(CreativeProject project, int[] durations)
    {
        var options = project.Options;
        var shots = string.Join("\n", durations.Select((seconds, i) =>
            $"{i + 1}. {(i == 0 ? "开场" : i == durations.Length - 1 ? "结尾" : seconds == 2 ? "小结" : "评论")} · {seconds}秒"));
        return $$"""
            你是短视频改编编剧。图片是同一段原素材按时间顺序抽取的画面，原片约{{N(project.BodySeconds)}}秒。
            顶部观点：{{options.Viewpoint}}
            请为下列每一段新拍的原创画面各写一句口播和一段画面描述，段落数量与顺序必须完全一致：
            {{shots}}
            开场方式：{{options.IntroStyle}}。小结段概括刚播放的一分钟原片，评论段围绕观点评论这一分钟的内容，结尾段总结观点。
            口播每段1至150字，按每秒约4字控制在该段秒数内说完；画面描述1至1500字，写成可直接用于视频生成的具体镜头，不复制原片画面，不出现文字、水印与真实人物姓名。
            另写1个标题、2至8个关键词（每个不超过30字）和一段不超过300字的故事背景（context），供生成画面时保持人物与场景一致。
            只输出JSON：{"title":"","keywords":[""],"context":"","shots":[{"narration":"","visual":""}]}
            """;
    }

    internal static async Task<string> GenerateAsync(CreativeProject project, string folder, TornerexClient tornerex, Action<string> log, CancellationToken token)
    {
        project.Validate(true);
        Directory.CreateDirectory(folder);
        string output = Path.Combine(folder, OutputName);
        if (project.Finished && File.Exists(output)) return output;
        await CheckSourcesAsync(project, token);
        var shots = project.Storyboard.Shots;
        // All pictures are submitted first so the service works on them while the narration is
        // spoken; they are then downloaded one after another.
        for (int i = 0; i < shots.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            log($"提交原创画面 {i + 1}/{shots.Count}");
            await SubmitAsync(project, folder, i, tornerex, token);
        }
        for (int i = 0; i < shots.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            log($"生成口播 {i + 1}/{shots.Count}");
            await SpeakAsync(project, folder, i, tornerex, token);
        }
        for (int i = 0; i < shots.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            string picture = Picture(folder, i);
            if (!File.Exists(picture))
            {
                log($"取回原创画面 {i + 1}/{shots.Count}");
                await tornerex.DownloadVideoAsync(shots[i].TaskId, picture, log, token);
            }
            shots[i].State = "已下载";
            await project.SaveAsync(folder, CancellationToken.None);
        }
        var composition = await ComposeAsync(project, folder, log, token);
        // An older result (from before a redo) is kept under another name, never overwritten.
        if (File.Exists(output)) File.Move(output, output + "." + Guid.NewGuid().ToString("N") + ".old");
        var plan = CreationPipeline.PreviewPlan(composition, project.Options.Ratio, project.Options.HighQuality ? 1080 : 720) with { BitrateMbps = project.Options.HighQuality ? 8 : 4 };
        await CompositionRenderer.RenderAsync(composition, plan, output, (stage, _) => log(stage), token);
        project.Finished = true;
        await project.SaveAsync(folder, CancellationToken.None);
        return output;
    }

    /// <summary>
    /// A shot is submitted once. The state is saved as "提交未确认" before the request, so a crash
    /// in between stops the next run instead of paying twice; a task id typed into the table lets
    /// that shot continue. Only BudgetNotSubmittedException proves nothing was sent.
    /// </summary>
    static async Task SubmitAsync(CreativeProject project, string folder, int index, TornerexClient tornerex, CancellationToken token)
    {
        var shot = project.Storyboard.Shots[index];
        if (File.Exists(Picture(folder, index)) || shot.TaskId.Length > 0) return;
        if (shot.State == "提交未确认")
            throw new IOException($"第{index + 1}段画面上次提交结果尚未确认，请先在典名控制台核对，并把任务编号填入表格。已保留任务，未重复提交。");
        shot.State = "提交未确认";
        await project.SaveAsync(folder, CancellationToken.None);
        string ratio = project.Options.Ratio is "8.5:16" or "9.5:16" ? "9:16" : project.Options.Ratio;
        string prompt = shot.Visual + (project.NarrativeContext.Length > 0 ? "\n故事背景：" + project.NarrativeContext : "")
            + (shot.Role == "intro" ? "\n开场方式：" + project.Options.IntroStyle : "");
        try
        {
            shot.TaskId = await tornerex.SubmitVideoAsync(project.Models.VideoModel, prompt.Length > 2000 ? prompt[..2000] : prompt, ratio, Math.Max(4, shot.Seconds), token);
        }
        catch (BudgetNotSubmittedException)
        {
            shot.State = "未提交";
            await project.SaveAsync(folder, CancellationToken.None);
            throw;
        }
        shot.State = "已提交";
        await project.SaveAsync(folder, CancellationToken.None);
    }

    static async Task SpeakAsync(CreativeProject project, string folder, int index, TornerexClient tornerex, CancellationToken token)
    {
        var shot = project.Storyboard.Shots[index];
        string speech = Speech(folder, index);
        if (!File.Exists(speech))
        {
            if (shot.SpeechState == "提交未确认")
                throw new IOException($"第{index + 1}段口播上次提交结果尚未确认，请先在典名控制台核对，或重做该分镜。未重复提交。");
            shot.SpeechState = "提交未确认";
            await project.SaveAsync(folder, CancellationToken.None);
            var voice = TornerexCatalog.Voices.FirstOrDefault(v => v.Id == project.Models.Voice);
            var options = new DubbingOptions { Model = project.Models.SpeechModel, Voice = new DubbingVoice(project.Models.Voice, voice.Name ?? project.Models.Voice) };
            try { await tornerex.SpeakDubbingAsync(options, shot.Narration, speech, token); }
            catch (BudgetNotSubmittedException)
            {
                shot.SpeechState = "未提交";
                await project.SaveAsync(folder, CancellationToken.None);
                throw;
            }
        }
        shot.SpeechState = "已下载";
        await project.SaveAsync(folder, CancellationToken.None);
    }

    /// <summary>
    /// The reshaped original: the used range, both edges cropped by EdgePixels, bars of BarPixels
    /// drawn top and bottom, and picture and sound played at Speed (60 s at 1.05 lasts about
    /// 57.1 s).
    /// </summary>
    static async Task<VideoInfo> BodyAsync(CreativeProject project, string folder, int index, CancellationToken token)
    {
        var source = project.Sources[index];
        var options = project.Options;
        string output = Path.Combine(folder, $"正片-{index:D3}.mp4");
        var transcoder = new Transcoder();
        if (File.Exists(output)) return await transcoder.ProbeAsync(output, token);
        string reverse = source.Reversed ? "reverse," : "";
        string video = $"{reverse}crop=iw-{options.EdgePixels * 2}:ih:{options.EdgePixels}:0,setpts=PTS/{N(options.Speed)},"
            + $"drawbox=x=0:y=0:w=iw:h={options.BarPixels}:color=black:t=fill,drawbox=x=0:y=ih-{options.BarPixels}:w=iw:h={options.BarPixels}:color=black:t=fill,format=yuv420p";
        string temporary = output + ".partial.mp4";
        List<string> arguments = ["-v", "error", "-nostdin", "-y", "-ss", N(source.Start), "-t", N(source.Duration), "-i", source.Source, "-map", "0:V:0", "-vf", video];
        if (source.Info.AudioTracks > 0) arguments.AddRange(["-map", "0:a:0", "-af", (source.Reversed ? "areverse," : "") + $"atempo={N(options.Speed)}", "-c:a", "aac", "-b:a", "192k"]);
        arguments.AddRange(["-c:v", "libx264", "-preset", "veryfast", "-crf", "18", "-movflags", "+faststart", temporary]);
        try
        {
            await ProcessRunner.RunAsync(transcoder.Ffmpeg, arguments, folder, token);
            await transcoder.ProbeAsync(temporary, token);
            token.ThrowIfCancellationRequested();
            File.Move(temporary, output, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return await transcoder.ProbeAsync(output, token);
    }

    /// <summary>
    /// Lays out the timeline: intro; for every minute of the reshaped original, that minute
    /// followed by its summary and comment shots; outro. Shot pictures are muted and their
    /// narration lies on the audio track; each shot lasts its planned seconds or the picture's own
    /// length if shorter.
    /// </summary>
    static async Task<CompositionProject> ComposeAsync(CreativeProject project, string folder, Action<string> log, CancellationToken token)
    {
        var transcoder = new Transcoder();
        var shots = project.Storyboard.Shots;
        List<(TrackSegment Segment, VideoInfo Info)> body = [];
        for (int i = 0; i < project.Sources.Count; i++)
        {
            log($"调整原片画幅与速度 {i + 1}/{project.Sources.Count}");
            body.Add((project.Sources[i], await BodyAsync(project, folder, i, token)));
        }
        var composition = new CompositionProject { Engaged = true };
        var pictures = composition.Tracks[0];
        var narration = composition.Tracks[1];
        composition.Captions.Visible = true;
        composition.Captions.Style = "clean";
        double at = 0;
        List<CompositionClip> original = [];
        async Task AddShotAsync(int index)
        {
            var info = await transcoder.ProbeAsync(Picture(folder, index), token);
            double length = Math.Min(info.Duration, shots[index].Seconds);
            pictures.Clips.Add(new CompositionClip(Guid.NewGuid(), info.Path, info, at, 0, length, Muted: true));
            var voice = await transcoder.ProbeAsync(Speech(folder, index), token);
            narration.Clips.Add(new CompositionClip(Guid.NewGuid(), voice.Path, voice, at, 0, Math.Min(voice.Duration, length)));
            composition.Captions.Cues.Add(new CaptionCue { Text = shots[index].Narration, Start = at, End = at + length });
            at += length;
        }
        void AddBody(double from, double to)
        {
            double offset = 0;
            foreach (var (segment, info) in body)
            {
                double start = Math.Max(from, offset), end = Math.Min(to, offset + info.Duration);
                // Pieces shorter than a frame are skipped.
                if (end - start >= .034)
                {
                    var clip = new CompositionClip(Guid.NewGuid(), info.Path, info, at, start - offset, end - offset, segment.Muted, segment.Frame);
                    pictures.Clips.Add(clip);
                    original.Add(clip);
                    at += end - start;
                }
                offset += info.Duration;
            }
        }
        // Each group opens with its 2-second summary; there is one group per started minute.
        List<List<int>> groups = [];
        for (int i = 1; i < shots.Count - 1; i++)
        {
            if (shots[i].Role == "summary" || groups.Count == 0) groups.Add([]);
            groups[^1].Add(i);
        }
        double total = body.Sum(b => b.Info.Duration);
        await AddShotAsync(0);
        for (int g = 0; g < groups.Count; g++)
        {
            AddBody(g * 60, g == groups.Count - 1 ? total : Math.Min(total, (g + 1) * 60));
            foreach (int index in groups[g]) await AddShotAsync(index);
        }
        await AddShotAsync(shots.Count - 1);
        if (project.Options.InsertFrame)
        {
            // Every FrameInterval seconds of the finished video that fall inside the original, one
            // second of a generated shot covers the picture. The task's own seed picks the shots,
            // so a resumed render picks the same ones.
            var inserts = new CompositionTrack { Name = "插入画面" };
            var random = new Random(project.OverlaySeed);
            for (double mark = project.Options.FrameInterval; mark < at; mark += project.Options.FrameInterval)
            {
                if (!original.Any(c => c.At <= mark && mark + 1 <= c.TimelineEnd + .001)) continue;
                var info = await transcoder.ProbeAsync(Picture(folder, random.Next(shots.Count)), token);
                inserts.Clips.Add(new CompositionClip(Guid.NewGuid(), info.Path, info, mark, 0, Math.Min(1, info.Duration), Muted: true));
            }
            // The first track lies on top.
            if (inserts.Clips.Count > 0) composition.Tracks.Insert(0, inserts);
        }
        // The viewpoint and the account stay on top for the whole video.
        composition.Captions.Cues.Add(new CaptionCue { Text = $"{project.Options.Viewpoint} · @{project.Options.AccountId}", Start = 0, End = at, Placement = "top" });
        return composition;
    }

    sealed class CreativeAnalysis
    {
        public string Title { get; set; } = "";
        public List<string> Keywords { get; set; } = [];
        public string Context { get; set; } = "";
        public List<CreativeAnalysisShot> Shots { get; set; } = [];
    }

    sealed class CreativeAnalysisShot
    {
        public string Narration { get; set; } = "";
        public string Visual { get; set; } = "";
    }
}
