/*
 * Reviews a composition project for export problems and checks stored reuse-avoidance sessions.
 * CheckAsync first runs fast checks: project validation, re-probing each distinct source, gaps in
 * visible picture, sound running past the last picture, the cover, and caption overflow measured
 * with WPF text layout. A full check runs only when requested and no "需修复" issue was found. It
 * renders the project to a hash-named MP4 in folder and scans that file with ffmpeg black and
 * silence detection. Results are saved to a JSON file in folder and returned sorted by time.
 * ReuseAvoidSession.Validate rejects sessions whose counts, ranges or candidate keys do not agree.
 */
using System.Security.Cryptography;
using System.IO;

namespace VideoWorkbench;

/// <summary>
/// Level is "需修复" for problems that must be fixed or "提醒" for reminders. At and Seconds are the
/// timeline start and length in seconds.
/// </summary>
internal sealed record QualityIssue(string Level, string Name, double At, double Seconds, string Reason);

internal static class QualityReview
{
    internal static async Task<List<QualityIssue>> CheckAsync(CompositionProject project, string ratio, string folder, bool full,
        Action<string> progress, CancellationToken token)
    {
        var issues = new List<QualityIssue>(); Directory.CreateDirectory(folder);
        // A validation failure returns at once with this one issue, so no other check runs and no
        // JSON result is written.
        try { project.Validate(false); } catch (Exception error) { issues.Add(new("需修复", "项目内容", 0, 0, error.Message)); return issues; }
        // Each source path is probed once, compared case-insensitively, and any issue is placed at
        // the first clip that uses it.
        foreach (var clip in project.Clips.DistinctBy(c => c.Source, StringComparer.OrdinalIgnoreCase))
        {
            token.ThrowIfCancellationRequested(); progress("检查素材 · " + Path.GetFileName(clip.Source));
            // A probe result that differs from the stored Info marks the source as changed.
            // Cancellation is rethrown to stop the whole check, and any other failure is reported
            // as unreadable.
            try { if (await new Transcoder().ProbeAsync(clip.Source, token) != clip.Info) issues.Add(new("需修复", "素材有变化", clip.At, clip.Duration, "请重新导入这份素材：" + Path.GetFileName(clip.Source))); }
            catch (OperationCanceledException) { throw; }
            catch { issues.Add(new("需修复", "素材无法读取", clip.At, clip.Duration, "请找回或重新导入：" + Path.GetFileName(clip.Source))); }
        }
        // Only clips that can be seen count as picture. Ordering by start lets one sweep find the
        // holes.
        var video = project.Tracks.Where(t => t.Visible && !t.AudioOnly).SelectMany(t => t.Clips)
            .Where(c => c.Opacity > .01 && c.Info.Kind != MediaKind.Audio).OrderBy(c => c.At).ToArray();
        // Cursor is the furthest picture end seen so far, so overlapping clips never create a
        // false gap. Gaps of 0.1 s or less are ignored, so clips at 0–5 and 6–8 give a gap at 5
        // lasting 1 s.
        double cursor = 0;
        foreach (var clip in video)
        {
            if (clip.At > cursor + .1) issues.Add(new("需修复", "画面空缺", cursor, clip.At - cursor, "这里没有可见画面，请补充画面或移除空白。"));
            cursor = Math.Max(cursor, clip.TimelineEnd);
        }
        // With no visible clips, cursor stays 0 and the whole duration is reported.
        if (project.Duration > cursor + .1) issues.Add(new("需修复", "声音超出画面", cursor, project.Duration - cursor, "结尾有声音但没有画面，请延长画面或调整声音。"));
        if (project.Cover == null) issues.Add(new("提醒", "未设置封面", 0, 0, "可在“修改封面”制作封面。"));
        else if (!File.Exists(project.Cover.File)) issues.Add(new("需修复", "封面丢失", 0, 0, "请重新制作或找回封面。"));
        // scaleY is the frame height when the width is normalised to 1080: 1920 for a 9:16 plan
        // and 607.5 for 16:9.
        var plan = CreationPipeline.PreviewPlan(project, ratio, 360); double scaleY = 1080.0 * plan.Height / plan.Width;
        if (project.Captions.Visible) foreach (var cue in CaptionTiming.Project(project))
        {
            if (cue.Start < -.001 || cue.End > project.Duration + .05)
                issues.Add(new("需修复", "字幕超出画面", Math.Max(0, cue.Start), cue.End - cue.Start, "请调整这句字幕的起止时间。"));
            var text = project.Captions.Style == "speaker" && cue.Cue.Speaker.Length > 0 ? cue.Cue.Speaker + "：" + cue.Cue.Text : cue.Cue.Text;
            // Example: size 48 in a 16:9 frame gives 48 × 0.6 = 28.8. A 90-character line shrinks
            // that to 19.2, which is raised to the floor of 24.
            double size = project.Captions.Size * Math.Clamp(scaleY / 1080, .6, 1); if (text.Length > 60) size = Math.Max(24, size * 60.0 / text.Length);
            // MaxTextWidth makes the text wrap, so Height counts every wrapped line.
            var measured = new System.Windows.Media.FormattedText(text, System.Globalization.CultureInfo.GetCultureInfo("zh-CN"),
                System.Windows.FlowDirection.LeftToRight, new System.Windows.Media.Typeface(project.Captions.Font), size,
                System.Windows.Media.Brushes.White, 1) { MaxTextWidth = 980 };
            // Top captions sit 45 units down, and others use the Bottom margin capped at 35% of
            // the frame height. Text fails when it reaches within 20 units of the frame's bottom.
            double top = cue.Cue.Placement == "top" ? 45 : Math.Min(project.Captions.Bottom, scaleY * .35);
            if (measured.Height + top > scaleY - 20)
                issues.Add(new("需修复", "字幕显示不全", cue.Start, cue.End - cue.Start, "请缩短字幕、减小字号或调整位置。"));
        }
        if (full && !issues.Any(i => i.Level == "需修复"))
        {
            // Longer projects raise an exception instead of adding an issue.
            if (project.Duration > 600) throw new IOException("完整检查单次支持10分钟，请分段检查。快速检查不限制时长。");
            // The file name comes from the serialized project and ratio, so an unchanged project
            // reuses its earlier render.
            string hash = DubbingProject.Hash(System.Text.Json.JsonSerializer.Serialize(new { project, ratio }, JsonStore.Options));
            string output = Path.Combine(folder, hash + ".mp4");
            if (!File.Exists(output)) await CompositionRenderer.RenderAsync(project, plan, output, (s, _) => progress("检查准备 · " + s), token);
            progress("检查黑屏与静音"); var messages = new List<string>();
            // ffmpeg decodes to a null output and logs black spans of at least 0.5 s and silence
            // below -45 dB lasting at least 2 s. Each output line is kept.
            await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-hide_banner", "-nostdin", "-i", output, "-vf",
                "blackdetect=d=0.5:pix_th=0.03:pic_th=0.98", "-af", "silencedetect=noise=-45dB:d=2", "-f", "null", "-"], null, token,
                line => messages.Add(line));
            // A silence_start opens a span until the next silence_end closes it.
            double? silentStart = null;
            foreach (var line in messages)
            {
                var b = System.Text.RegularExpressions.Regex.Match(line, @"black_start:([\d.]+) black_end:([\d.]+) black_duration:([\d.]+)");
                if (b.Success) issues.Add(new("提醒", "连续黑屏", double.Parse(b.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                    double.Parse(b.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture), "请试听检查，确认是否为有意安排的转场。"));
                var start = System.Text.RegularExpressions.Regex.Match(line, @"silence_start: ([\d.]+)");
                if (start.Success) silentStart = double.Parse(start.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                var end = System.Text.RegularExpressions.Regex.Match(line, @"silence_end: ([\d.]+)");
                // A silence_end with no open start is ignored.
                if (end.Success && silentStart is { } s)
                {
                    double e = double.Parse(end.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                    issues.Add(new("提醒", "较长静音", s, e - s, "这里连续静音超过2秒，请确认是否需要补充声音。")); silentStart = null;
                }
            }
            // A span still open after the last line runs to the project end.
            if (silentStart is { } tailStart) issues.Add(new("提醒", "结尾静音", tailStart, project.Duration - tailStart, "请确认结尾静音是否符合预期。"));
        }
        // Issues are saved in the order found, while the returned list is sorted by At.
        await JsonStore.SaveAsync(Path.Combine(folder, "检查结果.json"), issues, token);
        return issues.OrderBy(i => i.At).ToList();
    }
}

internal sealed record ReuseSource(VideoInfo Info, string Sha256);
internal sealed record ReuseExclusion(string Source, string SourceHash, double Start, double End,
    string Evidence, string ReferenceHash);
internal sealed class ReuseCandidate
{
    public string Id { get; set; } = "";
    public ReuseSource? Source { get; set; }
    public ReuseSource? Reference { get; set; }
    public MediaComparisonRange? Range { get; set; }
    public Guid JobId { get; set; }
    public string PairFolder { get; set; } = "";
    public bool? Avoid { get; set; }
}
internal sealed class ReuseAvoidSession
{
    public int Version { get; set; } = 1;
    public List<ReuseSource> Sources { get; set; } = [];
    public List<ReuseSource> References { get; set; } = [];
    public List<ReuseCandidate> Candidates { get; set; } = [];
    public List<string> CompletedPairs { get; set; } = [];
    public string MixFolder { get; set; } = "";
    /// <summary>
    /// Limits are at most 30 sources, 10 references, 100 source-reference products, 2400 candidates
    /// and 100 completed pairs. Candidate Ids must also be unique.
    /// </summary>
    public void Validate()
    {
        if (Version != 1 || Sources == null || References == null || Candidates == null || CompletedPairs == null ||
            Sources.Count > 30 || References.Count > 10 || Sources.Count * References.Count > 100 || Candidates.Count > 2400 ||
            CompletedPairs.Count > 100 || Candidates.Select(c => c.Id).Distinct().Count() != Candidates.Count)
            throw new IOException("复用避让记录不完整；每批最多30份素材、10份参考及100组比较。");
        foreach (var source in Sources.Concat(References)) ReuseAvoid.ValidateSource(source);
        foreach (var candidate in Candidates) {
            ReuseAvoid.ValidateSource(candidate.Source); ReuseAvoid.ValidateSource(candidate.Reference);
            var range = candidate.Range;
            // Ranges must be finite, non-empty and start at zero or later. Each end may exceed its
            // file's duration by up to 0.1 s.
            if (candidate.Id.Length != 64 || candidate.JobId == Guid.Empty || string.IsNullOrWhiteSpace(candidate.PairFolder)
                || range == null || new[] { range.FirstStart, range.FirstEnd, range.SecondStart, range.SecondEnd, range.Similarity }.Any(v => !double.IsFinite(v))
                || range.FirstStart < 0 || range.FirstEnd <= range.FirstStart || range.FirstEnd > candidate.Source!.Info.Duration + .1
                || range.SecondStart < 0 || range.SecondEnd <= range.SecondStart || range.SecondEnd > candidate.Reference!.Info.Duration + .1)
                throw new IOException("共同片段记录超出素材范围，请找回原任务。");
            // Contains on these records compares by value. The Id must match a key recomputed from
            // the source, reference and range, so an edited range is rejected.
            if (!Sources.Contains(candidate.Source!) || !References.Contains(candidate.Reference!)
                || candidate.Id != ReuseAvoid.CandidateKey(candidate.Source!, candidate.Reference!, range))
                throw new IOException("共同片段证据与来源不一致，请恢复原任务。");
        }
    }
}
