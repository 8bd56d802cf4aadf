/*
 * Runs a one-click creation task. It reloads the stored request, rejects projects longer than 600
 * seconds or whose sources have changed, then runs the enabled stages in the order they are added
 * to the list. Each stage gets a clone of the working project and its own folder. Its result is
 * checkpointed and recorded in the request before the next stage starts, so a rerun skips finished
 * stages. After the stages, a quality review is saved, and export either renders the final video
 * or checks an existing one. PreviewPlan and Crop also serve as helpers inside the stages.
 */
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

internal static class CreationPipeline
{
    /// <summary>生成编辑区预览，保持保存配置中的画布比例。</summary>
    internal static TranscodePlan PreviewPlan(CompositionProject project, string ratio, int side = 360)
    {
        // The canvas aspect comes from the first non-audio clip's display aspect, or 16:9 when the
        // project has no such clip.
        double displayAspect = project.Clips.FirstOrDefault(c => c.Info.Kind != MediaKind.Audio)?.Info.DisplayAspect
            ?? 16.0 / 9.0;
        double aspect = CanvasRatios.Aspect(ratio, displayAspect);
        // Both dimensions are rounded to even numbers. With side 360, a 9:16 aspect (0.5625) gives
        // 360 / 0.5625 = 640, so the plan is 360x640. A 16:9 aspect gives 640x360.
        if (aspect < 1) return new TranscodePlan(side, (int)Math.Round(side / aspect / 2) * 2, "30", 2, 2);
        return new TranscodePlan((int)Math.Round(side * aspect / 2) * 2, side, "30", 2, 2);
    }

    /// <summary>在一个工作内存副本中形成必做裁剪草稿。</summary>
    internal static CompositionProject Crop(CompositionProject original)
    {
        // All edits go into this clone, so the caller's project is never modified, whichever path
        // returns.
        CompositionProject basis = original.Clone();
        // Only the last visible, non-audio-only track that holds a video clip is cropped; with no
        // such track the whole call fails.
        CompositionTrack? target = basis.Tracks.LastOrDefault(t => !t.AudioOnly && t.Visible && t.Clips.Any(c => c.Info.Kind == MediaKind.Video));
        if (target == null) throw new IOException("基础裁剪需要视频。");
        List<Guid> ids = new();
        foreach (CompositionClip clip in target.Clips.Where(c => c.Info.Kind == MediaKind.Video).OrderBy(c => c.At))
        {
            // 裁剪估算和裁剪应用必须在同一副本上进行，在该副本中先裁掉的片头片尾不再计入空隙。
            List<ClipRange> kept = BasicCropping.Apply(clip.Info, new List<ClipRange>
            {
                new ClipRange(clip.Start, clip.End, clip.Muted, clip.Frame, clip.Reversed),
            }, new BasicCropOptions(HeadSeconds: 3, TailSeconds: 3, GapSeconds: 1.5));
            // The kept source ranges are mapped back to timeline time, and the stretches between
            // them become cuts. For a reversed clip the source end sits at the timeline start.
            // With At 10, Start 5, End 25 and kept 8..20, a forward clip maps to 13..25 and a
            // reversed one to 15..27.
            double cursor = clip.At;
            foreach ((double start, double end) in kept.Select(r => (
                         clip.At + (clip.Reversed ? clip.End - r.End : r.Start - clip.Start),
                         clip.At + (clip.Reversed ? clip.End - r.Start : r.End - clip.Start))).OrderBy(w => w.Item1).ToArray())
            {
                // Gaps shorter than 0.034 seconds are not cut. In the forward example, the cursor
                // starts at 10, so 10..13 is cut and the cursor moves to 25.
                if (start - cursor >= 0.034) Cut(cursor, start);
                cursor = end;
            }
            // Cuts the tail from the last kept range to the clip's timeline end. If TimelineEnd is
            // 30 in the example, 25..30 is cut.
            if (clip.TimelineEnd - cursor >= 0.034) Cut(cursor, clip.TimelineEnd);
        }
        // No gap was long enough, so an untouched copy of the input is returned.
        if (ids.Count == 0) return original.Clone();
        // Each cut is marked by a caption cue. The collected cue ids tell CaptionCut.Create which
        // marked ranges to act on, and its project becomes the result.
        return CaptionCut.Create(basis, ids).Project;

        // Records a marker cue on the working copy and remembers its id for CaptionCut.Create.
        void Cut(double start, double end)
        {
            var caption = new CaptionCue { Start = start, End = end, Text = "裁剪" };
            basis.Captions.Cues.Add(caption);
            ids.Add(caption.Id);
        }
    }

