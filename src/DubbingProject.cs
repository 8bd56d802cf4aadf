/*
 * Holds a dubbing job: the source composition, recognized original text, split sentences, quote
 * ranges and options, saved as a JSON file in its own folder. LoadAsync deserializes the file,
 * points Folder at the file's directory and validates it. Split turns script text into sentences.
 * RewriteRatio and the two requirement checks compare the new script and audio with the original,
 * throwing ArgumentException when a requirement fails.
 */
namespace VideoWorkbench;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

public sealed class DubbingProject
{
   public int Version { get; set; } = 1;
   public CompositionProject Original { get; set; } = new();
   public string OriginalText { get; set; } = "";
   public List<DubbingSentence> Sentences { get; set; } = new();
   public List<DubbingQuote> Quotes { get; set; } = new();
   public DubbingOptions Options { get; set; } = new();
   public string Folder { get; set; } = "";
   public string OriginalAudio { get; set; } = "";
   public bool OriginalRecognized { get; set; } = false;
   public string FileName => Path.Combine(Folder, "配音任务.json");

   public void Validate()
   {
      Original.Validate(false);
      Options.Validate();
      // Limits are 30 minutes of picture, 150 sentences, 30 quotes and 24000 original characters.
      if (Version != 1 || Original.Duration > 1800 || string.IsNullOrWhiteSpace(Folder) || Sentences is null || Sentences.Count > 150 || Quotes is null || Quotes.Count > 30 || OriginalText.Length > 24000) throw new ArgumentException("配音支持30分钟内的项目、150句文字和30段引用。");
      if (Sentences.Select(s => s.Id).Distinct().Count() != Sentences.Count || Sentences.Any(s => s.Id == Guid.Empty || s.Text.Length > 1000)) throw new ArgumentException("每句最多1000字，句子编号不能重复。");
      // Sorting by start lets overlap be checked between neighbours only.
      DubbingQuote[] quotes = Quotes.OrderBy(q => q.At).ToArray();
      for (int index = 0; index < quotes.Length; index++)
      {
         // Each quote must be finite, start at or after 0, last 0.1–10 s and end within the
         // picture. A quote may not start before the previous one ends.
         bool bad = !double.IsFinite(quotes[index].At) || !double.IsFinite(quotes[index].End) || quotes[index].At < 0 || quotes[index].Duration is < .1 or > 10;
         if (bad || quotes[index].End > Original.Duration || index > 0 && quotes[index - 1].End > quotes[index].At) throw new ArgumentException("每段公开素材引用须为0.1–10秒、位于项目范围内，引用段不能重叠。");
      }
   }

   public Task SaveAsync() { Directory.CreateDirectory(Folder); return JsonStore.SaveAsync(FileName, this); }
   public static async Task<DubbingProject> LoadAsync(string path)
   {
      // Files over 10 MB are refused before reading.
      if (new FileInfo(path).Length > 10_000_000) throw new IOException("配音任务超过10MB。");
      DubbingProject project = JsonSerializer.Deserialize<DubbingProject>(await File.ReadAllTextAsync(path), JsonStore.Options) ?? throw new IOException("配音任务为空。");
      // Folder is reset from the actual path, so a moved job folder still resolves its files.
      project.Folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
      project.Validate();
      return project;
   }
   public static List<DubbingSentence> Split(string text)
   {
      if (text.Length > 24000) throw new ArgumentException("文案最多24000字。");
      // Drops subtitle index lines and timestamp lines such as 00:00:01,000 --> ... before
      // splitting.
      text = Regex.Replace(text, @"(?m)^\s*\d+\s*$|\d{2}:\d{2}:\d{2}[,.]\d{3}\s*-->[^\r\n]*", "");
      // The lookbehind splits after sentence-ending punctuation and keeps the mark with its
      // sentence. Line breaks also split, and empty pieces are dropped.
      return Regex.Split(text.Trim(), "(?<=[。！？!?；;])|[\\r\\n]+").Select(s => s.Trim()).Where(s => s.Length > 0).Select(s => new DubbingSentence{Text=s}).ToList();
   }
   public static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
   public static int Characters(string value) => value.Count(char.IsLetterOrDigit);
   /// <summary>
   /// Computes the edit distance between letters and digits only, using two rolling rows, divided
   /// by the longer length. "abc" against "abd" gives 1/3. If either side is empty the result is
   /// NaN.
   /// </summary>
   public double RewriteRatio(CancellationToken token = default)
   {
      string left = string.Concat(OriginalText.Where(char.IsLetterOrDigit));
      string right = string.Concat(string.Concat(Sentences.Select(s => s.Text)).Where(char.IsLetterOrDigit));
      if (left.Length == 0 || right.Length == 0) return double.NaN;
      int[] previous = Enumerable.Range(0, right.Length + 1).ToArray(), current = new int[right.Length + 1];
      for (int i = 1; i <= left.Length; i++)
      {
         token.ThrowIfCancellationRequested(); current[0] = i;
         for (int j = 1; j <= right.Length; j++) current[j] = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1), previous[j - 1] + (left[i - 1] == right[j - 1] ? 0 : 1));
         (previous, current) = (current, previous);
      }
      return (double)previous[right.Length] / Math.Max(left.Length, right.Length);
   }
   public void CheckRewriteRequirement(CancellationToken token = default)
   {
      if (!Options.RequireRewrite) return;
      if (!OriginalRecognized || Characters(OriginalText) == 0) throw new ArgumentException("无法检查30%：尚未识别原视频文案。请先点击“识别原视频文案”；仅替换声音时，可取消“检查文案修改比例至少30%”。");
      double ratio = RewriteRatio(token);
      // A NaN ratio fails the check as well.
      if (!double.IsFinite(ratio) || ratio < .3) throw new ArgumentException($"文案检查未通过：当前文字编辑比例 {ratio:P1}，需要至少30%。请编辑配音文字或使用“AI改写”；仅替换声音时，可取消“检查文案修改比例至少30%”。");
   }
   public string CheckNarrationRequirements()
   {
      // When a rewrite is required, this throws before the speed check runs.
      CheckRewriteRequirement();
      if (!OriginalRecognized || Characters(OriginalText) == 0) return "没有识别原文，文字变化和相对原片语速尚不能核对。";
      // Compares characters per second of generated audio with the original. Original 300
      // characters over 60 s is 5/s; new 240 characters over 40 s is 6/s, giving a delta of +20%.
      double ratio = RewriteRatio(), duration = Sentences.Sum(s => s.Duration), syllableDelta = Sentences.Sum(s => Characters(s.Text)) / duration / (Characters(OriginalText) / Original.Duration) - 1;
      if (!double.IsFinite(syllableDelta) || duration <= 0) throw new ArgumentException("无法检查语速：配音尚未生成有效音频。请重新生成配音后再替换。");
      // The speed must differ by more than 10% in either direction.
      if (Math.Abs(syllableDelta) <= .1) throw new ArgumentException($"平均字速相对原文变化 {syllableDelta:P0}，未超过10%。请调整语速后再生成。");
      return $"文字编辑比例 {ratio:P0}；平均字速变化 {syllableDelta:P0}。这些是字符与时长检查，含义需人工核对。";
   }
}
