/*
 * Holds the saved outcome of narration and background-music mixing: the script and request
 * identifiers, the generated and final voice, the music and the mixed files, each with a hash and
 * probe info, plus timing and state. Transition, Music and CharacterEstimateNote are left out of
 * the JSON when null; strings default to empty and lists to new instances.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace VideoWorkbench;

internal sealed class V4AutoMixNarrationResult
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public V5TransitionNarrationResult Transition { get; set; }
    public string Fingerprint { get; set; } = "";
    public string Script { get; set; } = "";
    public string RequestId { get; set; } = "";
    public string SpeechRequestId { get; set; } = "";
    public string AnalysisModel { get; set; } = "";
    public List<string> ScriptHistoryPaths { get; set; } = new();
    public int ScriptRevisionCount { get; set; }
    public List<Guid> EvidenceShotIds { get; set; } = new();
    public string GeneratedVoicePath { get; set; } = "";
    public string GeneratedVoiceHash { get; set; } = "";
    public VideoInfo GeneratedVoiceInfo { get; set; }
    public string VoicePath { get; set; } = "";
    public string VoiceHash { get; set; } = "";
    public string MusicPath { get; set; } = "";
    public string MusicHash { get; set; } = "";
    public VideoInfo VoiceInfo { get; set; }
    public VideoInfo MusicInfo { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public V4AutoMixMusicResult Music { get; set; }
    public string MixedPath { get; set; } = "";
    public string MixedHash { get; set; } = "";
    public VideoInfo MixedInfo { get; set; }
    public double PlanSeconds { get; set; }
    /// <summary>
    /// Starts as "准备中", the same initial state the music receipt uses.
    /// </summary>
    public string State { get; set; } = "准备中";
    public double NarrationCoverageRatio { get; set; }
    public int MusicTempo { get; set; }
    public double TempoApplied { get; set; } = 1;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string CharacterEstimateNote { get; set; }
    /// <summary>
    /// The default text describes ordinary DSP synthesis, not AI-generated or local music.
    /// </summary>
    public string MusicMethod { get; set; } =
        "按任务 ID 固定调式、和声与节奏的普通 DSP 原创合成；不是 AI 音乐，不使用原视频音轨。";
    public List<string> Warnings { get; set; } = new();
}
