/*
 * Holds a people-recognition report and checks it before use. Validate and ValidateForStorage
 * share one check that differs only in whether preview files must exist on disk. The check bounds
 * the header fields, requires the provider and revision that match the version, and then checks
 * each person. Legacy version 1 people must carry 128-value embeddings, while cloud version 2
 * people must carry none and instead carry time ranges and an optional portrait box. Any violation
 * throws IOException, and the report-wide limits on ranges, evidence and duplicate ids are checked
 * after the loop.
 */
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;

namespace VideoWorkbench;

/// <summary>局部身份特征和本地摘要；只保存数值与预览路径，不保存脸部原图或身份文字。</summary>
internal sealed class V4PeopleReport
{
    /// <summary>
    /// Per-person and whole-report caps on cloud ranges; the report cap equals 8 people at the
    /// per-person maximum.
    /// </summary>
    internal const int MaximumRangesPerPerson = 240;
    internal const int MaximumReportRanges = 1920;
    public int Version { get; set; }
    public string Provider { get; set; } = "LocalLegacy";
    public string Model { get; set; } = "";
    public int Revision { get; set; }
    public string RequestId { get; set; } = "";
    public string LocationRequestId { get; set; } = "";
    public string SourceHash { get; set; } = "";
    public double Duration { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int SamplesAnalyzed { get; set; }
    public double Interval { get; set; }
    public List<V4Person> People { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    /// <summary>验证报告完整性及所有预览文件始终落在指定角色的文件夹内。</summary>
    internal void Validate(string folder, string hash)
    {
        ValidateCore(folder, hash, verifyFiles: true);
    }
    /// <summary>
    /// Same checks as Validate except that File.Exists is skipped, so a report whose preview files
    /// are gone can still be edited and saved.
    /// </summary>
    internal void ValidateForStorage(string folder, string hash)
    {
        ValidateCore(folder, hash, verifyFiles: false);
    }
    private void ValidateCore(string folder, string hash, bool verifyFiles)
    {
        int pathInspections = 0, totalRanges = 0;
        // Trailing separators are trimmed and exactly one is added back, so a sibling such as
        // <folder>x\a.jpg fails the StartsWith test against <folder>.
        string prefix = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        // A path passes only if it is non-blank, at most 4096 characters, fully qualified, free of
        // control characters, and resolves under the prefix (case-insensitively). When verifyFiles
        // is set, the file must also exist. Resolving with GetFullPath first means a path using ..
        // to climb out of the folder is rejected.
        bool pathInsideFolder(string path) => !string.IsNullOrWhiteSpace(path) && path.Length <= 4096
            && Path.IsPathFullyQualified(path) && path.All(character => !char.IsControl(character))
            && Path.GetFullPath(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && (!verifyFiles || File.Exists(path));
        // Duration must lie in (0, 120.2] and width and height in 1..16384, with at most 80 people
        // and 200 warnings. SourceHash must equal the given hash, which ties the report to its
        // source.
        bool supportedVersion = Version is 1 or 2;
        if (!supportedVersion || SourceHash != hash
            || People == null || People.Count > 80
            || !double.IsFinite(Duration) || Duration is <= 0 or > 120.2
            || SamplesAnalyzed < 1 || Width is < 1 or > 16384
            || Height is < 1 or > 16384 || !double.IsFinite(Interval)
            || Interval <= 0 || Warnings == null || Warnings.Count > 200)
            throw new IOException("人物识别记录不完整，请重新识别。");
        // Version 1 must come from LocalLegacy. Version 2 must be CloudVision revision 1 with a
        // non-blank model; its request ids may be empty but must be non-null, at most 256
        // characters and free of control characters.
        if ((Version == 1 && Provider != "LocalLegacy") || (Version == 2 && (Provider != "CloudVision"
            || Revision != 1 || string.IsNullOrWhiteSpace(Model) || Model.Length > 200
            || Model.Any(char.IsControl) || RequestId == null || RequestId.Length > 256
            || RequestId.Any(char.IsControl) || LocationRequestId == null
            || LocationRequestId.Length > 256 || LocationRequestId.Any(char.IsControl))))
            throw new IOException("人物识别来源或模型记录不完整，请保留原任务后检查。");
        int embeddingCount = 0, referenceEvidenceCount = 0, rangeCount = 0;
        // Every person needs an id, a name, a thumbnail and a reference frame, times within the
        // duration plus 0.1 s, and 1 to 1000 appearances. Each appearance box is a normalized [x,
        // y, w, h] with a positive size and right and bottom edges of at most 1.00001.
        foreach (V4Person person in People)
        {
            if (person == null || string.IsNullOrWhiteSpace(person.Id) || person.Id.Length > 100
                || string.IsNullOrWhiteSpace(person.Name) || person.Name.Length > 80
                || !pathInsideFolder(person.Thumbnail) || !pathInsideFolder(person.ReferenceFrame)
                || !double.IsFinite(person.FirstAt) || !double.IsFinite(person.LastAt)
                || person.FirstAt < 0 || person.LastAt < person.FirstAt
                || person.LastAt > Duration + .1 || person.SampleCount < 1
                || person.Appearances == null || person.Appearances.Count is < 1 or > 1000
                || person.Appearances.Any(appearance => appearance == null
                    || !double.IsFinite(appearance.At) || appearance.At < 0
                    || appearance.At > Duration + .1 || appearance.Box is not { Length: 4 }
                    || appearance.Box.Any(value => !double.IsFinite(value))
                    || appearance.Box[0] < 0 || appearance.Box[1] < 0
                    || appearance.Box[2] <= 0 || appearance.Box[3] <= 0
                    || appearance.Box[0] + appearance.Box[2] > 1.00001
                    || appearance.Box[1] + appearance.Box[3] > 1.00001
                    || !pathInsideFolder(appearance.Frame)))
                throw new IOException("人物候选信息或预览文件已变化，请重新识别。");
            // Cloud people end with continue, so the legacy embedding and evidence checks never
            // apply to them.
            if (Version == 2)
            {
                // 头像框只能是空数组或完整的 4 项框。
                if (person.PortraitBox == null
                    || person.PortraitBox.Length is not (0 or 4))
                    throw new IOException("云端头像定位无效，请保留候选并重新核对头像。");
                // Each portrait value must lie in [0, 1], and a 4-item box must also have a
                // positive size and fit in the frame. For example, [0.5, 0.5, 0.6, 0.3] fails
                // because 0.5 + 0.6 exceeds 1.00001.
                if (person.PortraitBox.Any(value => !double.IsFinite(value)
                    || value < 0 || value > 1) || (person.PortraitBox.Length == 4
                    && (person.PortraitBox[2] <= 0 || person.PortraitBox[3] <= 0
                    || person.PortraitBox[0] + person.PortraitBox[2] > 1.00001
                    || person.PortraitBox[1] + person.PortraitBox[3] > 1.00001)))
                    throw new IOException("云端头像定位无效，请保留候选并重新核对头像。");
                // Embedding and evidence arrays must be empty, not null. Description and
                // uncertainty must be non-null and bounded. There must be 1 to 240 ranges, each
                // with 0 ≤ start < end ≤ duration + 0.1 and a non-null view of at most 120
                // characters.
                if (person.Embeddings is not { Length: 0 }
                    || person.ReferenceEvidence is not { Length: 0 }
                    || person.Description is not { Length: <= 1200 }
                    || person.Uncertainty is not { Length: <= 600 }
                    || person.Ranges is not { Count: > 0 and <= MaximumRangesPerPerson }
                    || person.Ranges.Any(range => range == null || !double.IsFinite(range.Start)
                        || !double.IsFinite(range.End) || range.Start < 0
                        || range.End <= range.Start || range.End > Duration + .1
                        || range.View is not { Length: <= 120 }))
                    throw new IOException("云端人物候选或出场区间无效，未修改已确认的内容。");
                // The running total feeds the report-wide cap checked after the loop.
                rangeCount += person.Ranges.Count;
                continue;
            }
            // Legacy people need 1 to 32 embeddings and at most 512 stored evidence vectors. Each
            // vector has 128 finite values within ±1.001 and a squared norm of at least 0.001, so
            // an all-zero vector is rejected.
            if (person.Embeddings is not { Length: > 0 and <= 32 }
                || person.Embeddings.Any(vector => vector == null || vector.Length != 128
                    || vector.Any(value => !double.IsFinite(value) || Math.Abs(value) > 1.001)
                    || vector.Sum(value => (double)value * value) < .001)
                || person.ReferenceEvidence is not { Length: <= 512 }
                || person.ReferenceEvidence.Any(vector => vector == null || vector.Length != 128
                    || vector.Any(value => !double.IsFinite(value) || Math.Abs(value) > 1.001)
                    || vector.Sum(value => (double)value * value) < .001))
                throw new IOException("人物候选身份信息不完整，请保留原任务后检查。");
            // The effective evidence count comes from V4PeopleReferences.Evidence and is capped
            // again at 512, the same limit Merge applies to the union.
            int evidenceCount = V4PeopleReferences.Evidence(person).Length;
            if (evidenceCount > 512)
                throw new IOException("单个人物的视角证据超过 512 项，请保留当前任务后按片段分别处理。");
            referenceEvidenceCount += evidenceCount;
        }
        // 每个角色只保留 32 个具有代表性的特征；上限防止旧文件或外部修改造成超大 JSON 拖慢界面。
        if (referenceEvidenceCount > 4096)
            throw new IOException("人物视角证据过多，请保留当前任务后按片段分别处理。");
        // This is checked after the loop, so people who are each under 240 ranges can still fail
        // together; for example, 9 people with 240 ranges each total 2160.
        if (rangeCount > MaximumReportRanges)
            throw new IOException("云端出场区间过多，请保留当前任务后按片段分别处理。");
        // Ids are compared ordinally, so ids that differ only in case count as distinct, while
        // exact repeats throw.
        if (People.Select(person => person.Id).Distinct(StringComparer.Ordinal).Count() != People.Count)
            throw new IOException("人物编号重复，请重新识别。");
    }
}