    internal static async Task RunAsync(StudioTask item, Action<string> progress, CancellationToken token,
        IDubbingSpeech? speech = null, IDubbingScript? scripts = null)
    {
        // The factory supplies a default request when ReadAsync needs one; Validate then rejects
        // it or any invalid stored request before work starts.
        CreationRequest request = await StudioStorage.ReadAsync(item.Request, () => new CreationRequest());
        request.Validate();
        CreationRecipe recipe = request.Recipe;
        if (request.Working.Project.Duration > 600)
            throw new IOException("一键创作单次支持10分钟，请先剪短素材。");
        // Each source path is probed once, matched case-insensitively. A probe result that differs
        // from the stored info stops the task.
        foreach (CompositionClip source in request.Working.Project.Clips.DistinctBy(c => c.Source, StringComparer.OrdinalIgnoreCase))
        {
            if (await new Transcoder().ProbeAsync(source.Source, token) != source.Info)
                throw new IOException("素材已发生变化，请重新导入：" + Path.GetFileName(source.Source));
        }

        // Runs Crop only for its checks and discards the result, so a project with no croppable
        // video fails before any stage is saved.
        if (recipe.Crop && !request.Completed.Contains("基础裁剪")) Crop(request.Working.Project);

        // Each stage takes a project copy and its folder and returns the next project. Stages run
        // in the order they are added here.
        var stages = new List<(string Name, Func<CompositionProject, string, Task<CompositionProject>> Run)>();
        if (recipe.Crop) stages.Add(("基础裁剪", (project, _) => Task.FromResult(Crop(project))));
        if (recipe.CleanSubtitles) stages.Add(("硬字幕清除", async (project, folder) =>
        {
            CompositionProject current = project;
            // The video clips are snapshotted from the input. Each is then looked up by Id in the
            // current project, because ReplaceVideoAsync returns a new project after every clip.
            CompositionClip[] sources = project.Clips.Where(c => c.Info.Kind == MediaKind.Video).ToArray();
            for (int i = 0; i < sources.Length; i++)
            {
                CompositionClip original = sources[i];
                token.ThrowIfCancellationRequested();
                // Each clip has its own work folder named by its Id, so a rerun reuses the same
                // paths.
                string work = Path.Combine(folder, original.Id.ToString("N"));
                // Single throws if the clip Id is missing or appears more than once.
                CompositionClip clip = current.Clips.Single(c => c.Id == original.Id);
                string video = await AdvancedProduction.VideoAsync(clip, work, token);
                string cleaned = Path.Combine(work, "清除后.mp4");
                // The tornerex provider cleans the clip in the cloud and supplies its own output
                // path. Any other provider runs the local clean action, which writes to the fixed
                // path in the work folder.
                if (recipe.CleanProvider == "tornerex")
                {
                    cleaned = await CloudSubtitleRemoval.CleanAsync(clip, recipe.SubtitleBox, work,
                        progress, token, false);
                    current = await AdvancedProduction.ReplaceVideoAsync(current, clip.Id, cleaned, false, token, false);
                    continue;
                }
                await AdvancedRuntime.ExecuteAsync(new Dictionary<string, object?>
                {
                    ["action"] = "clean", ["video"] = video, ["output"] = cleaned,
                    ["box"] = recipe.SubtitleBox, ["preview"] = false, ["manual"] = false, ["ffmpeg"] = new Transcoder().Ffmpeg,
                }, work, progress, token);
                current = await AdvancedProduction.ReplaceVideoAsync(current, clip.Id, cleaned, false, token, false);
            }
            return current;
        }));
        if (recipe.Creative) stages.Add(("画面改编", async (project, folder) =>
        {
            string plan = Path.Combine(folder, "画面改编任务.json");
            CreativeProject creative;
            // A plan file already in the stage folder is loaded and checked instead of building a
            // new one, so a rerun resumes the existing rework.
            if (File.Exists(plan))
            {
                creative = JsonSerializer.Deserialize<CreativeProject>(await File.ReadAllTextAsync(plan, token), JsonStore.Options)
                    ?? throw new IOException("改编任务缺失。");
                creative.Validate(creative.Storyboard != null);
            }
            else
            {
                string input = Path.Combine(folder, "输入.mp4");
                // The input video is rendered only once at a 720 side, in the working aspect
                // ratio.
                if (!File.Exists(input)) await CompositionRenderer.RenderAsync(project, CreationPipeline.PreviewPlan(project, request.Working.AspectRatio, 720), input, (s, _) => progress(s), token, true);
                var inputInfo = await new Transcoder().ProbeAsync(input, token);
                // The rendered input becomes the single source segment, spanning its full probed
                // duration. Any working ratio other than 16:9 becomes 8.5:16.
                creative = new CreativeProject
                {
                    Sources = new List<TrackSegment> { new TrackSegment(input, inputInfo, 0,
                        inputInfo.Duration, false, null, false) },
                    Models = recipe.Models,
                    Options = new CreativeOptions
                    {
                        Viewpoint = recipe.Viewpoint,
                        AccountId = recipe.Account,
                        Ratio = request.Working.AspectRatio == "16:9" ? "16:9" : "8.5:16",
                        OriginalTarget = recipe.OriginalTarget,
                        IntroSeconds = recipe.IntroSeconds,
                        IntroStyle = recipe.IntroStyle,
                        HighQuality = recipe.Output.HighQuality,
                    },
                };
            }
            // 画面改编产物会转成一个独立连续视频替代本轮编辑素材。
            // 必须先完成分镜分析，再生成最终视频，方便统一确认和重做。
            var tornerex = new TornerexClient(AiAccountSetup.Key(AiService.Tornerex), null, null);
            // Analysis runs only while the plan has no storyboard, so a resumed plan goes straight
            // to generation.
            if (creative.Storyboard == null)
            {
                await CreativeProduction.AnalyzeAsync(creative, folder, tornerex, progress, token);
            }
            string video = await CreativeProduction.GenerateAsync(creative, folder, tornerex, progress, token);
            VideoInfo info = await new Transcoder().ProbeAsync(video, token);
            // The generated video replaces the whole project with one clip on the first track.
            // Material rights are merged back in by the stage loop.
            var next = new CompositionProject { Engaged = true };
            next.Tracks[0].Clips.Add(new CompositionClip(Guid.NewGuid(), info.Path, info, 0, 0, info.Duration,
                false, null, false, 1, 0, 0, 1, "none", null, default, 0, 0, default, null, null));
            return next;
        }));
        if (recipe.Scenes) stages.Add(("镜头分段", async (project, _) =>
        {
            CompositionProject current = project;
            foreach (CompositionClip clip in project.Clips.Where(c => c.Info.Kind == MediaKind.Video).ToArray())
            {
                Guid id = clip.Id;
                // Each video clip is split at the detected shot ranges. Splits are applied by Id
                // to the current project, which changes after each clip.
                List<ShotRange> ranges = await WorkflowProduction.DetectAsync(clip, 0.32, progress, token, 80);
                current = WorkflowProduction.Split(current, id, ranges);
            }
            return current;
        }));
        if (recipe.Dubbing) stages.Add(("替换配音", async (project, folder) =>
        {
            string planPath = Path.Combine(folder, "配音任务.json");
            DubbingProject dubbing = File.Exists(planPath)
                ? await DubbingProject.LoadAsync(planPath)
                : new DubbingProject { Original = project.Clone(), Folder = folder, Options = recipe.Voice };
            IDubbingScript writer = scripts ?? new DubbingScript();
            // Recognition runs once; its text and sentence split are saved to the plan so a rerun
            // skips it.
            if (!dubbing.OriginalRecognized)
            {
                string source = await DubbingProduction.RecognitionAudioAsync(dubbing, token);
                dubbing.OriginalText = await writer.RecognizeAsync(source, token);
                dubbing.OriginalRecognized = true;
                dubbing.Sentences = DubbingProject.Split(dubbing.OriginalText);
                await dubbing.SaveAsync();
            }
            dubbing.Options.RequireRewrite = recipe.Rewrite;
            // A rewrite is requested only while the rewrite ratio is below 0.3. The prompt carries
            // the character budget and the original text as a JSON string, and the returned
            // sentences replace the current ones.
            if (recipe.Rewrite && dubbing.RewriteRatio(token) < 0.3)
            {
                DubbingDraft draft = await writer.RewriteAsync("保留事实并重新表达这段配音，不新增未经核实内容。总字数不超过"
                    + DubbingPreflight.CharacterBudget(dubbing) + "字，最多150句，输出sentences数组。资料："
                    + JsonSerializer.Serialize(dubbing.OriginalText), token);
                dubbing.Sentences = draft.Sentences.Select(s => new DubbingSentence { Text = s }).ToList();
                await dubbing.SaveAsync();
            }
            // After the optional rewrite, the rewrite requirement and the duration limit are both
            // checked before any speech is generated.
            dubbing.CheckRewriteRequirement(token);
            DubbingPreflight.CheckDuration(dubbing);
            foreach (DubbingSentence sentence in dubbing.Sentences)
            {
                await DubbingProduction.GenerateSentenceAsync(dubbing, sentence, speech ?? new DubbingSpeech(), token);
                // The progress counter is one-based, for example "3/12" for the third of twelve
                // sentences.
                progress($"生成配音 {dubbing.Sentences.IndexOf(sentence) + 1}/{dubbing.Sentences.Count}");
            }
            string output = Path.Combine(folder, "配音信号.wav");
            return await DubbingProduction.BuildReplacementAsync(dubbing, output, token);
        }));
        if (recipe.Captions) stages.Add(("字幕", async (project, folder) =>
        {
            // Existing cues are kept; recognition with the first local model in "zh" runs only
            // when the project has none. The captions are made visible either way.
            if (project.Captions.Cues.Count == 0)
            {
                project.Captions.Cues = await LocalSpeech.RecognizeAsync(project, folder, LocalSpeech.Models[0], "zh", progress, token);
                project.Captions.Style = "clean";
            }
            project.Captions.Visible = true;
            return project;
        }));
        if (recipe.Cover) stages.Add(("封面", async (project, folder) =>
        {
            // For a "source" ratio, the preview plan decides the orientation: width at least
            // height gives 16:9, otherwise 9:16, so a square source gives 16:9.
            string ratio = request.Working.AspectRatio == "source"
                ? (CreationPipeline.PreviewPlan(project, request.Working.AspectRatio).Width >= CreationPipeline.PreviewPlan(project, request.Working.AspectRatio).Height ? "16:9" : "9:16")
                : request.Working.AspectRatio;
            project.Cover = await CoverProduction.CreateAsync(new CoverDesign
            {
                Title = recipe.Title, Idea = recipe.Viewpoint, Ratio = ratio is "16:9" or "1:1" or "4:3" or "3:4" ? ratio : "9:16", Palette = "indigo",
            }, folder, token);
            return project;
        }));
        if (recipe.Packaging != null) stages.Add(("包装模板", async (project, folder) =>
        {
            CompositionDocument document = StudioStorage.Document(project, recipe.Output.AspectRatio,
                0);
            return (await PackagingTemplates.ApplyAsync(document, recipe.Packaging, folder, progress, token)).Project;
        }));
        if (recipe.Retranscode) stages.Add(("重新转码", (project, folder) => CreationPipeline.NormalizeAsync(project, recipe.Output, folder, progress, token)));

        foreach ((string name, var run) in stages)
        {
            // Stages already recorded as completed are skipped, which is how a failed task resumes
            // from its last checkpoint.
            if (request.Completed.Contains(name)) continue;
            token.ThrowIfCancellationRequested();
            item.Stage = name;
            // The current stage is saved on the task before it runs, so a failure shows where it
            // stopped.
            await StudioTasks.SaveAsync(item);
            progress(name);
            string folder = Path.Combine(item.Folder, name);
            Directory.CreateDirectory(folder);
            // 该阶段返回新的工作内存副本；原结果始终留在上一个检查点，失败后才能继续重试。
            CompositionProject next = await run(request.Working.Project.Clone(), folder);
            // The stage's result is validated before anything is recorded, so an invalid result
            // leaves the previous checkpoint in place.
            next.Validate(false);
            // 之后保留授权凭证，避免在导出时丢失。
            foreach (MaterialRight right in request.Working.Project.Rights)
                if (!next.Rights.Any(r => r.Source == right.Source)) next.Rights.Add(right);
            // After the first stage, the working aspect ratio becomes the output ratio, and the
            // library is carried over.
            request.Working = StudioStorage.Document(next, recipe.Output.AspectRatio, 0, request.Working.Library);
            // The checkpoint is named by the completed count. If the task stops before the request
            // is saved, a rerun repeats the stage and overwrites the same file.
            string checkpoint = Path.Combine(item.Folder, "阶段_" + request.Completed.Count + ".vwbproject");
            await JsonStore.SaveAsync(checkpoint, request.Working, token);
            request.Completed.Add(name);
            request.Checkpoints.Add(checkpoint);
            // Completed and Checkpoints are saved together with the new working document, after
            // the checkpoint file exists.
            await JsonStore.SaveAsync(item.Request, request, token);
        }
        // The review report and the result project are saved before a blocking issue is raised, so
        // the processed work stays available.
        List<QualityIssue> issues = await QualityReview.CheckAsync(request.Working.Project,
            request.Working.AspectRatio, Path.Combine(item.Folder, "检查"), false, progress, token);
        await JsonStore.SaveAsync(Path.Combine(item.Folder, "成品检查.json"), issues, token);
        item.Result = Path.Combine(item.Folder, "制作结果.vwbproject");
        await JsonStore.SaveAsync(item.Result, request.Working, token);
        await StudioTasks.SaveAsync(item);
        // Only issues at the blocking level stop the task; other levels are just recorded.
        if (issues.Any(i => i.Level == "需修复"))
            throw new IOException("成品检查发现需要修复的问题，处理结果已保留，请打开任务结果检查。");
        if (recipe.Export)
        {
            string output = Path.Combine(item.Folder, "成品.mp4");
            // The render plan is based on the first non-audio clip, or the first clip when all are
            // audio. First throws if the project has no clips.
            VideoInfo first = request.Working.Project.Clips.FirstOrDefault(c => c.Info.Kind != MediaKind.Audio)?.Info
                ?? request.Working.Project.Clips.First().Info;
            // An existing output is reused only if its MD5 matches the report saved beside it and
            // the report's composition equals the working project. A missing report makes the read
            // fail.
            if (File.Exists(output))
            {
                var check = await StudioStorage.ReadAsync<TranscodeReport>(output + ".校验.json",
                    () => throw new IOException("已有成品无法核对，请检查任务目录。"));
                string md5 = check.OutputMd5;
                string actual = await Transcoder.Md5Async(output, token);
                if (md5 != actual || !request.Working.Project.SameAs(check.Composition ?? new CompositionProject()))
                    throw new IOException("已有成品与任务不一致，请检查任务目录。");
            }
            else await CompositionRenderer.RenderAsync(request.Working.Project,
                TranscodePlan.Create(first, recipe.Output), output, (s, value) => progress($"导出成品 · {StudioUserText.Stage(s)} · {value:P0}"), token);
            // 导出后独立复测实际成品码率，不只依赖渲染过程自报的目标码率高低。
            if (recipe.Output.HighQuality
                && (await new Transcoder().ProbeAsync(output, token)).Bitrate
                    <= 6500000L)
            {
                // The high-quality check uses the probed bitrate of the output file. It also runs
                // on a reused output, and 6,500,000 or less fails.
                throw new IOException("成品画质未达到所选标准，处理结果已保留，请检查后重新导出。");
            }
            // The cover is exported against the output after the output checks have passed.
            await CoverProduction.ExportAsync(request.Working.Project.Cover, output, token);
        }
    }

    internal static async Task<CompositionProject> NormalizeAsync(CompositionProject project, TranscodeOptions options,
        string folder, Action<string> progress, CancellationToken token)
    {
        // Normalization is fully delegated to CreationNormalization.
        return await CreationNormalization.RunAsync(project, options, folder, progress, token);
    }
}
