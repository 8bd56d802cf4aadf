/*
 * Holds the saved caption settings and spoken text for one task, and checks that state before it
 * is stored or exported. ValidateForStorage checks the source identity, duration, recognition
 * evidence, erase region and every cue, throwing an IOException with a user-facing message on the
 * first failure. Validate runs those checks first and then adds the export and erase rules. The
 * recognition types carry one result and keep its raw response even when parsing fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace VideoWorkbench;

/// <summary>持久保存的字幕设置与口播文本。</summary>
internal sealed class V4CaptionState
{
    public int Version { get; set; } = 1;
    public bool Enabled { get; set; }
    public bool Confirmed { get; set; }
    public CaptionSettings Settings { get; set; } = new();
    public string OriginalHash { get; set; } = "";
    public string SourceFingerprint { get; set; } = "";
    public string RecognitionSource { get; set; } = "original";
    public bool RecognitionPending { get; set; }
    public string PendingHash { get; set; } = "";
    public string PendingAccountHash { get; set; } = "";
    public string RawRecognitionJson { get; set; } = "";
    public string TraceId { get; set; } = "";
    public string TimingNote { get; set; } = "";
    public bool RemoveOriginal { get; set; }
    public bool RemovalConfirmed { get; set; }
    /// <summary>
    /// Read as x, y, width, height in fractions of the frame: the default is a full-width band
    /// starting 72% down and ending at 96%.
    /// </summary>
    public double[] RemovalBox { get; set; } = [0, .72, 1, .24];
    public double Duration { get; set; }

    public void ValidateForStorage(double originalDuration, string originalHash)
    {
        // Duration must match the source within 0.001 s: 12.0005 against 12.0 passes, 12.002
        // fails. An empty fingerprint or pending hash is allowed, but a non-empty one must be a
        // valid hash.
        if (Version != 1 || !V4RoleVoices.IsHash(originalHash) || !V4RoleVoices.IsHash(OriginalHash) ||
            !OriginalHash.Equals(originalHash, StringComparison.OrdinalIgnoreCase) ||
            !double.IsFinite(originalDuration) || originalDuration <= 0 || !double.IsFinite(Duration) ||
            Math.Abs(Duration - originalDuration) > 0.001 || Settings is null ||
            Settings.Cues is null || Settings.Events is null ||
            SourceFingerprint is null || SourceFingerprint.Length > 0 && !V4RoleVoices.IsHash(SourceFingerprint) ||
            RecognitionSource is not ("original" or "current") ||
            PendingHash is null || PendingAccountHash is null ||
            PendingHash.Length > 0 && !V4RoleVoices.IsHash(PendingHash) ||
            PendingAccountHash.Length > 0 && !V4RoleVoices.IsHash(PendingAccountHash) ||
            RawRecognitionJson is null || RawRecognitionJson.Length > 4_000_000 ||
            TraceId is null || TraceId.Length > 256 || TraceId.Any(char.IsControl) ||
            TimingNote is null || TimingNote.Length > 2000)
            throw new IOException("字幕任务的素材身份、时长或识别记录无效，请保留原任务后检查。");
        // The small tolerance on the right and bottom edges lets rounding slightly past 1 through,
        // and each side must be larger than 0.005.
        if (RemovalBox is null || RemovalBox.Length != 4 ||
            RemovalBox.Any(value => !double.IsFinite(value)) ||
            RemovalBox[0] < 0 || RemovalBox[1] < 0 || RemovalBox[2] <= .005 || RemovalBox[3] <= .005 ||
            RemovalBox[0] + RemovalBox[2] > 1.00001 || RemovalBox[1] + RemovalBox[3] > 1.00001)
            throw new IOException("请选择画面内有效的原字幕区域。");
        // Because && binds tighter than ||, these are two separate rules. A pending recognition
        // must keep both request hashes and the fingerprint. A confirmed state must have no
        // pending recognition, at least one cue, and a fingerprint.
        if (RecognitionPending && (PendingHash.Length == 0 || PendingAccountHash.Length == 0 ||
            SourceFingerprint.Length == 0) || Confirmed && (RecognitionPending ||
            Settings.Cues.Count == 0 || SourceFingerprint.Length == 0))
            throw new IOException("请先完成字幕识别并核对内容，未知提交不能当成已确认字幕。");
        // The distinct-Id count rejects any repeated cue Id.
        if (Settings.Cues is null || Settings.Events is null || Settings.Cues.Count > 1500 ||
            Settings.Cues.Any(cue => cue is null) ||
            Settings.Cues.Select(cue => cue.Id).Distinct().Count() != Settings.Cues.Count)
            throw new IOException("字幕最多支持 1500 句，句子编号不能重复。");
        // The style is checked on a copy with its cue and event lists emptied, so only the style
        // fields are tested; cues are checked one by one below.
        var styleClone = Settings.Clone(); styleClone.Cues.Clear(); styleClone.Events.Clear();
        styleClone.Validate(new());
        foreach (var cue in Settings.Cues)
        {
            CaptionEvidence.Validate(cue);
            // A cue must last at least 0.034 s, so 1.000 to 1.030 is rejected. It may end at most
            // 0.001 s past the source. ClipId must be empty.
            if (cue.Id == Guid.Empty || cue.ClipId != Guid.Empty || string.IsNullOrWhiteSpace(cue.Text) ||
                cue.Text.Length > 160 || cue.Speaker is null || cue.Speaker.Length > 20 ||
                cue.Keywords is null || cue.Keywords.Length > 100 ||
                cue.Placement is not ("top" or "bottom") || !double.IsFinite(cue.Start) || !double.IsFinite(cue.End) ||
                cue.Start < 0 || cue.End - cue.Start < .034 || cue.End > originalDuration + .001)
                throw new IOException("每句字幕需为 1 至 160 字，并使用原片范围内有效的时间；请手动校对过密或超出范围的台词。");
        }
        CaptionEvidence.ValidateEvents(Settings);
    }

    public void Validate(double originalDuration, string originalHash)
    {
        ValidateForStorage(originalDuration, originalHash);
        // Storage allows an unconfirmed draft, but export needs the captions confirmed and
        // non-empty.
        if (Enabled && (!Confirmed || Settings.Cues.Count == 0))
            throw new IOException("请先核对并确认字幕文字、时间和样式，再导出成片。");
        if (RemoveOriginal && !RemovalConfirmed)
            throw new IOException("请先框选并确认画面中的原字幕区域，再开始云端清除。");
    }

    /// <summary>
    /// Round-trips through JSON with the store's options, so the copy is built from new objects and
    /// keeps exactly what would be saved.
    /// </summary>
    internal V4CaptionState Clone() =>
        JsonSerializer.Deserialize<V4CaptionState>(JsonSerializer.Serialize(this, JsonStore.Options), JsonStore.Options) ??
        throw new IOException("字幕设置复制失败。");
}

/// <summary>一句识别出的口播与原片时间。</summary>
internal sealed record V4CaptionSegment(int Id, double Start, double End, string Text, string Speaker = "");

/// <summary>一次字幕识别得到的服务器来源完整文本与逐句时间。</summary>
internal sealed class V4CaptionRecognition
{
    public string Text { get; set; } = "";
    public List<V4CaptionSegment> Segments { get; set; } = [];
    /// <summary>不可变的识别请求证据。即使随后解析失败也不能丢，否则远端额度已消耗却无法核实。</summary>
    public string RawJson { get; set; } = "";
    public string TraceId { get; set; } = "";
    public double Duration { get; set; }
}

/// <summary>远端接受请求后出现连接或响应解析失败；调用方必须持久化这份证据而不是自动重复提交。</summary>
internal sealed class V4CaptionRecognitionException(string message, string response) : IOException(message)
{
    /// <summary>
    /// Set only from the constructor, separately from the message passed to the base IOException.
    /// </summary>
    internal string Response { get; } = response;
}
