/*
 * Defines fixed common-mix presets and turns one into complete auto-mix options. It also loads
 * saved preferences, rejecting any file whose settings fall outside what this workflow supports.
 * It orders episode files naturally by their embedded numbers and recognises video files by
 * extension.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VideoWorkbench;

internal static class V5CommonWorkflow
{
    internal sealed record Preset(string Id, string Name, string Detail, int Seconds, double Ratio, string Voice);
    /// <summary>
    /// Only the last preset has a zero ratio, meaning original sound with no narration.
    /// </summary>
    internal static IReadOnlyList<Preset> Presets { get; } = [new("male30","原声男声版","65 秒 · 30% 短解说",65,.30,"auto-male"),new("female40","剧情女声版","90 秒 · 40% 短解说",90,.40,"auto-female"),new("female50","解说加强版","90 秒 · 50% 短解说",90,.50,"auto-female"),new("story120","两分钟剧情版","120 秒 · 40% 女声",120,.40,"auto-female"),new("original75","高燃原声版","75 秒 · 不生成解说",75,0,"auto-male")];
    /// <summary>
    /// A positive ratio selects narration with the preset voice, original-sound ducking and
    /// narration captions. A zero ratio keeps original audio and uses a fixed AI music prompt
    /// instead of a new music selection.
    /// </summary>
    internal static V4AutoMixOptions Create(Preset preset) => new()
    { TargetSeconds = preset.Seconds, UseServerDefaults = false, AudioMode = preset.Ratio > 0 ? "narration" : "original", SpeechProvider = "volcengine",
      NarrationOptions = preset.Ratio > 0 ? new V5NarrationOptions { Ratio = preset.Ratio, VoiceId = preset.Voice, SpeechRate = -10 } : null,
      Music = preset.Ratio != 0 ? V4AutoMixMusic.NewSelection() : new V4AutoMixMusicOptions { Source = "ai", Prompt = "短剧高燃纯器乐，紧凑弦乐、低频打击乐与递进节奏，突出对峙和反转，音量克制给对白留空间，无歌词、无人声、无合唱。" },
      OriginalSound = preset.Ratio > 0 ? new V4OriginalSoundOptions { Gain = 1, Ducking = "voice-v2" } : null, AudioFinish = new V5AudioFinishOptions(), UseCloudAnalysis = true,
      RecognizeDialogue = true, MixStrategy = "highlight", TransitionMode = "fade", VisualMode = "source", Enhancements = new() { Picture = new() },
      Delivery = new() { OutputLanguage = "auto", EraseOriginalSubtitles = false, NarrationCaptions = preset.Ratio > 0 } };
    /// <summary>
    /// Each digit run becomes its length, padded to six digits, plus the number without leading
    /// zeros. So "ep2" sorts as "ep000001:2", before "ep10" as "ep000002:10", and "ep007" sorts
    /// with "ep7". Case-insensitive duplicates are removed first, and ties fall back to the full
    /// path.
    /// </summary>
    internal static string[] OrderedFiles(IEnumerable<string> paths)=>paths.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(path=>Regex.Replace(Path.GetFileName(path),"[0-9]+",match=>{var numeric=match.Value.TrimStart('0');return numeric.Length.ToString("D6",CultureInfo.InvariantCulture)+":"+numeric;}),StringComparer.OrdinalIgnoreCase).ThenBy(path=>path,StringComparer.OrdinalIgnoreCase).ToArray();
    internal static bool Video(string path)=>new[]{".mp4",".mov",".mkv",".avi",".webm",".ts",".m4v"}.Contains(Path.GetExtension(path),StringComparer.OrdinalIgnoreCase);
    internal static string PreferencesPath=>Path.Combine(V4Session.Root,"common-mix-preferences.json");
    internal static V4AutoMixOptions Load(string file)
    {
        // A missing file yields the first preset's options.
        if(!File.Exists(file))return Create(Presets[0]);
        var info=new FileInfo(file);if(info.Length>50_000)throw new IOException("常用设置文件过大，已采用推荐方案。");
        var options=JsonSerializer.Deserialize<V4AutoMixOptions>(File.ReadAllText(file),JsonStore.Options)??throw new IOException("常用设置为空。");
        // Any value outside the supported audio modes, aspects, provider, visual mode or mix
        // strategies rejects the whole file.
        bool invalid=options.AudioMode is not "narration" and not "original"||!V5DurationPolicy.Valid(options.TargetSeconds)||options.OutputAspect is not("source" or "9:16" or "16:9" or "1:1")||options.AudioFinish is null||options.SpeechProvider!="volcengine"||options.VisualMode!="source"||options.MixStrategy is not("highlight" or "random");
        if(invalid)throw new IOException("常用设置不适用于当前版本，已采用推荐方案。");
        V5TransitionNarration.ValidateOptions(options.NarrationOptions);V4AutoMixMusic.Validate(options.Music);V5MixEnhancements.ValidateOptions(options);V5Delivery.ValidateOptions(options);V4MixTransitions.Validate(options.TransitionMode);
        // EpisodesConfirmed is always reset, so loaded preferences never carry over an episode
        // confirmation.
        if(options.AudioMode=="narration"&&options.NarrationOptions is null)throw new IOException("常用方案缺少解说声音配置。");options.EpisodesConfirmed=false;return options;
    }
}
