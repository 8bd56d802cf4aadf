/*
 * Turns imported videos into a set of detected shots, lets the user keep or merge them, and
 * assembles and exports several distinct montages from the kept ones, with all state held in a
 * ShotWorkflowSession. Import fingerprints each file. Detection splits each source with an
 * external adaptive detector, reapplies remembered keep choices and manual merges, then builds
 * preview clips and a near-duplicate report. Plan draws seeded, distinct sequences that fill the
 * target length, PreparePlanAsync freezes them, and ExportAsync renders each with a review cover
 * and a similarity check. Import and detection clear Detected, Confirmed and the recipes, and a
 * merge clears Confirmed and the recipes, so the stages must run in order. Sources are re-probed
 * and re-hashed around long steps, so a changed file stops the run.
 */
#pragma warning disable CS8618
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace VideoWorkbench;

internal static class ShotWorkflow
{
    /// <summary>
    /// Uses the invariant culture and up to eight decimals, so keys and ffmpeg arguments do not
    /// depend on locale; for example 1.5 gives "1.5" and 2.0 gives "2".
    /// </summary>
    private static string N(double value) => value.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Ties a shot to its source's content hash as well as its bounds, so a remembered choice
    /// returns only when the same file yields the same cut points. Single throws if the shot's
    /// source is no longer imported.
    /// </summary>
    private static string ChoiceKey(ShotWorkflowSession session, WorkflowShot shot) => shot.Source + "|" + session.Sources.Single(item => item.Info.Path.Equals(shot.Source, StringComparison.OrdinalIgnoreCase)).Hash + "|" + N(shot.Start) + "|" + N(shot.End);
    /// <summary>
    /// Called before Shots is rebuilt. It saves each Keep flag under its ChoiceKey and copies it
    /// onto any manual window whose bounds match within a millisecond.
    /// </summary>
    private static void RememberChoices(ShotWorkflowSession session)
    {
        foreach (var shot in session.Shots)
        {
            session.Choices[ChoiceKey(session, shot)] = shot.Keep;
            foreach (var window in session.ManualWindows.Where(window => window.Source.Equals(shot.Source, StringComparison.OrdinalIgnoreCase) && Math.Abs(window.Start - shot.Start) < .001 && Math.Abs(window.End - shot.End) < .001)) window.Keep = shot.Keep;
        }
    }
    internal static async Task ImportAsync(ShotWorkflowSession session, IEnumerable<string> paths, CancellationToken token)
    {
        // Paths are made absolute, and case-insensitive duplicates within the batch or among
        // existing sources are dropped.
        string[] unique = paths.Select(System.IO.Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(path => !session.Sources.Any(item => item.Info.Path.Equals(path, StringComparison.OrdinalIgnoreCase))).ToArray();
        // If nothing is new, the session returns untouched, so existing detection state survives.
        if (unique.Length == 0) return;
        // The count is checked before any probing; for example 10 existing plus 3 new gives 13,
        // which is rejected.
        int total = unique.Length + session.Sources.Count;
        if (total is < 1 or > 12) throw new IOException("请添加1至12个视频，总时长最多2小时。");
        RememberChoices(session);
        // A new source invalidates the shots, candidates and frozen recipes, because shots must be
        // detected again over the larger set.
        session.Detected = false;
        session.Confirmed = false;
        session.Shots.Clear();
        session.Candidates = new DuplicateReport();
        session.Recipes.Clear();
        session.RecipeKey = "";
        foreach (string path in unique)
        {
            // Files are probed one at a time, so a failure leaves earlier files from this batch
            // added and the state above already cleared.
            VideoInfo info = await new Transcoder().ProbeAsync(path, token);
            if (info.Kind != MediaKind.Video || info.Duration < .5) throw new IOException("请选择至少0.5秒的视频。");
            // The running total includes files added earlier in this loop, and the limit of 7200
            // seconds is two hours.
            if (session.Sources.Sum(item => item.Info.Duration) + info.Duration > 7200) throw new IOException("视频总时长不能超过2小时。");
            // The stored hash later detects changed files and keys choices, work folders and
            // manual windows.
            session.Sources.Add(new MaterialSelectionItem { Info = info, Hash = await ProjectTransport.HashAsync(path, token) });
        }
    }
    internal static async Task ValidateSourcesAsync(ShotWorkflowSession session, CancellationToken token)
    {
        if (session.Sources.Count is < 1 or > 12) throw new IOException("请先添加视频。");
        foreach (var item in session.Sources)
        {
            // A file counts as changed when a fresh probe differs from the stored VideoInfo under
            // its != operator, or when its content hash differs.
            bool changed = await new Transcoder().ProbeAsync(item.Info.Path, token) != item.Info || await ProjectTransport.HashAsync(item.Info.Path, token) != item.Hash;
            if (changed)
            {
                // Clearing these flags forces detection to run again before planning or export can
                // continue.
                session.Detected = false;
                session.Confirmed = false;
                session.Results = null;
                throw new IOException("源视频已变化，请重新添加：" + Path.GetFileName(item.Info.Path));
            }
        }
    }
    internal static async Task DetectAsync(ShotWorkflowSession session, string folder, Action<string> progress, CancellationToken token)
    {
        RememberChoices(session);
        session.Detected = false;
        session.Confirmed = false;
        session.Recipes.Clear();
        session.RecipeKey = "";
        session.Results = null;
        // Choices are saved and stale state is cleared before validation, so a failed check still
        // leaves the session reset.
        await ValidateSourcesAsync(session, token);
        Transcoder engine = new();
        var all = new List<WorkflowShot>();
        foreach (MaterialSelectionItem source in session.Sources)
        {
            // The work folder is named from the first 16 hash characters, so identical content
            // shares a folder.
            string work = Path.Combine(folder, "分镜_" + source.Hash[..16]);
            Directory.CreateDirectory(work);
            // The detector receives the path, the duration and the session threshold. It returns
            // JSON with a completed flag and a shots array of start and end seconds.
            JsonElement result = await AdvancedRuntime.ExecuteAsync(new() { ["action"] = "shot-adaptive", ["video"] = source.Info.Path, ["duration"] = source.Info.Duration, ["threshold"] = session.Threshold }, work, progress, token);
            if (!result.GetProperty("completed").GetBoolean()) throw new IOException("分镜未完整完成。");
            foreach (JsonElement item in result.GetProperty("shots").EnumerateArray())
            {
                // The cap counts shots across all sources together, so the 81st shot throws.
                if (all.Count >= 80) throw new IOException("本轮超过80个镜头，请分批制作。");
                double start = item.GetProperty("start").GetDouble(), end = item.GetProperty("end").GetDouble();
                // A shot is rejected if its bounds are not finite, if it starts before zero, if it
                // ends more than 10 ms past the duration, or if it is shorter than two frames at
                // 60 fps.
                if (!double.IsFinite(start) || !double.IsFinite(end) || start < 0 || end > source.Info.Duration + .01 || end - start < 2.0 / 60) throw new IOException("分镜结果时间范围无效。");
                // New shots default to kept unless a choice was remembered for the same key.
                all.Add(new WorkflowShot { Source = source.Info.Path, Start = start, End = end, Keep = session.Choices.GetValueOrDefault(ChoiceKey(session, new() { Source = source.Info.Path, Start = start, End = end }), true) });
            }
        }
        foreach (var window in session.ManualWindows)
        {
            // A manual window applies only while a source with the same path and hash exists;
            // other windows are skipped silently.
            MaterialSelectionItem? source = session.Sources.SingleOrDefault(item => item.Info.Path.Equals(window.Source, StringComparison.OrdinalIgnoreCase) && item.Hash == window.Hash);
            if (source == null) continue;
            if (window.Start < 0 || window.End > source.Info.Duration + .01 || window.End - window.Start < 34.0 / 1000) throw new IOException("保存的手工合并范围无效。");
            // A shot straddling a window edge by more than 1 ms is split there, and both halves
            // keep its flag. For example, shot 2–10 with window 4–7 becomes 2–4, 4–7 and 7–10.
            foreach (double edge in new[] { window.Start, window.End })
            {
                WorkflowShot? split = all.FirstOrDefault(shot => shot.Source == window.Source && shot.Start < edge - .001 && shot.End > edge + .001);
                if (split == null) continue;
                double oldEnd = split.End;
                split.End = edge;
                all.Add(new WorkflowShot { Source = window.Source, Start = edge, End = oldEnd, Keep = split.Keep });
            }
            // The pieces inside the window (4–7 in the example) are replaced by one shot carrying
            // the window's Keep flag.
            all.RemoveAll(shot => shot.Source == window.Source && shot.Start >= window.Start - .001 && shot.End <= window.End + .001);
            all.Add(new WorkflowShot { Source = window.Source, Start = window.Start, End = window.End, Keep = window.Keep });
        }
        // Shots are ordered by source import order, then by start time.
        all = all.OrderBy(shot => session.Sources.FindIndex(item => item.Info.Path.Equals(shot.Source, StringComparison.OrdinalIgnoreCase))).ThenBy(shot => shot.Start).ToList();
        // Candidates are built on a scratch session that shares Sources, so the real session is
        // untouched if that step fails or is cancelled.
        var pending = new ShotWorkflowSession { Sources = session.Sources, Shots = all };
        await RefreshCandidatesAsync(pending, folder, progress, token);
        // The sources are checked again after the long work, and results are committed only if
        // nothing changed and there was no cancellation.
        await ValidateSourcesAsync(session, token);
        token.ThrowIfCancellationRequested();
        session.Shots = all;
        session.Candidates = pending.Candidates;
        session.Detected = true;
    }
    internal static async Task RefreshCandidatesAsync(ShotWorkflowSession session, string folder, Action<string> progress, CancellationToken token)
    {
        await ValidateSourcesAsync(session, token);
        Transcoder engine = new();
        var previews = new List<VideoInfo>();
        foreach (WorkflowShot shot in session.Shots)
        {
            MaterialSelectionItem source = session.Sources.Single(item => item.Info.Path.Equals(shot.Source, StringComparison.OrdinalIgnoreCase));
            string work = Path.Combine(folder, "镜头预览");
            Directory.CreateDirectory(work);
            // The cache key covers the path, hash and bounds, so files named by it are reused
            // across runs and sessions.
            string key = CreatorProduction.Key((source.Info.Path, source.Hash, shot.Start, shot.End, 2));
            shot.Preview = Path.Combine(work, key + ".mp4");
            shot.Image = Path.Combine(work, key + ".jpg");
            string stamp = Path.Combine(work, key + ".json");
            // A cached preview counts only when all three files exist and the stamp holds the
            // current hashes of the preview and the image.
            bool ready = File.Exists(shot.Preview) && File.Exists(shot.Image) && File.Exists(stamp);
            if (ready)
            {
                // A missing stamp yields the empty fallback, which fails the length check and
                // triggers a re-render.
                string[] saved = await StudioStorage.ReadAsync(stamp, () => Array.Empty<string>());
                ready = saved.Length == 2 && saved[0] == await ProjectTransport.HashAsync(shot.Preview, token) && saved[1] == await ProjectTransport.HashAsync(shot.Image, token);
            }
            if (!ready)
            {
                // Output goes to unique temporary names and is moved into place only after both
                // renders succeed; the finally block removes leftovers.
                string p = Path.Combine(work, Guid.NewGuid().ToString("N") + ".mp4");
                string imageTemp = Path.Combine(work, Guid.NewGuid().ToString("N") + ".jpg");
                try
                {
                    progress("整理镜头预览 · " + Path.GetFileName(shot.Source) + " · " + N(shot.Start) + "秒");
                    // ffmpeg seeks to the shot start and encodes the shot's length without audio.
                    // It fits the frame within 192×192 and rounds each side down to an even size
                    // for libx264.
                    await ProcessRunner.RunAsync(engine.Ffmpeg, new List<string> { "-v", "error", "-nostdin", "-y", "-ss", N(shot.Start), "-i", shot.Source, "-t", N(shot.Seconds), "-vf", "scale=192:192:force_original_aspect_ratio=decrease,scale=trunc(iw/2)*2:trunc(ih/2)*2", "-an", "-c:v", "libx264", "-preset", "ultrafast", "-crf", "24", p }, work, token);
                    // A preview whose length is off by more than 0.15 s means the cut was not
                    // reproduced, so the step stops.
                    if (Math.Abs((await engine.ProbeAsync(p, token)).Duration - shot.Seconds) > .15) throw new IOException("镜头预览时长不符，请重新分镜。");
                    // The thumbnail is one frame from the shot midpoint; for example shot 4–7 is
                    // sampled at 5.5 s.
                    await ProcessRunner.RunAsync(engine.Ffmpeg, new List<string> { "-v", "error", "-nostdin", "-y", "-ss", N((shot.Start + shot.End) / 2), "-i", shot.Source, "-frames:v", "1", "-vf", "scale=240:160:force_original_aspect_ratio=decrease", imageTemp }, work, token);
                    token.ThrowIfCancellationRequested();
                    File.Move(p, shot.Preview, true);
                    File.Move(imageTemp, shot.Image, true);
                    // The stamp is written last, so an interrupted render never leaves a valid
                    // stamp.
                    await JsonStore.SaveAsync(stamp, new[] { await ProjectTransport.HashAsync(shot.Preview, token), await ProjectTransport.HashAsync(shot.Image, token) }, token);
                }
                finally { File.Delete(p); File.Delete(imageTemp); }
            }
            previews.Add(await engine.ProbeAsync(shot.Preview, token));
        }
        progress("检查镜头之间的相近画面");
        DuplicateReport pairs = await ExtensionProduction.DuplicatesAsync(new() { Library = previews }, Path.Combine(folder, "镜头检查"), progress, token);
        // The report must cover every shot, otherwise the candidates are incomplete.
        if (pairs.Checked != session.Shots.Count) throw new IOException("有镜头未完成画面检查，请更新候选。");
        await ValidateSourcesAsync(session, token);
        session.Candidates = pairs;
    }
    internal static void Merge(ShotWorkflowSession session, WorkflowShot first)
    {
        // The partner shot must come from the same source and start within 10 ms of the end of
        // first.
        WorkflowShot? second = session.Shots.FirstOrDefault(shot => shot.Source.Equals(first.Source, StringComparison.OrdinalIgnoreCase) && Math.Abs(shot.Start - first.End) < .01);
        if (second == null) throw new IOException("只可合并同一视频的相邻镜头。");
        first.End = second.End;
        // The merged shot is kept if either part was kept. Clearing the preview paths and
        // candidates requires a refresh before duplicates are shown again.
        first.Keep |= second.Keep;
        first.Preview = "";
        first.Image = "";
        session.Shots.Remove(second);
        session.Candidates = new DuplicateReport();
        session.Confirmed = false;
        session.Recipes.Clear();
        session.RecipeKey = "";
        // Overlapping windows are replaced by one window over the merged range, so the next
        // detection reproduces the merge. For example, merging 2–4 with 4–7 leaves a single window
        // 2–7.
        session.ManualWindows.RemoveAll(window => window.Source == first.Source && window.Start < first.End && window.End > first.Start);
        session.ManualWindows.Add(new() { Source = first.Source, Hash = session.Sources.Single(item => item.Info.Path == first.Source).Hash, Start = first.Start, End = first.End, Keep = first.Keep });
    }
    internal static List<List<WorkflowShot>> Plan(ShotWorkflowSession session)
    {
        if (!session.Detected || !session.Confirmed) throw new IOException("请先完成分镜并确认镜头选择。");
        if (!double.IsFinite(session.Target) || session.Target is < 3 or > 600 || session.Count is < 1 or > 5) throw new IOException("目标时长为3至600秒，版本数量为1至5份。");
        WorkflowShot[] active = session.Shots.Where(shot => shot.Keep).ToArray();
        if (active.Length == 0 || active.Sum(shot => shot.Seconds) < session.Target - .02) throw new IOException("已保留镜头不足以覆盖目标时长，请缩短时长或添加素材。");
        if (active.Any(shot => shot.Seconds < .034 || !double.IsFinite(shot.Start) || !double.IsFinite(shot.End))) throw new IOException("镜头范围无效。");
        var plans = new List<List<WorkflowShot>>();
        // Tracks how many accepted plans use each shot, so later attempts favour shots used less.
        var used = active.ToDictionary(shot => shot.Id, _ => 0);
        var seenPlans = new HashSet<string>(StringComparer.Ordinal);
        // A fixed seed makes the same shots, target and count produce the same plans.
        var random = new Random(session.Seed);
        for (int attempt = 0; attempt < 2000 && plans.Count < session.Count; attempt++)
        {
            WorkflowShot[] shuffled = active.ToArray();
            random.Shuffle(shuffled);
            // OrderBy is stable, so shots used equally keep their shuffled order while less-used
            // shots come first.
            WorkflowShot[] preferred = shuffled.OrderBy(shot => used[shot.Id]).ToArray();
            var story = new List<WorkflowShot>();
            double remaining = session.Target;
            foreach (WorkflowShot shot in preferred)
            {
                // The threshold 0.0323… equals 2/60 minus 0.001, the shortest piece accepted.
                if (remaining < .03233333333333333) break;
                double duration = Math.Min(remaining, shot.Seconds);
                // If taking the whole shot would leave a remainder below two frames, the piece is
                // shortened so that exactly 2/60 s remains. For example, remaining 5 with a 4.98 s
                // shot gives a 4.9667 s piece.
                if (remaining - duration > .001 && remaining - duration < 2.0 / 60) duration = remaining - 2.0 / 60;
                if (duration < .03233333333333333 || duration > shot.Seconds + .001) continue;
                // Each piece starts at its shot's start and is trimmed only at the end.
                story.Add(new WorkflowShot { Id = shot.Id, Source = shot.Source, Start = shot.Start, End = shot.Start + duration });
                remaining -= duration;
            }
            // Attempts that leave more than 20 ms of the target uncovered are discarded.
            if (remaining > .02) continue;
            string planKey = string.Join(';', story.Select(shot => shot.Source + "|" + N(shot.Start) + "|" + N(shot.End)));
            // A plan repeating an earlier sequence of pieces is skipped, so the versions differ.
            if (!seenPlans.Add(planKey)) continue;
            plans.Add(story);
            foreach (var shot in story) used[shot.Id]++;
        }
        if (plans.Count != session.Count) throw new IOException("当前只能组成" + plans.Count + "份不同方案，请减少版本或增加镜头；尚未导出成片。");
        return plans;
    }
    internal static async Task PreparePlanAsync(ShotWorkflowSession session, string folder, CancellationToken token)
    {
        if (!session.Detected || !session.Confirmed) throw new IOException("请先完成分镜并确认镜头选择。");
        await ValidateSourcesAsync(session, token);
        // The key covers the sources and hashes, every shot's id, bounds and Keep flag, the
        // target, the count and the seed.
        string key = CreatorProduction.Key((1, session.Sources.Select(item => (item.Info.Path, item.Hash)), session.Shots.Select(shot => (shot.Id, shot.Source, shot.Start, shot.End, shot.Keep)), session.Target, session.Count, session.Seed));
        if (session.RecipeKey == key && session.Recipes.Count == session.Count)
        {
            // RecipeHash detects edits to the stored recipes since they were frozen.
            if (session.RecipeHash != CreatorProduction.Key(session.Recipes)) throw new IOException("保存的编排已变化，请新建制作任务。");
            foreach (List<WorkflowShot> recipe in session.Recipes)
            {
                // Each recipe must be non-empty, use each shot id once, and sum to within 20 ms of
                // the target.
                if (recipe.Count == 0 || recipe.Select(shot => shot.Id).Distinct().Count() != recipe.Count || Math.Abs(recipe.Sum(shot => shot.Seconds) - session.Target) > .02) throw new IOException("保存的编排长度或镜头编号无效。");
                foreach (WorkflowShot shot in recipe)
                {
                    WorkflowShot? active = session.Shots.SingleOrDefault(item => item.Id == shot.Id && item.Keep && item.Source == shot.Source);
                    // Each piece must lie within 1 ms of the bounds of a kept shot with the same
                    // id and source, and must be at least the minimum piece length.
                    if (active == null || !double.IsFinite(shot.Start) || !double.IsFinite(shot.End) || shot.Start < active.Start - .001 || shot.End > active.End + .001 || shot.Seconds < .03233333333333333) throw new IOException("保存的编排超出了确认镜头范围。");
                }
            }
            return;
        }
        var planned = Plan(session);
        Directory.CreateDirectory(folder);
        // The plan is written to disk before the session adopts it.
        await JsonStore.SaveAsync(Path.Combine(folder, "确认编排.json"), planned, token);
        session.Recipes = planned;
        session.RecipeKey = key;
        session.RecipeHash = CreatorProduction.Key(planned);
        session.Results = null;
    }
    internal static async Task<MontageRun> ExportAsync(ShotWorkflowSession session, CompositionDocument original, string folder, Action<string> progress, CancellationToken token, int previewSide = 0)
    {
        await PreparePlanAsync(session, folder, token);
        // The job folder is derived from the recipe key and the output settings, so an identical
        // export reuses the same folder.
        string identity = CreatorProduction.Key((session.RecipeKey, original.AspectRatio, original.ExportOptions, previewSide));
        string job = Path.Combine(folder, "成片_" + identity);
        Directory.CreateDirectory(job);
        session.OutputFolder = job;
        // An exclusive handle is held for the whole export, so a second concurrent export of the
        // same job fails to open it.
        await using var lease = new FileStream(Path.Combine(job, "任务.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        session.Results = null;
        // The completion record is deleted first, so its presence means the last run finished.
        File.Delete(Path.Combine(job, "完整完成记录.json"));
        await JsonStore.SaveAsync(Path.Combine(job, "原始编辑工程.vwbproject"), original, token);
        await JsonStore.SaveAsync(Path.Combine(job, "冻结方案.json"), session.Recipes, token);
        var sourceProject = new CompositionProject();
        double sourceTime = 0;
        foreach (MaterialSelectionItem item in session.Sources)
        {
            // Sources are laid end to end on the first track; for example a 30 s clip and a 20 s
            // clip start at 0 and 30.
            sourceProject.Tracks[0].Clips.Add(new(Guid.NewGuid(), item.Info.Path, item.Info, sourceTime, 0, item.Info.Duration));
            sourceTime += item.Info.Duration;
        }
        CompositionDocument document = StudioStorage.Document(sourceProject, original.AspectRatio, 0, session.Sources.Select(item => item.Info));
        var results = new List<MontageResult>();
        var options = new MontageOptions { Mode = "批量混剪", Count = session.Count, TargetSeconds = session.Target, OriginalSound = true, Ratio = original.AspectRatio, Seed = session.Seed };
        for (int index = 0; index < session.Recipes.Count; index++)
        {
            // The sources are checked again before each version.
            await ValidateSourcesAsync(session, token);
            // Each piece is mapped by path to its source clip, with Start and End kept in source
            // seconds.
            var shots = session.Recipes[index].Select(shot => new MontageShot { Id = shot.Id.ToString("N"), ClipId = sourceProject.Clips.Single(clip => clip.Source.Equals(shot.Source, StringComparison.OrdinalIgnoreCase)).Id, Start = shot.Start, End = shot.End, Description = "已确认镜头" }).ToList();
            MontageResult result = await MontageProduction.ExportAsync(document, options, shots, "镜头智组 " + (index + 1).ToString("D2"), job, "镜头智组_" + (index + 1).ToString("D2"), progress, token, previewSide, original.ExportOptions);
            string reviewFolder = Path.Combine(job, "复核_" + (index + 1).ToString("D2"));
            Directory.CreateDirectory(reviewFolder);
            File.Copy(result.Video, Path.Combine(reviewFolder, "成品视频.mp4"), true);
            string cover = Path.Combine(reviewFolder, "发布封面.png");
            string coverReceipt = Path.Combine(reviewFolder, "封面校验.json");
            string pendingReceipt = Path.Combine(reviewFolder, "待提交封面.json");
            // An existing cover is reused only when its hash matches the receipt.
            if (File.Exists(cover))
            {
                string savedHash = await StudioStorage.ReadAsync(coverReceipt, () => "");
                // A pending receipt recovers a run that stopped after moving the cover but before
                // writing the final receipt.
                if (savedHash.Length == 0 && File.Exists(pendingReceipt))
                {
                    savedHash = await StudioStorage.ReadAsync(pendingReceipt, () => "");
                    if (savedHash == await ProjectTransport.HashAsync(cover, token))
                    {
                        await JsonStore.SaveAsync(coverReceipt, savedHash, token);
                        File.Delete(pendingReceipt);
                    }
                }
                if (savedHash.Length == 0 || await ProjectTransport.HashAsync(cover, token) != savedHash) throw new IOException("已有复核封面已变化，请新建制作任务。");
            }
            else
            {
                string temp = Path.Combine(reviewFolder, Guid.NewGuid().ToString("N") + ".png");
                try
                {
                    await CompositionRenderer.RenderStillAsync(result.Document.Project, CreationPipeline.PreviewPlan(result.Document.Project, result.Document.AspectRatio, 320), temp, 0, token);
                    string hash = await ProjectTransport.HashAsync(temp, token);
                    // The hash is recorded as pending before the move. The final receipt is
                    // written with CancellationToken.None so a cancellation cannot leave the cover
                    // without one.
                    await JsonStore.SaveAsync(pendingReceipt, hash, token);
                    token.ThrowIfCancellationRequested();
                    File.Move(temp, cover);
                    await JsonStore.SaveAsync(coverReceipt, hash, CancellationToken.None);
                    File.Delete(pendingReceipt);
                }
                finally { File.Delete(temp); }
            }
            // References are the sources plus earlier results of this run, so each version is
            // checked against the ones before it.
            var references = new PublishingOptions { ReferencePaths = session.Sources.Select(item => item.Info.Path).Concat(results.Select(item => item.Video)).Distinct(StringComparer.OrdinalIgnoreCase).ToList() };
            progress("结果复核 · 第" + (index + 1) + "/" + session.Recipes.Count + "份");
            await PublishingSimilarity.CheckAsync(result.Document, references, reviewFolder, progress, token);
            results.Add(result);
        }
        await ValidateSourcesAsync(session, token);
        var run = new MontageRun { Mode = "镜头智组", Folder = job, Results = results };
        // The completion record is written only after every version and a final source check
        // succeed.
        await JsonStore.SaveAsync(Path.Combine(job, "完整完成记录.json"), run, token);
        session.Results = run;
        return run;
    }
}
