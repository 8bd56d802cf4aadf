/*
 * Locates, validates and edits the people-recognition report stored on a V4Session, and keeps the
 * session's dependent results consistent with it. Lookups and edits validate the report against
 * the folder derived from the session's original hash before they read any person. The report's
 * preview paths must therefore lie inside that folder. Edits that change the chosen identity clear
 * dependent results: version 2 reports clear the whole chain through InvalidateCharacter, while
 * version 1 edits clear only character, voice and export state. Cloud merges are checked on a copy
 * of the report before the live report is changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace VideoWorkbench;

internal static class V4People
{
    /// <summary>
    /// Version 2 reports resolve to the folder with the cloud prefix. Any other version, and a
    /// missing report, resolve to the v1 prefix, so both result sets can exist side by side for the
    /// same source.
    /// </summary>
    internal static string Folder(V4Session session)
    {
        // 云端结果是新的高精发起任务，不复用旧本地征结果；旧结果仍保留给回退路线使用。
        return session.People?.Version == 2 ? CloudFolder(session) : ScanFolder(session, "v1-");
    }
    internal static string CloudFolder(V4Session session)
    {
        return ScanFolder(session, "cloud-v1-");
    }
    /// <summary>
    /// Builds &lt;session folder&gt;/人物识别/&lt;prefix&gt;&lt;first 16 characters of the original
    /// hash&gt;, so the folder name is fixed by the source hash.
    /// </summary>
    private static string ScanFolder(V4Session session, string prefix)
    {
        string hash = session.OriginalHash;
        // The hash must be exactly 64 hex digits. A null, shorter or non-hex value throws here, so
        // a truncated or malformed folder name is never built.
        if (hash is not { Length: 64 } || session.OriginalHash.Any(character => !Uri.IsHexDigit(character)))
            throw new IOException("原素材校验信息不完整，请重新导入。");
        return Path.Combine(session.Folder, "人物识别", prefix + session.OriginalHash[..16]);
    }
    /// <summary>
    /// Returns the selected person only after full validation, including the existence of preview
    /// files. A missing selection or a stale id throws instead of returning null.
    /// </summary>
    internal static V4Person Selected(V4Session session)
    {
        V4PeopleReport report = session.People ?? throw new IOException("请先识别人物。");
        report.Validate(Folder(session), session.OriginalHash);
        return report.People.SingleOrDefault(person => person.Id == session.SelectedPersonId)
            ?? throw new IOException("所选人物不在当前列表中，请重新选择。");
    }
    /// <summary>
    /// Scanning is handed entirely to the cloud path. This method adds no validation or folder
    /// handling of its own.
    /// </summary>
    internal static Task<V4PeopleReport> ScanAsync(
        V4Session session, Action<string> progress, System.Threading.CancellationToken token)
    {
        return V4CloudPeople.ScanAsync(session, progress, token, null);
    }
    /// <summary>
    /// Selecting a person enables the character feature, seeds the character box from that person's
    /// appearance, and clears results that depended on the previous choice.
    /// </summary>
    internal static void Select(V4Session session, string id)
    {
        V4PeopleReport report = session.People ?? throw new IOException("请先识别人物。");
        report.Validate(Folder(session), session.OriginalHash);
        V4Person person = report.People.SingleOrDefault(item => item.Id == id)
            ?? throw new IOException("这个人物候选不存在，请重新选择。");
        // 点击已经选择又已经启用的人物不应清空完成结果或要求重新命名。
        if (session.SelectedPersonId == person.Id && session.EnableCharacter) return;
        session.SelectedPersonId = person.Id;
        session.EnableCharacter = true;
        // Prefers the appearance captured in the person's reference frame, otherwise the first
        // appearance. Validation guarantees every person has at least one appearance, so the index
        // is safe.
        double[] appearanceBox = person.Appearances.FirstOrDefault(item =>
                item.Frame == person.ReferenceFrame)?.Box
            ?? person.Appearances[0].Box;
        // 用参考帧中的出现位置填入人物框，避免字段为空。
        double width = Math.Max(.03, Math.Min(1, appearanceBox[2])),
            height = Math.Max(.03, Math.Min(1, appearanceBox[3]));
        // Width and height are clamped to [0.03, 1], and the origin is moved left or up so the box
        // stays inside the frame. Example: box [0.9, 0.2, 0.2, 0.01] gives width 0.2, height 0.03,
        // x = min(0.9, 0.8) = 0.8 and y = min(0.2, 0.97) = 0.2.
        session.Box = new[]
        {
            Math.Min(appearanceBox[0], 1 - width), Math.Min(appearanceBox[1], 1 - height), width, height,
        };
        // Cloud reports clear the full dependent chain. Legacy reports clear only the character,
        // voice and export results and leave the other stages' fingerprints as they are.
        if (report.Version == 2) InvalidateCharacter(session);
        else
        {
            session.CharacterResult = null;
            session.VoiceResult = null;
            session.CharacterFingerprint = "";
            session.InvalidateExport();
        }
    }
    /// <summary>
    /// Merges the second candidate into the first. Identical ids are a no-op and skip validation
    /// entirely.
    /// </summary>
    internal static void Merge(V4Session session, string first, string second)
    {
        if (first == second) return;
        V4PeopleReport report = session.People ?? throw new IOException("请先识别人物。");
        report.Validate(Folder(session), session.OriginalHash);
        // Single throws if either id is absent, so an unknown id aborts before anything is
        // changed.
        V4Person target = report.People.Single(person => person.Id == first),
            source = report.People.Single(person => person.Id == second);
        // 云端候选合并要和旧特征分开；不刷新本地特征或复制旧视角证据。
        if (report.Version == 2)
        {
            MergeCloud(session, report, target, source);
            return;
        }
        // On the legacy path every check below runs before the first assignment, so any throw
        // leaves the target, the source and the selection unchanged.
        double[][] merged = V4PeopleReferences.Union(
            V4PeopleReferences.Evidence(target), V4PeopleReferences.Evidence(source));
        if (merged.Length > 512)
            throw new IOException("合并后的视角证据超过 512 项，请分段处理；已有手动合并和选择均已保留。");
        // Appearances are deduplicated on a key made of the time rounded to 5 decimals, the
        // upper-cased full frame path and the box, keeping the first entry. Because target entries
        // come first, the target wins ties. Times of 1.000001 and 1.000004 both round to 1.00000
        // and collapse into one entry.
        List<V4PersonAppearance> appearances = target.Appearances.Concat(source.Appearances)
            .GroupBy(item => JsonSerializer.Serialize(new
            {
                time = Math.Round(item.At, 5),
                frame = Path.GetFullPath(item.Frame).ToUpperInvariant(),
                box = item.Box,
            }, JsonStore.Options))
            .Select(group => group.First())
            .OrderBy(item => item.At).ToList();
        // The sample sum is computed in long, so two large counts cannot wrap around before they
        // are compared with int.MaxValue.
        if (appearances.Count > 1000
            || (long)target.SampleCount + source.SampleCount > int.MaxValue)
            throw new IOException("合并后的画面证据过多，请分段处理；已有记录没有被截断。");
        double[][] embedding = V4PeopleReferences.Select(merged, 32, target.Embeddings[0]);
        target.ReferenceEvidence = merged;
        target.Embeddings = embedding;
        target.Appearances = appearances;
        target.FirstAt = Math.Min(target.FirstAt, source.FirstAt);
        target.LastAt = Math.Max(target.LastAt, source.LastAt);
        target.SampleCount += source.SampleCount;
        // Removing the source and redirecting the selection to the target keeps SelectedPersonId
        // pointing at a person that still exists.
        report.People.Remove(source);
        if (session.SelectedPersonId == second) session.SelectedPersonId = first;
        // 候选列表已经变化；所有依赖人物身份的权威结果都必须作废。
        session.CharacterResult = null;
        session.VoiceResult = null;
        session.CharacterFingerprint = "";
        session.InvalidateExport();
    }
    /// <summary>
    /// Sets the reviewer confirmation on one cloud range. Passing verifyPreviewFiles=false still
    /// checks structure and folder containment but does not require the preview files to exist on
    /// disk.
    /// </summary>
    internal static void SetRangeConfirmed(V4Session session, string personId, int rangeIndex, bool confirmed,
        bool verifyPreviewFiles = true)
    {
        V4PeopleReport report = session.People ?? throw new IOException("请先识别人物。");
        if (verifyPreviewFiles) report.Validate(Folder(session), session.OriginalHash);
        else report.ValidateForStorage(Folder(session), session.OriginalHash);
        if (report.Version != 2) throw new IOException("旧版人物记录没有云端出场区间，请重新进行云端识别。");
        V4Person person = report.People.SingleOrDefault(item => item.Id == personId)
            ?? throw new IOException("人物候选已经变化，请重新核对。");
        if (rangeIndex < 0 || rangeIndex >= person.Ranges.Count)
            throw new IOException("出场区间已经变化，请重新核对。");
        // Re-applying the current value returns before InvalidateCharacter, so repeated clicks do
        // not throw away dependent results.
        if (person.Ranges[rangeIndex].Confirmed == confirmed) return;
        person.Ranges[rangeIndex].Confirmed = confirmed;
        InvalidateCharacter(session);
    }

    /// <summary>合并两端的片段和视角候选，但不把视角像素再次拼成原图身份视角。</summary>
    private static void MergeCloud(V4Session session, V4PeopleReport report,
        V4Person target, V4Person source)
    {
        // Uses the same dedup key as the legacy merge, with target entries winning ties.
        List<V4PersonAppearance> appearances = target.Appearances.Concat(source.Appearances)
            .GroupBy(item => JsonSerializer.Serialize(new
            {
                time = Math.Round(item.At, 5), frame = Path.GetFullPath(item.Frame).ToUpperInvariant(), item.Box,
            }, JsonStore.Options))
            .Select(group => group.First())
            .OrderBy(item => item.At).ToList();
        // Ranges with an identical start, end and view collapse into one, which is confirmed if
        // either copy was confirmed, and are then sorted by start and end. For example, target (2,
        // 5, front, unconfirmed) and source (2, 5, front, confirmed) become one confirmed range.
        List<V4PersonRange> ranges = target.Ranges.Concat(source.Ranges)
            .GroupBy(range => new { range.Start, range.End, range.View })
            .Select(group => new V4PersonRange
            {
                Start = group.Key.Start, End = group.Key.End, View = group.Key.View,
                Confirmed = group.Any(range => range.Confirmed),
            }).OrderBy(range => range.Start).ThenBy(range => range.End).ToList();

        // 合并候选仍沿用本方法末尾的同一份报告校验，保留编辑前将错误报告丢弃的行为。
        string Combine(string first, string second) => string.Join("\n",
            new[] { first, second }.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal));
        if (appearances.Count > 1000 || ranges.Count > V4PeopleReport.MaximumRangesPerPerson
            || (long)target.SampleCount + source.SampleCount > int.MaxValue)
            throw new IOException("合并后的画面或区间过多，请分段处理；已有确认均已保留。");
        // A new person is built instead of editing the target, so a failed validation leaves the
        // original objects intact. The id, name, frames and a copy of the portrait box come from
        // the target. Texts are joined with newlines after dropping blank and duplicate values.
        // Embeddings and evidence are not carried over.
        V4Person merged = new()
        {
            Id = target.Id, Name = target.Name, Thumbnail = target.Thumbnail,
            ReferenceFrame = target.ReferenceFrame, PortraitBox = target.PortraitBox.ToArray(),
            FirstAt = Math.Min(target.FirstAt, source.FirstAt),
            LastAt = Math.Max(target.LastAt, source.LastAt), SampleCount = target.SampleCount + source.SampleCount,
            Appearances = appearances, Ranges = ranges,
            Description = Combine(target.Description, source.Description),
            Uncertainty = Combine(target.Uncertainty, source.Uncertainty),
        };
        // Puts the merged person in the target's position, preserving list order, and drops the
        // source.
        List<V4Person> candidates = report.People.Select(person => person == target ? merged : person)
            .Where(person => person != source).ToList();
        // A copy of the report holding the new candidate list is validated first. A merged
        // description over 1200 characters, for example, throws here, and the live report is never
        // touched.
        new V4PeopleReport
        {
            Version = report.Version, Provider = report.Provider, Model = report.Model,
            Revision = report.Revision, RequestId = report.RequestId,
            LocationRequestId = report.LocationRequestId, SourceHash = report.SourceHash,
            Duration = report.Duration, Width = report.Width, Height = report.Height,
            SamplesAnalyzed = report.SamplesAnalyzed, Interval = report.Interval,
            People = candidates, Warnings = report.Warnings.ToList(),
        }.Validate(Folder(session), session.OriginalHash);
        // The live report and the selection change only after the copy passed validation.
        report.People = candidates;
        if (session.SelectedPersonId == source.Id) session.SelectedPersonId = target.Id;
        InvalidateCharacter(session);
    }
    /// <summary>
    /// Clears every result derived from the chosen character: the character, clean picture, caption
    /// picture and voice results with their fingerprints and source hashes, the voice input
    /// snapshot, the caption stages, the export, and all four wizard fingerprints.
    /// </summary>
    private static void InvalidateCharacter(V4Session session)
    {
        session.CharacterResult = null;
        session.CharacterFingerprint = "";
        session.CharacterSourceHashes.Clear();
        session.CleanPictureResult = null;
        session.CleanPictureFingerprint = "";
        session.CleanPictureSourceHashes.Clear();
        session.CaptionPictureResult = null;
        session.CaptionPictureFingerprint = "";
        session.CaptionPictureSourceHashes.Clear();
        session.VoiceResult = null;
        session.VoiceFingerprint = "";
        session.VoiceSourceHashes.Clear();
        session.VoiceInputSnapshot = null;
        session.VoiceInputPictureFingerprint = "";
        V4CaptionStages.Invalidate(session);
        session.InvalidateExport();
        session.WizardFingerprints = new[] { "", "", "", "" };
    }
}
