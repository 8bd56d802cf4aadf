/*
 * Holds one role-dubbing job tied to a source video: its roles with target voices, the timed lines
 * spoken by each role, links from roles to people, and the record of a pending recognition
 * submission. Validation checks all of these against the source's duration and hash and throws an
 * IOException with a user-facing message on the first failed group of rules. Storage validation
 * allows overlapping lines while the job is unconfirmed, whereas plain validation always rejects
 * overlap. Clone copies the job through a JSON round trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VideoWorkbench;

internal sealed class V4RoleVoiceState
{
    public int Version { get; set; } = 1;
    public string OriginalHash { get; set; } = "";
    public double Duration { get; set; }
    public string Transcript { get; set; } = "";
    public List<RoleVoice> Roles { get; set; } = [];
    public List<RoleLine> Lines { get; set; } = [];
    public Dictionary<string, string> PersonLinks { get; set; } = [];
    public bool Enabled { get; set; }
    public bool Confirmed { get; set; }
    public string PendingAudioHash { get; set; } = "";
    public string PendingAccountHash { get; set; } = "";
    public bool RecognitionPending { get; set; }
    public string RawRecognitionJson { get; set; } = "";
    public string TraceId { get; set; } = "";
    public string ReviewMessage { get; set; } = "";

    /// <summary>
    /// Rejects overlapping lines whatever the Confirmed flag says.
    /// </summary>
    public void Validate(double originalDuration, string originalHash)
    {
        ValidateCore(originalDuration, originalHash, allowOverlap: false);
    }

    /// <summary>
    /// Unconfirmed jobs may be saved with overlapping lines so they can be corrected by hand later;
    /// once Confirmed is set, overlap is rejected here too.
    /// </summary>
    public void ValidateForStorage(double originalDuration, string originalHash)
    {
        ValidateCore(originalDuration, originalHash, allowOverlap: !Confirmed);
    }

    private void ValidateCore(double originalDuration, string originalHash, bool allowOverlap)
    {
        // Durations must agree within 1 ms: a stored 12.0004 against an original 12.0 passes,
        // while 12.002 fails. The hash comparison ignores case.
        if (Version != 1 || !V4RoleVoices.IsHash(originalHash) || !V4RoleVoices.IsHash(OriginalHash)
            || !OriginalHash.Equals(originalHash, StringComparison.OrdinalIgnoreCase)
            || !double.IsFinite(originalDuration) || originalDuration <= 0 || !double.IsFinite(Duration) || Duration <= 0
            || Math.Abs(Duration - originalDuration) > .001 || Transcript == null || Transcript.Length > 24000
            || Roles == null || Lines == null || PersonLinks == null || Roles.Count > 8 || Lines.Count > 150 || PersonLinks.Count > 8
            || PendingAudioHash == null || PendingAccountHash == null || RawRecognitionJson == null || RawRecognitionJson.Length > 2000000
            || TraceId == null || TraceId.Length > 256 || TraceId.Any(char.IsControl) || ReviewMessage == null || ReviewMessage.Length > 2000)
            throw new IOException("角色声音任务与原片不一致，或角色、台词记录超出限制；请保留原任务后重新检查。");
        // An empty pending hash means none is recorded. A pending recognition must carry both the
        // audio hash and the account hash.
        if ((PendingAudioHash.Length > 0 && !V4RoleVoices.IsHash(PendingAudioHash))
            || (PendingAccountHash.Length > 0 && !V4RoleVoices.IsHash(PendingAccountHash))
            || (RecognitionPending && (PendingAudioHash.Length == 0 || PendingAccountHash.Length == 0)))
            throw new IOException("角色识别的提交记录不完整，不会自动重新提交。");
        // Role names are compared ordinally, so "Narrator" and "narrator" count as two distinct
        // roles.
        if (Roles.Any(role => role == null || string.IsNullOrWhiteSpace(role.Name) || role.Name.Length > 20
            || role.Name.Any(char.IsControl) || role.Voice == null || string.IsNullOrWhiteSpace(role.Voice.Id)
            || role.Voice.Id.Length > 256 || string.IsNullOrWhiteSpace(role.Voice.Name) || role.Voice.Name.Length > 300)
            || Roles.Select(role => role.Name).Distinct(StringComparer.Ordinal).Count() != Roles.Count)
            throw new IOException("请为每个角色保留不同的名称，并选择有效的目标声音，最多 8 个角色。");
        // Each role's voice must also pass the general dubbing option checks, with the rewrite
        // requirement turned off.
        foreach (var role in Roles) new DubbingOptions { RequireRewrite = false, Voice = role.Voice }.Validate();
        var names = Roles.Select(role => role.Name).ToHashSet(StringComparer.Ordinal);
        // A line's role must match a role name exactly. Each line must last at least 0.034 s and
        // may end at most 1 ms past the source's end.
        if (Lines.Any(line => line == null || line.Id == Guid.Empty || !names.Contains(line.Role) || string.IsNullOrWhiteSpace(line.Text)
            || line.Text.Length > 1000 || !double.IsFinite(line.Start) || !double.IsFinite(line.End) || !double.IsFinite(line.Duration) || line.Duration < 0
            || line.Start < 0 || line.End - line.Start < .034
            || line.End > originalDuration + .001 || line.State == null || line.State.Length > 200) || Lines.Select(line => line.Id).Distinct().Count() != Lines.Count
            || Lines.Sum(line => line.Text.Length) > 24000)
            throw new IOException("请检查角色、台词和起止时间；每句最多 1000 字，总计最多 150 句、24000 字，时间须位于原片内。");
        // Lines are ordered by start, then by end, and each line is compared with the one before
        // it. A line starting at 2.9995 after one ending at 3.0 is still accepted.
        var ordered = Lines.OrderBy(line => line.Start).ThenBy(line => line.End).ToArray();
        for (var i = 1; i < ordered.Length; i++) if (!allowOverlap && ordered[i].Start < ordered[i - 1].End - .001) throw new IOException("识别结果包含重叠台词，请试听后手动校对时间；软件不会丢掉、合并或截断这些台词。");
        // Every link key must be an existing role name.
        if (PersonLinks.Any(link => !names.Contains(link.Key) || string.IsNullOrWhiteSpace(link.Value)
            || link.Value.Length > 100 || link.Value.Any(char.IsControl))) throw new IOException("人物关联无效，请手动选择当前影片中的人物。");
        // Confirming needs at least one role and one line, with no recognition still pending.
        if (Confirmed && (Roles.Count == 0 || Lines.Count == 0 || RecognitionPending)) throw new IOException("请先完成角色识别和校对，再确认使用角色配音。");
    }

    /// <summary>
    /// Serializing and reading back with the shared store options yields new lists and a new
    /// dictionary, so edits to the copy do not reach this instance.
    /// </summary>
    internal V4RoleVoiceState Clone() => JsonSerializer.Deserialize<V4RoleVoiceState>(
        JsonSerializer.Serialize(this, JsonStore.Options), JsonStore.Options) ?? throw new IOException("角色声音任务复制失败。");
}

/// <summary>
/// Keeps the raw service response next to the user-facing message.
/// </summary>
internal sealed class V4RoleRecognitionException(string message, string response) : IOException(message)
{
    internal string Response { get; } = response;
}
