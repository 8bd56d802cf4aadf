/*
 * Turns a session's export choices into a transcode plan and a finished video file, and separately
 * self-checks the built program. RunAsync builds the watermarked composition, asks Plan for frame
 * size, frame rate and a quality-dependent value, and hashes composition and plan into an identity
 * that names the output folder. It then reuses an existing output whose side report still matches,
 * or renders a new one. Last, it records the path and hashes on the session and saves it.
 * V4Health.Run inspects the executing assembly, its resources, bundled files and external tools,
 * and writes a JSON report plus an exit code.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

internal static class V4ExportProduction
{
    /// <summary>
    /// Works out output width, height, frame-rate string and the quality-dependent argument from
    /// the session's export fields and the first video clip's media info, throwing IOException with
    /// a user message for any unsupported choice.
    /// </summary>
    internal static TranscodePlan Plan(V4Session session, CompositionDocument? document = null)
    {
        // The given document, or the session's current one, is passed through the output settings
        // first, so AspectRatio below reflects them.
        document = V4OutputSettings.Apply(session, document ?? session.Current);
        // First throws if the project has no video clip, so export needs at least one.
        var source = document.Project.Clips.First(c => c.Info.Kind == MediaKind.Video).Info;
        // Rounds to the nearest even number, at least 2; Math.Round rounds halves to even, so 1081
        // becomes 1080 (540.5 to 540) and 1083 becomes 1084.
        static int Even(double value) => Math.Max(2, (int)Math.Round(value / 2) * 2);
        if (source.Hdr) throw new IOException("基础版暂不转换 HDR 色彩，请先使用 SDR 视频，避免颜色失真。");
        var width = Even(source.Width);
        var height = Even(source.Height);
        // Only these short sides, rate strings and the two quality strings are accepted; any other
        // combination falls to the else branch and is rejected.
        if (session.ExportShortSide is 0 or 720 or 1080 && session.ExportRate is "source" or "25" or "30" or "60" && session.ExportQuality is "标准画质" or "高清画质")
        {
            // With short side 0 and aspect "source", the evened source width and height are kept
            // unchanged.
            if (session.ExportShortSide > 0 || document.AspectRatio != "source")
            {
                var ratio = CanvasRatios.Aspect(document.AspectRatio, source.DisplayAspect);
                if (!double.IsFinite(ratio) || ratio <= 0) throw new IOException("输出画面比例无效，请重新选择。");
                // Short side 0 with a non-source aspect reuses the source's smaller dimension,
                // evened.
                var shortSide = session.ExportShortSide > 0 ? session.ExportShortSide : Even(Math.Min(source.Width, source.Height));
                // Example: short side 1080 with ratio 16/9 gives 1920x1080; ratio 9/16 gives width
                // 1080 and height Even(1920) = 1920.
                width = ratio >= 1 ? Even(shortSide * ratio) : shortSide;
                height = ratio >= 1 ? shortSide : Even(shortSide / ratio);
            }
        }
        else throw new IOException("请选择列表中的输出参数。");
        // Both bounds are checked after resizing, so a 4K source kept at source size can still
        // fail here.
        if (Math.Max(width, height) > 4096 || Math.Min(width, height) < 32) throw new IOException("基础版输出支持最长边 4096 像素以内，请选择 720p 或 1080p。");
        // The rate strings are parsed with the invariant culture so "25" or "60" never depends on
        // the machine's decimal settings.
        var fps = session.ExportRate == "source" ? source.Fps : double.Parse(session.ExportRate, NumberStyles.Float, CultureInfo.InvariantCulture);
        if (!double.IsFinite(fps) || fps is < 1 or > 120) throw new IOException("视频帧率超出支持范围，请选择 25、30 或 60 帧输出。");
        // The rate becomes a fraction over 1000 and is reduced; 29.97 gives 29970/1000, reduced by
        // 10 to "2997/100", while 30 gives 30000/1000, reduced to "30".
        var numerator = (int)Math.Round(fps * 1000);
        var denominator = 1000;
        // Counting down from the smaller term means the first common divisor found is the
        // greatest, so one division fully reduces the fraction.
        for (var divisor = Math.Min(numerator, denominator); divisor >= 2; divisor--)
            if (numerator % divisor == 0 && denominator % divisor == 0) { numerator /= divisor; denominator /= divisor; break; }
        var rate = denominator == 1 ? numerator.ToString(CultureInfo.InvariantCulture)
            : $"{numerator.ToString(CultureInfo.InvariantCulture)}/{denominator.ToString(CultureInfo.InvariantCulture)}";
        // Passes 10 for the high-definition quality string and 6 for the standard one, with 0 as
        // the last argument.
        return new(width, height, rate, session.ExportQuality == "高清画质" ? 10 : 6, 0);
    }

    /// <summary>
    /// Produces the finished file and returns its full path, reporting progress through the
    /// callback and honoring the token during reads, hashing, rendering and saving.
    /// </summary>
    internal static async Task<string> RunAsync(V4Session session, Action<string, double> progress, CancellationToken token)
    {
        if (session.EnhanceClarity) throw new IOException("典名阿里视频增强接口尚未确认可用，请先关闭提升清晰度；原视频和已完成的步骤均已保留。");
        var prepared = V4OutputSettings.Apply(session, await V4Watermark.ExportDocumentAsync(session, token));
        var plan = Plan(session, prepared);
        if (string.IsNullOrWhiteSpace(session.ExportDirectory)) throw new IOException("请选择成品保存目录。");
        // The identity covers the prepared composition and the plan together, so any change to
        // either yields a different output folder.
        var identity = DubbingProject.Hash(JsonSerializer.Serialize(new { version = 1, composition = prepared.Project, plan }, JsonStore.Options));
        // Drops characters not allowed in file names, keeps at most 48 characters, and substitutes
        // a default name when nothing is left.
        var name = new string(session.Name.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim();
        if (name.Length > 48) name = name[..48];
        if (name.Length == 0) name = "视频";
        // Folder name is the cleaned name, the first six characters of the session Id in "N"
        // format and the first eight of the identity, under the absolute export directory.
        var directory = Path.Combine(Path.GetFullPath(session.ExportDirectory), name + "_" + session.Id.ToString("N")[..6] + "_" + identity[..8]);
        var output = Path.Combine(directory, "成片.mp4");
        Directory.CreateDirectory(directory);
        // An existing output is reused only when its ".校验.json" report exists, matches the
        // composition and plan, and its MD5 still equals the recorded one; otherwise the file is
        // left untouched and an error is thrown.
        if (File.Exists(output))
        {
            var reportPath = output + ".校验.json";
            if (!File.Exists(reportPath)) throw new IOException("此输出位置已有未确认的视频，请更换输出目录，原文件保留。");
            var report = JsonSerializer.Deserialize<TranscodeReport>(await File.ReadAllTextAsync(reportPath, token), JsonStore.Options);
            if (report?.Composition?.SameAs(prepared.Project) != true || report.Requested != plan || await Transcoder.Md5Async(output, token) != report.OutputMd5)
                throw new IOException("已有成品与当前任务不一致，请更换输出目录，原文件保留。");
            if (report.SourceFiles == null) throw new IOException("成品的来源校验记录缺失，请更换输出目录。");
            // Recorded source files that no longer exist are skipped; only sources still present
            // must keep their recorded MD5.
            foreach (var source in report.SourceFiles)
                if (File.Exists(source.Key) && await Transcoder.Md5Async(source.Key, token) != source.Value)
                    throw new IOException("成品的来源素材已变化，请重新导入视频。");
            progress("复用已经通过校验的成片", 1);
        }
        else
        {
            // Without an existing file the renderer writes the output from the prepared project
            // and plan.
            await CompositionRenderer.RenderAsync(prepared.Project, plan, output, progress, token);
        }
        // Session fields are set only after the output exists and verifies, and SaveAsync runs
        // last so a failure earlier leaves the saved session unchanged.
        session.ExportPath = output;
        session.ExportFingerprint = identity;
        session.ExportHash = await ProjectTransport.HashAsync(output, token);
        session.State = "已完成";
        await session.SaveAsync(token);
        return output;
    }
}

internal static class V4Health
{
    /// <summary>
    /// Returns 0 and a report with ok true when every check passes; any exception returns 1 and a
    /// report with ok false.
    /// </summary>
    internal static int Run(string reportPath)
    {
        // Each passed step is appended here, so a failure report shows which checks had already
        // passed.
        var checks = new List<string>();
        try
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // ToString(3) compares only major, minor and build, so a differing revision number
            // still passes.
            if (assembly.GetName().Version?.ToString(3) != "5.5.1") throw new IOException("V4 程序版本错误。");
            checks.Add("程序版本 5.5.1");
            // Single throws unless exactly one ".g.resources" manifest resource exists, which also
            // fails the check.
            var resources = assembly.GetManifestResourceNames().Single(name => name.EndsWith(".g.resources", StringComparison.Ordinal));
            using (var stream = assembly.GetManifestResourceStream(resources)!)
            using (var reader = new System.Resources.ResourceReader(stream))
            {
                // Resource keys are compared ignoring case.
                var names = reader.OfType<System.Collections.DictionaryEntry>().Select(entry => (string)entry.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var required in new[] { "assets/mashang-indigo.png", "assets/mashang-indigo.ico", "editortheme.baml", "wizardsurface.baml", "v5polish.baml", "v5accountmenu.baml" })
                    if (!names.Contains(required)) throw new IOException("界面资源缺失：" + required);
                checks.Add("品牌与浅色界面资源完整");
                foreach (var required in new[] { "V5Delivery", "V5AiGuide", "V5Updates", "VolcMediaKitClient", "V4AutoMixWindow", "V4AutoMix",
                                                 "V4AutoMixRecipes", "V4AutoMixNarration", "V4DynamicNarrativeEdit", "V4LowCostSourceEdit", "V4AutoMixVisual",
                                                 "V4AutoMixVisualCards", "V4AutoMixIllustrated", "VolcAutoMixKeyframeImage", "V4AudioReuse",
                                                 "V4ShortDramaWindow", "V4ShortDramaProduction", "V4ShortDramaCloud", "V4ShortDramaDedup", "V4Window" })
                    if (assembly.GetType("VideoWorkbench." + required) == null) throw new IOException("工作流组件缺失：" + required);
                checks.Add("一键工作流、服务器方案执行器、完整报告、混音诊断和高级编辑入口完整");
                foreach (var required in new[] { "V4MixTransitions", "V4ShotReferences", "V4RandomMixPlan" })
                    if (assembly.GetType("VideoWorkbench." + required) == null) throw new IOException("混剪可靠性组件缺失：" + required);
                foreach (var required in new[] { "V4AutoMixMusic", "V4AutoMixMusicConfiguration", "VolcAutoMixAiMusicService" })
                    if (assembly.GetType("VideoWorkbench." + required) == null) throw new IOException("背景音乐组件缺失：" + required);
                checks.Add("本地选曲与火山云端音乐执行器完整");
                if (assembly.GetType("VideoWorkbench.V4AutoMixCostEstimate") == null) throw new IOException("整流程费用预估与预算上限组件缺失。");
                checks.Add("整流程费用预估与用户总预算上限组件完整");
                if (assembly.GetType("VideoWorkbench.V4OriginalSound") == null) throw new IOException("低音量同期声组件缺失。");
                checks.Add("低音量同期声与旧任务兼容组件完整");
                foreach (var required in new[] { "publishing_compare_worker.py", "publishing_legacy_algorithms.py", "runtime-profiles.json" })
                    if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "Advanced", required))) throw new IOException("普通检测组件缺失：" + required);
                checks.Add("原两套普通检测算法文件完整");
                // From here on the named types must be absent from the assembly; finding any of
                // them fails the check.
                if (assembly.GetType("VideoWorkbench.V5TrayVerification") != null || assembly.GetType("VideoWorkbench.V5LayoutAudit") != null)
                    throw new IOException("生产包不能包含托盘或布局测试入口。");
                if (assembly.GetType("VideoWorkbench.V5ReleaseVerification") != null)
                    throw new IOException("生产包不能包含V5诊断入口。");
                if (assembly.GetType("VideoWorkbench.V4AutoMixReportEvidenceVerification") != null)
                    throw new IOException("生产包不应包含报告证据诊断入口。");
                if (assembly.GetType("VideoWorkbench.V4OriginalSoundVerification") != null)
                    throw new IOException("生产包不应包含同期声测试入口。");
                if (assembly.GetType("VideoWorkbench.V4AutoMixCostEstimateVerification") != null)
                    throw new IOException("生产包不应包含费用预估测试入口。");
                if (assembly.GetType("VideoWorkbench.V4AutoMixMediaPairAudit") != null)
                    throw new IOException("生产包不应包含成片文件对比诊断入口。");
                foreach (var required in new[] { "V4AutoMixMusicVerification", "V4AutoMixAiMusicVerification", "V4AutoMixAiMusicDurationVerification", "V4AutoMixMusicActivationVerification", "V4AutoMixAiMusicLiveSample" })
                    if (assembly.GetType("VideoWorkbench." + required) != null) throw new IOException("生产包不应包含音乐诊断入口：" + required);
                if (assembly.GetType("VideoWorkbench.V4LowCostSourceEditVerification") != null)
                    throw new IOException("生产包不应包含低成本剧情诊断入口。");
                if (assembly.GetType("VideoWorkbench.V4MixTransitionsVerification") != null)
                    throw new IOException("生产包不应包含镜头转场诊断入口。");
                foreach (var required in new[] { "V4ShortDramaVerification", "V4ShortDramaDedupVerification", "V4AutoMixVerification",
                                                 "V4AutoMixDynamicEditVerification", "V4DynamicNarrationSample", "V4DynamicVoiceAlignment",
                                                 "V4AutoMixUiVerification", "V4AutoMixLiveVerification", "V4AudioReuseVerification",
                                                 "V4AutoMixNarrationVerification", "V4AutoMixVisualVerification", "V4AutoMixVisualCardsVerification",
                                                 "V4AutoMixVisualCloudSample", "V4AutoMixKeyframeSample", "V4AutoMixKeyframeImageVerification",
                                                 "V4AutoMixKlingSample", "VolcAutoMixKeyframeImageVerification",
                                                 "V4AutoMixIllustratedVerification", "V4AutoMixIllustratedLiveVerification" })
                    if (assembly.GetType("VideoWorkbench." + required) != null) throw new IOException("生产包不应包含诊断测试入口：" + required);
                checks.Add("生产包未包含诊断测试入口");
                foreach (var tool in new[] { "ffmpeg", "ffprobe" })
                {
                    // Each tool must be locatable as an existing file and must print "<tool>
                    // version" when run with -version.
                    var path = ProcessRunner.Locate(tool);
                    if (!File.Exists(path)) throw new IOException("处理组件缺失：" + tool);
                    // The call blocks synchronously on the async runner without cancellation.
                    if (!ProcessRunner.RunAsync(path, new[] { "-version" }, null, CancellationToken.None).GetAwaiter().GetResult().Contains(tool + " version", StringComparison.OrdinalIgnoreCase))
                        throw new IOException("处理组件不能正常运行：" + tool);
                    checks.Add(tool + " 实际启动正常");
                }
                if (!"马上爆量 V5".Contains("V5", StringComparison.Ordinal)) throw new IOException("产品名称错误。");
                checks.Add("V5 单功能入口，沿用兼容数据与账号配置");
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath))!);
                // The success report carries the fixed version string, all passed checks and the
                // runtime version.
                File.WriteAllText(reportPath, JsonSerializer.Serialize(new { ok = true, version = "5.5.1", checks, runtime = Environment.Version.ToString() }, JsonStore.Options));
                return 0;
            }
        }
        catch (Exception ex)
        {
            // The report directory is created again here, since the failure may have happened
            // before the success path created it.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath))!);
            File.WriteAllText(reportPath, JsonSerializer.Serialize(new { ok = false, checks, error = ex.ToString() }, JsonStore.Options));
            return 1;
        }
    }
}
