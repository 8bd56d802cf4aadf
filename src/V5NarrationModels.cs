/*
 * Plain mutable models for narration: options with defaults, timed words, script windows, rendered
 * windows that carry audio artifacts and word timings, and a transition-level result that gathers
 * windows, words, caption lines and warnings. None of the classes checks its values or links one
 * list to another.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace VideoWorkbench;

internal sealed class V5NarrationOptions
{
    public string Provider { get; set; } = "volcengine";

    public double Ratio { get; set; } = 0.4;

    public string VoiceId { get; set; } = "auto";

    public string Style { get; set; } = "natural";

    public int SpeechRate { get; set; }
}

internal sealed class V5NarrationWord
{
    public string Text { get; set; } = "";

    public double Start { get; set; }

    public double End { get; set; }
}

internal sealed class V5NarrationWindow
{
    public string Id { get; set; } = "";

    public double Start { get; set; }

    public double End { get; set; }

    /// <summary>
    /// Computed on each read with no check, so Start 2.5 and End 6.0 give 3.5, and an End before
    /// Start gives a negative value.
    /// </summary>
    public double Seconds => End - Start;

    public string Text { get; set; } = "";

    public List<Guid> EvidenceShotIds { get; set; } = new();

    /// <summary>
    /// Each path property is paired with a hash property, but the pairs are independent strings,
    /// and nothing here keeps them consistent.
    /// </summary>
    public string AudioPath { get; set; } = "";

    public string AudioHash { get; set; } = "";

    public string RawPath { get; set; } = "";

    public string RawHash { get; set; } = "";

    public string ReceiptPath { get; set; } = "";

    public string ReceiptHash { get; set; } = "";

    public string RequestId { get; set; } = "";

    public List<V5NarrationWord> Words { get; set; } = new();

    public VideoInfo? AudioInfo { get; set; }
}

internal sealed class V5NarrationScriptWindow
{
    public string Id { get; set; } = "";
    public double Start { get; set; }
    public double End { get; set; }
    public string Text { get; set; } = "";
    public List<Guid> EvidenceShotIds { get; set; } = new();
}

internal sealed class V5TransitionNarrationResult
{
    public int Revision { get; set; } = 1;

    public double Ratio { get; set; }

    public double ActualRatio { get; set; }

    public double NarrationSeconds { get; set; }

    public double OriginalSeconds { get; set; }

    public double ActualSpeechSeconds { get; set; }

    public string VoiceProvider { get; set; } = "Volcengine Doubao TTS 2.0";

    public string VoiceId { get; set; } = "";

    public string Language { get; set; } = "zh";

    public List<V5NarrationWindow> Windows { get; set; } = new();

    /// <summary>
    /// Kept apart from each window's own Words list, and nothing here merges or syncs the two.
    /// </summary>
    public List<V5NarrationWord> Words { get; set; } = new();

    public List<V5CaptionLine> CaptionLines { get; set; } = new();

    public List<string> Warnings { get; set; } = new();
}
