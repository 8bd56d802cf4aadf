/*
 * Data types for the sound tools: a descriptor record, a reviewable speech-trim candidate with
 * display strings, and saved trim options.
 */
using System.Text.Json;

namespace VideoWorkbench;

internal sealed record SoundToolSpec(string Key, string Name, string Group, string Description);

internal sealed class SpeechTrimCandidate
{
    public Guid Id { get; set; }
    public bool Selected { get; set; }
    public double Start { get; set; }
    public double End { get; set; }
    /// <summary>
    /// For example, 75.5 s is shown as 00:01:15.500.
    /// </summary>
    public string Time => TimeSpan.FromSeconds(Start).ToString(@"hh\:mm\:ss\.fff");
    /// <summary>
    /// Up to two decimals, so a span of 1.234 s reads "1.23 秒".
    /// </summary>
    public string Length => (End - Start).ToString("0.##") + " 秒";
    public string Text { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Range { get; set; } = "";
}

internal sealed class SpeechTrimOptions
{
    // 默认只裁可复核的口头停顿/重复。
    public string Fillers { get; set; } = "嗯、呃、额、啊、那个、就是说、就是、然后";
    public bool Repetitions { get; set; } = true;
    public int SemanticRetry { get; set; }
    public List<Guid> Selected { get; set; } = [];
    public List<SemanticTrimSuggestion> Semantic { get; set; } = [];
    public string SemanticHash { get; set; } = "";
}
