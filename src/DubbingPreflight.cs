/*
 * Runs checks before dubbing is synthesized. CheckMaterialAsync validates the project and its
 * media. Cached decides whether a sentence's existing audio can be reused. EstimateSeconds and
 * PlannedSeconds lay sentences on a timeline, where PlaceAfterQuotes pushes them past quote
 * ranges. CheckDuration and CharacterBudget compare that timeline or a text allowance with the
 * picture length.
 */
namespace VideoWorkbench;
using System.IO;
using System.Text.RegularExpressions;

internal static class DubbingPreflight
{
    internal static async Task CheckMaterialAsync(DubbingProject project, bool recognitionNeeded, CancellationToken token)
    {
        project.Validate();
        // The duration and audio checks fail fast with ArgumentException before any file is
        // probed.
        if (!project.Original.Tracks.Any(t => t.Visible && !t.AudioOnly && t.Clips.Count > 0)) throw new ArgumentException("素材检查未通过：没有可见的视频或图片画面，请先加入画面素材。");
        if (project.Original.Duration < 1) throw new ArgumentException("素材检查未通过：画面不足1秒，无法安排完整配音，请先延长画面。");
        if (recognitionNeeded && !project.Original.Tracks.Any(t => !t.Muted && t.Volume > 0 && t.Clips.Any(c => !c.Muted && c.Volume > 0 && c.Info.AudioTracks > 0))) throw new ArgumentException("素材检查未通过：没有可识别的声音轨道。请取消原轨道静音，或在自定义模式提供文案并关闭30%文案检查。");
        Transcoder engine = new();
        // Each source path is probed once, compared case-insensitively. A probe result that
        // differs from the stored info counts as a changed or missing file.
        foreach (VideoInfo info in project.Original.Clips.Select(c => c.Info).DistinctBy(i => i.Path, StringComparer.OrdinalIgnoreCase))
            if (await engine.ProbeAsync(info.Path, token) != info) throw new IOException("素材检查未通过：文件已变化或丢失，请重新导入“" + Path.GetFileName(info.Path) + "”。");
    }
    /// <summary>
    /// Audio is reusable only if its text, fingerprint and file are all still current and the
    /// duration is finite and at least 0.034 s.
    /// </summary>
    internal static bool Cached(DubbingProject project, DubbingSentence sentence) => sentence.State == "已生成" && sentence.GeneratedText == sentence.Text && sentence.Fingerprint == DubbingProduction.Fingerprint(project, sentence) && File.Exists(sentence.AudioFile) && double.IsFinite(sentence.Duration) && sentence.Duration >= .034;
    internal static double EstimateSeconds(string text, double speed)
    {
        // Counts kana, CJK ideographs and Hangul at 4 per second, English words at 2.5 and digits
        // at 3, then divides by speed. At speed 1, "你好 world 42" gives 0.5 + 0.4 + 0.667 ≈ 1.57 s,
        // and 0.15 s is the floor.
        int cjk = text.Count(c => c is >= '\u3040' and <= '\u30ff' or >= '\u3400' and <= '\u9fff' or >= '\uac00' and <= '\ud7af');
        int words = Regex.Matches(text, @"[A-Za-z]+(?:['’-][A-Za-z]+)*").Count, digits = text.Count(char.IsDigit);
        return Math.Max(.15, (cjk / 4.0 + words / 2.5 + digits / 3.0) / speed);
    }
    internal static double PlannedSeconds(DubbingProject project)
    {
        double elapsed = 0;
        foreach (DubbingSentence sentence in project.Sentences)
        {
            // A pause follows every sentence, and the last one is subtracted at the end.
            double seconds = Cached(project, sentence) ? sentence.Duration : EstimateSeconds(sentence.Text, project.Options.Speed);
            elapsed = PlaceAfterQuotes(project, elapsed, seconds);
            elapsed += seconds + project.Options.Pause;
        }
        return Math.Max(0, elapsed - project.Options.Pause);
    }
    internal static double PlaceAfterQuotes(DubbingProject project, double at, double seconds)
    {
        foreach (DubbingQuote quote in project.Quotes.OrderBy(q => q.At))
            if (at < quote.End && at + seconds > quote.At) at = quote.End + project.Options.Pause;
        return at;
    }
    internal static void CheckDuration(DubbingProject project)
    {
        double needed = PlannedSeconds(project);
        bool actual = project.Sentences.All(s => Cached(project, s));
        // The 0.001 s tolerance absorbs rounding. The message says whether the figure is measured
        // (all sentences cached) or estimated.
        if (needed > project.Original.Duration + 0.001) throw new ArgumentException($"素材检查未通过：{(actual ? "已有配音实际需要" : "当前文案预估需要")} {needed:0.##} 秒（含停顿及引用），画面只有 {project.Original.Duration:0.##} 秒。请缩短文案、提高语速或延长画面；本次未提交新的配音合成。");
    }
    /// <summary>
    /// Subtracts quote time and a pause for every 15 s beyond the first, then allows 4 characters
    /// per second scaled by speed and 0.85, with a minimum of 1. For 60 s, no quotes, a 0.3 s pause
    /// and speed 1.15: 59.1 × 4 × 1.15 × 0.85 ≈ 231.
    /// </summary>
    internal static int CharacterBudget(DubbingProject project) => Math.Max(1, (int)Math.Floor(Math.Max(0, project.Original.Duration - project.Quotes.Sum(q => q.Duration) - Math.Max(0, Math.Ceiling(project.Original.Duration / 15) - 1) * project.Options.Pause) * 4 * project.Options.Speed * .85));
}
