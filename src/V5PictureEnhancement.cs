/*
 * Builds styled caption text and checks a finished cut for picture problems. V5PictureCaptions
 * escapes caption text, wraps it and colours one money or promise phrase using subtitle override
 * tags. Its font-size formula is reused to estimate caption width. V5PictureQuality scans the
 * candidate video with ffmpeg, writes a JSON report whose file hash is kept on the job, and
 * rejects a stored report once the candidate or the picture options no longer match. AddReport
 * copies the review items into the mix report.
 */
namespace VideoWorkbench;

internal static class V5PictureCaptions
{
    /// <summary>
    /// Scales with the shorter side and never goes below 18. For example, 1920×1080 gives
    /// round(64.8)=65 for English and round(46.44)=46 otherwise, while 300×300 gives 13 and is
    /// raised to 18.
    /// </summary>
    internal static double FontSize(bool english, double width, double height) => Math.Max(18, Math.Round(Math.Min(width, height) * (english ? .06 : .043)));
    internal static string Text(string original, bool emphasize, bool wrap = true, bool english = false)
    {
        // Backslashes and braces become full-width lookalikes so caption text cannot open override
        // tags or forced breaks, and raw line breaks become spaces.
        var text = original.Replace("\\", "＼", StringComparison.Ordinal)
            .Replace("{", "（", StringComparison.Ordinal).Replace("}", "）", StringComparison.Ordinal).Replace('\r', ' ').Replace('\n', ' ');
        if (english)
        {
            var display = wrap ? V5ContentLanguage.WrapEnglish(text) : text;
            // The replacement count of 1 means only the first dollar amount or promise word is
            // coloured, then white is restored.
            return emphasize ? new System.Text.RegularExpressions.Regex(@"\$[\d,.]+|\b(?:promise|promised|guarantee|guaranteed)\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1))
                .Replace(display, match => @"{\c&H82DDFF&}" + match.Value + @"{\c&HFFFFFF&}", 1) : display;
        }
        if (!emphasize) return wrap ? Wrap(text) : text;
        // Only the first digit-or-numeral amount with a currency unit, or a promise word, is
        // highlighted.
        var match = System.Text.RegularExpressions.Regex.Match(text, @"(?:[0-9零一二三四五六七八九十百千万亿两]+(?:\.[0-9]+)?(?:元|万|亿|块)|保证|答应|承诺)",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        if (!match.Success) return wrap ? Wrap(text) : text;
        var result = string.Empty;
        for (var i = 0; i < text.Length; i++)
        {
            // Every 14 characters a break is inserted and the colour is reset to white first. If
            // the break lands inside the match, the highlight is reopened. Example: a match at
            // index 12 of length 3 is split at i=14, so index 14 is still coloured, and the colour
            // closes after it because 14+1 equals 12+3.
            if (wrap && i > 0 && i % 14 == 0) result += @"{\c&HFFFFFF&}\N" + (i > match.Index && i < match.Index + match.Length ? @"{\c&H82DDFF&}" : "");
            if (i == match.Index) result += @"{\c&H82DDFF&}";
            result += text[i];
            if (i + 1 == match.Index + match.Length) result += @"{\c&HFFFFFF&}";
        }
        return result;
    }
    /// <summary>
    /// Breaks only once, after the 14th character.
    /// </summary>
    private static string Wrap(string text) => text.Length <= 14 ? text : text[..14] + @"\N" + text[14..];
}

/// <summary>Opt-in frame/caption validation.</summary>
internal sealed class V5PictureQualityResult { public int Revision { get; set; } = 1; public string CandidateHash { get; set; } = ""; public string OptionsHash { get; set; } = ""; public int BlackSegments { get; set; } public int FreezeSegments { get; set; } public int ExposureJumps { get; set; } public string Path { get; set; } = ""; public string Hash { get; set; } = ""; public List<string> Review { get; set; } = new(); }
internal static class V5PictureQuality
{
    /// <summary>
    /// A stored report counts only when its revision, candidate hash and options hash match and the
    /// JSON file still hashes to the saved value. Any mismatch throws instead of silently
    /// re-running.
    /// </summary>
    internal static async Task ValidateAsync(V4AutoMixJob job, CancellationToken token)
    {
        var result = job.PictureQuality;
        if (result == null) return;
        if (result.Revision != 1 || result.CandidateHash != job.CandidateHash || result.OptionsHash != V5MixEnhancements.Hash(job.Options.Enhancements?.Picture)
            || !File.Exists(result.Path) || await ProjectTransport.HashAsync(result.Path, token) != result.Hash)
            throw new IOException("画面质量报告和当前成片或设置不一致。");
    }
    internal static async Task PrepareAsync(V4AutoMixJob job, Action<string> progress, CancellationToken token)
    {
        if (job.Options.Enhancements?.Picture?.QualityChecks != true) return;
        if (job.PictureQuality != null) { await ValidateAsync(job, token); return; }
        progress("检查完整成片：黑场、疑似停帧、镜头内曝光跳变和字幕可读性");
        var result = await AnalyzeAsync(job.CandidatePath, job.CandidateHash, job.Session, job.Delivery?.Captions ?? new(), job.Options.Enhancements.Picture, token);
        var directory = Path.Combine(job.Session.Folder, "画面质量"); Directory.CreateDirectory(directory);
        // The file is named by the first 24 characters of the candidate hash, so a new candidate
        // gets a new report file. Path and Hash are left out of the JSON because Hash is taken
        // from the written file.
        result.Path = Path.Combine(directory, job.CandidateHash[..24] + ".json");
        var json = System.Text.Json.JsonSerializer.Serialize(new { result.Revision, result.CandidateHash, result.OptionsHash, result.BlackSegments, result.FreezeSegments, result.ExposureJumps, result.Review,
            note = "规则检测只提出待回看位置；不是平台判重概率，不是审片质量通过证明。" }, JsonStore.Options);
        await File.WriteAllTextAsync(result.Path, json, token); result.Hash = await ProjectTransport.HashAsync(result.Path, token);
        job.PictureQuality = result;
    }
    internal static async Task<V5PictureQualityResult> AnalyzeAsync(string path, string hash, V4ShortDramaSession session,
        IReadOnlyList<V5CaptionLine> captions, V5PictureOptions options, CancellationToken token)
    {
        var result = new V5PictureQualityResult { CandidateHash = hash, OptionsHash = V5MixEnhancements.Hash(options) };
        var transcoder = new Transcoder(); var info = await transcoder.ProbeAsync(path, token);
        if (await ProjectTransport.HashAsync(path, token) != hash) throw new IOException("质量检查前成片已变化。");
        var events = new List<string>(); var gate = new object();
        // The chain downsizes to 160 pixels wide and runs black and freeze detection on every
        // frame. It then samples two frames per second and prints each sample's average luma to
        // stdout. Detector lines arrive through the callback, are capped at 300 and are guarded by
        // the lock.
        var run = await ProcessRunner.RunAsync(transcoder.Ffmpeg, new[] { "-v", "info", "-nostdin", "-threads", "2", "-i", path, "-map", "0:v:0", "-an",
            "-vf", "scale=160:-2,blackdetect=d=0.35:pix_th=0.05:pic_th=0.985,freezedetect=n=-55dB:d=1,fps=2,signalstats,metadata=mode=print:key=lavfi.signalstats.YAVG:file=-",
            "-f", "null", "-" }, null, token, line =>
            { if (line.Contains("black_start:", StringComparison.Ordinal) || line.Contains("freeze_start:", StringComparison.Ordinal)) lock (gate) if (events.Count < 300) events.Add(line); });
        foreach (var line in events)
        {
            var black = line.Contains("black_start:", StringComparison.Ordinal);
            if (black) result.BlackSegments++; else result.FreezeSegments++;
            var match = System.Text.RegularExpressions.Regex.Match(line, black ? @"black_start:([\d.]+)" : @"freeze_start:\s*([\d.]+)", System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
            result.Review.Add($"{(black ? "疑似黑场" : "疑似静帧（可能是剧情停顿）")}{(match.Success ? " · " + match.Groups[1].Value + "秒" : " · 请回看完整成片")}");
        }
        var times = new List<(double time, double level)>(); var current = 0d;
        // Each pts_time line sets the current time, and the following YAVG line is stored against
        // it, normalised from 0–255 to 0–1.
        foreach (var line in run.Split('\n'))
        {
            var time = System.Text.RegularExpressions.Regex.Match(line, @"pts_time:([\d.]+)", System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
            if (time.Success) current = double.Parse(time.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            if (line.StartsWith("lavfi.signalstats.YAVG=", StringComparison.Ordinal) && double.TryParse(line[23..], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var level)) times.Add((current, level / 255));
        }
        var mixed = new List<double>(); var offset = 0d;
        // Cut points are the running sums of shot lengths in plan order. Shots of 3 s and 2.5 s
        // give cuts at 3 and 5.5. Single throws if a planned id has no shot or more than one.
        foreach (var id in session.Plan) { offset += session.Shots.Single(value => value.Id == id).Seconds; mixed.Add(offset); }
        // A luma change above 0.27 between neighbouring samples counts only when no cut lies
        // within the pair widened by 0.12 s. Samples at 2.5 s (0.2) and 3.0 s (0.6) differ by 0.4,
        // but the cut at 3 lies in [2.38, 3.12], so nothing is counted.
        for (var i = 1; i < times.Count; i++) if (Math.Abs(times[i].level - times[i - 1].level) > .27
            && !mixed.Any(value => value >= times[i - 1].time - .12 && value <= times[i].time + .12))
        { result.ExposureJumps++; if (result.Review.Count < 100) result.Review.Add($"镜头内亮度变化较大 · {times[i].time:0.##}秒，需判断灯光或闪光是否合理。"); }
        var expected = CanvasRatios.Aspect(session.OutputAspect, session.Sources.FirstOrDefault()?.Info.DisplayAspect ?? info.DisplayAspect);
        // Flags a relative aspect difference above 1.5%.
        if (Math.Abs(info.DisplayAspect - expected) / expected > .015) result.Review.Add("输出画布与选择比例不同，需检查是否拉伸或尺寸异常。");
        // Too short means under 0.55 s. Too fast means over 4.5 words per second for English or 9
        // characters per second otherwise. The 0.01 floor stops division by zero.
        var tiny = captions.Count(value => value.End - value.Start < .55 || (V5ContentLanguage.English(session)
            ? System.Text.RegularExpressions.Regex.Matches(value.Text, @"\b[A-Za-z]+\b").Count / Math.Max(.01, value.End - value.Start) > 4.5
            : value.Text.Length / Math.Max(.01, value.End - value.Start) > 9));
        // Estimated width is the longest wrapped English line × 0.58 × font size, or the full text
        // length × font size otherwise. At 1080 wide the non-English font is 46, so 22 characters
        // give 1012 px, which exceeds 972 and is flagged.
        var risky = captions.Count(value => (V5ContentLanguage.English(session)
            ? V5ContentLanguage.WrapEnglish(value.Text).Split(@"\N").Max(line => line.Length) * .58 : value.Text.Length)
            * V5PictureCaptions.FontSize(V5ContentLanguage.English(session), info.Width, info.Height) > info.Width * .9);
        if (tiny > 0) result.Review.Add(V5ContentLanguage.English(session) ? $"{tiny}条英文字幕停留偏短或语速超过每秒4.5词，请试听校对。" : $"{tiny}条新字幕停留偏短或语速超过每秒9字，请试听校对。");
        if (risky > 0) result.Review.Add($"{risky}条新字幕可能过宽，请核对换行。");
        if (captions.Count > 0 && session.Editorial?.Options.SafeFraming != true) result.Review.Add("未启用独立字幕带；仅靠抽样位置不能保证字幕全程避开人物和动作。");
        if (session.Editorial?.PictureSamples?.Any(value => value.Detail < .012) == true)
            result.Review.Add("部分原片抽样细节偏少；可能为虚焦、暗景或纯色背景，不据此自动判为模糊或付费修复。");
        // A second hash check means the counts describe the same bytes that were hashed at the
        // start.
        if (await ProjectTransport.HashAsync(path, token) != hash) throw new IOException("质量检查期间成片已变化。");
        return result;
    }
    internal static void AddReport(V4AutoMixJob job, V4AutoMixReport report)
    {
        if (job.PictureQuality == null) return;
        // One summary finding carries the counts and the report path, and each review item is then
        // repeated as a warning.
        report.Findings.Add(new V4AutoMixFinding { Dimension = "画面质量检查", Status = job.PictureQuality.Review.Count == 0 ? "规则检查未发现提示项" : $"{job.PictureQuality.Review.Count}项需回看",
            Evidence = $"全片低分辨率扫描：疑似黑场{job.PictureQuality.BlackSegments}段、停帧{job.PictureQuality.FreezeSegments}段、镜头内曝光跳变{job.PictureQuality.ExposureJumps}处；检查输出比例和新字幕宽度/停留时长。详细记录：{job.PictureQuality.Path}",
            Suggestion = "疑似问题不等于画面错误；剧情停顿、黑场和灯光变化需人工判断。没有提示不等于效果验收通过。" });
        report.Warnings.AddRange(job.PictureQuality.Review);
        if (job.Options.Delivery?.EraseOriginalSubtitles == true)
            report.Warnings.Add("原字幕擦除区域需回看：规则扫描不能可靠判断背景重建、衣服或道具是否误擦。");
    }
}

/// <summary>
/// Holds one shot's restoration: the shot id, its start and end, the input file with its hash, and
/// the result, which has no default and must be assigned before it is read.
/// </summary>
internal sealed class V5RestoredShot
{
    public Guid ShotId { get; set; }
    public double Start { get; set; }
    public double End { get; set; }
    public string Input { get; set; } = "";
    public string InputHash { get; set; } = "";
    public VolcMediaKitResult Result { get; set; } = null!;
}
