/*
 * Settles the language of a finished cut and provides helpers that depend on it. PrepareAsync
 * either takes a fixed "en" or "zh" request from the delivery options or infers one from each
 * source's dialogue through Infer and Detect. It then stores the result on the session and saves
 * it, and later code reads it back through English. The other helpers turn that language into
 * prompt text, an output check, word joining, word and length budgets, speech settings and
 * subtitle wrapping.
 */
using System.IO;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace VideoWorkbench;

/// <summary>
/// Defaults turn on subtitle erasing and narration captions. A null OutputLanguage is left out of
/// written JSON and makes PrepareAsync infer the language instead.
/// </summary>
internal sealed class V5DeliveryOptions
{
    public bool EraseOriginalSubtitles { get; set; } = true;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OutputLanguage { get; set; }
    public bool NarrationCaptions { get; set; } = true;
    public string Layout { get; set; } = "framed";
}

internal static partial class V5ContentLanguage
{
    internal static string? Detect(string text)
    {
        int latin = text.Count(char.IsAsciiLetter);
        int han = text.Count(value => value is >= '\u3400' and <= '\u9FFF');
        // Han characters weigh 2.5, and Math.Max avoids dividing by zero. For example, 60 Latin
        // letters with 2 Han characters give 60/65 ≈ 0.92, so the result is "en". Ten Latin
        // letters with 20 Han characters give 10/60 ≈ 0.17, so the result is "zh".
        if (latin >= 30 && latin / Math.Max(1d, latin + han * 2.5) >= 0.92) return "en";
        if (han >= 15 && latin / Math.Max(1d, latin + han * 2.5) <= 0.65) return "zh";
        return null;
    }
    internal static string? Infer(V4ShortDramaSession session)
    {
        // Sources whose dialogue is blank are skipped; if every source is blank, Distinct yields
        // nothing and Infer returns null.
        string[] detections = session.Sources.Select(
            source => string.Join(' ', V4ShortDramaCloud.Dialogue(source).Select(value => value.Text)))
            .Where(value => !string.IsNullOrWhiteSpace(value)).Select(Detect).ToArray();
        // A single undecided source leaves the whole session undecided; the majority is never
        // taken.
        if (detections.Any(value => value == null)) return null;
        string[] distinct = detections.Distinct().ToArray();
        return distinct.Length == 1 ? distinct[0] : null;
    }
    internal static async Task PrepareAsync(V4AutoMixJob job, Action<string> progress,
        CancellationToken token)
    {
        V4ShortDramaSession session = job.Session;
        // A language already stored is kept, so the decision is made once per session.
        if (session.ContentLanguage != null) return;
        string? requested = job.Options.Delivery?.OutputLanguage;
        // Without an explicit request, the language is inferred only when delivery options exist
        // and no audio rebuild, editorial result or candidate hash is present yet.
        if (requested == null && (job.Options.Delivery == null || session.AudioRebuild != null
            || session.Editorial != null || job.CandidateHash.Length > 0)) return;
        bool fixedRequest = requested is "en" or "zh";
        string? language = fixedRequest ? requested : Infer(session);
        // If nothing language-dependent is wanted (narration, captions or a publish kit), an
        // undecided language is not an error.
        if (language == null && !session.NarrationRequested && job.Options.Delivery?.NarrationCaptions != true
            && job.Options.Enhancements?.PublishKit != true)
        {
            progress("当前只处理原声与画面，不生成语言内容；无需额外判断语言或调用AI。");
            return;
        }
        if (language == null)
            throw new IOException("无法可靠判断原片语言，或多集中包含不同语言。请在“画面与字幕 → 成片语言”选择中文或English；不会为猜测语言额外调用AI。");
        // The language is saved before reporting progress, so that later steps calling English see
        // it.
        session.ContentLanguage = language;
        await session.SaveAsync(token);
        progress(language == "en" ? "成片语言：English。解说、字幕、封面与发布文案使用英文；操作界面保持中文。"
            : "成片语言：中文。依据已识别对白判断，没有新增语言识别费用。");
    }
    internal static bool English(V4ShortDramaSession? session) => session?.ContentLanguage == "en";
    internal static string Instruction(string language) => language == "en"
        ? "\n成片输出语言必须为English。新解说、字幕、封面标题、发布标题/简介/标签均用自然英文；保留原角色姓名，按真实对白叙述，不凭空翻译或改写剧情事实。quote和issues.evidence仍逐字引用原始对白。JSON字段名、枚举和Shot编号保持协议要求，不翻译。"
        : language == "zh" ? "\n成片输出语言为中文；JSON字段名、枚举、编号和逐字证据保持原样。" : "";
    internal static void ValidateText(string text, string language)
    {
        // English text fails if it holds any Han character or no ASCII letter at all; Chinese text
        // is not checked.
        if (language == "en" && (text.Any(value => value is >= '\u3400' and <= '\u9FFF') || !text.Any(char.IsAsciiLetter)))
            throw new IOException("当前成片要求英文，模型却返回了其它语言的文案；完整答复保留，不自动重新收费。");
    }
    internal static string Join(string previous, string next, bool english)
    {
        // In English, "Hello" and "world" become "Hello world", but "Hello" and "," stay "Hello,".
        return english && previous.Length > 0 && next.Length > 0
            && !char.IsWhiteSpace(previous[^1]) && !char.IsWhiteSpace(next[0])
            && !".,!?;:%)]}’'—–-".Contains(next[0]) && !"([{“'’—–-/".Contains(previous[^1])
            ? previous + " " + next : previous + next;
    }
    /// <summary>
    /// Apostrophe suffixes stay in one match, so "don't" counts as one word.
    /// </summary>
    internal static int WordCount(string text) => WordRegex().Matches(text).Count;
    internal static (int Minimum, int Maximum) WordBudget(double seconds)
    {
        // Ten seconds give 20 to 26 words. Two seconds give floors of 4 and 5, which are raised to
        // 8 and 10.
        int minimum = Math.Max(8, (int)Math.Floor(seconds * 2.0));
        int maximum = Math.Max(10, (int)Math.Floor(seconds * 2.6));
        return (minimum, maximum);
    }
    internal static string EnglishWritingBudget(double seconds)
    {
        (int minimum, int maximum) = WordBudget(seconds);
        int target = (minimum + maximum) / 2;
        return $"\nENGLISH SCRIPT BUDGET: Aim for {target} English words; permitted {minimum} to {maximum} words. Write two or three concise sentences for short clips. Count actual words, not Chinese characters. Prefer the selected conflict and evidence over extra backstory. These are timing constraints; keep complete words and facts. Output only the required JSON with the original shot IDs.";
    }
    internal static int ScriptMaximum(V4ShortDramaSession? session)
    {
        // A null session gives 0 seconds. Single throws unless exactly one shot matches each
        // planned id.
        double seconds = session?.Plan.Sum(id => session.Shots.Single(shot => shot.Id == id).Seconds) ?? 0;
        // The limit never falls below 3000 for English or 1000 otherwise. For example, 200 English
        // seconds give 4800.
        return (int)Math.Min(int.MaxValue, Math.Max(English(session) ? 3000 : 1000,
            Math.Ceiling(seconds * (English(session) ? 24 : 5))));
    }
    internal static DubbingOptions SpeechOptions(V4ShortDramaSession session)
    {
        return new DubbingOptions
        {
            Model = "speech-2.8-hd",
            Voice = English(session) ? new DubbingVoice("English_expressive_narrator", "English narrator", true)
                : new DubbingVoice("male-qn-qingse", "清澈男声", true),
            Language = English(session) ? "English" : null,
            Speed = English(session) ? 1 : 1.05,
            RequireRewrite = false, QuickMode = false, Denoise = false, Reverb = false, PreserveBackground = false
        };
    }
    /// <summary>
    /// Wrapping is greedy. With width 28, "The quick brown fox jumps over the lazy dog" breaks
    /// after "jumps", at 25 characters, because adding " over" would make 30. A word longer than
    /// the width stays whole on its own line.
    /// </summary>
    internal static string WrapEnglish(string text, string separator = @"\N", int width = 28)
    {
        var lines = new List<string>();
        string line = "";
        foreach (string word in Regex.Split(text.Trim(), @"\s+",
            RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)).Where(value => value.Length > 0))
        {
            if (line.Length > 0 && line.Length + word.Length + 1 > width) { lines.Add(line); line = ""; }
            line = line.Length == 0 ? word : line + " " + word;
        }
        if (line.Length > 0) lines.Add(line);
        return string.Join(separator, lines);
    }
    [GeneratedRegex(@"\b[A-Za-z0-9]+(?:['’][A-Za-z]+)*\b", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
    private static partial Regex WordRegex();
}
