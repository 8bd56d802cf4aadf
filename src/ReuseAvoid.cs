/*
 * Finds, confirms and enforces picture ranges in source videos that repeat footage from reference
 * videos. ImportAsync adds validated sources or references to a session. AnalyzeAsync compares
 * every source–reference pair, caching each pair's work in a folder named from PairKey, and turns
 * every common range into a candidate that the user must mark. Exclusions needs all pairs finished
 * and every candidate marked, and returns the ranges marked to avoid. Blocked, ExpandBlockedAsync
 * and CheckDocument(Async) then keep those ranges out of mixes and timelines, and RecheckAsync
 * compares a finished video against the references again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VideoWorkbench
{
    internal static class ReuseAvoid
    {
        /// <summary>
        /// Keys come from the serialized JSON of the whole value, so any change to a source's probe
        /// info or hash gives a different key.
        /// </summary>
        static string Hash<T>(T value) => DubbingProject.Hash(JsonSerializer.Serialize(value, JsonStore.Options));

        /// <summary>
        /// The version field is part of the hashed value, so changing it changes every key and no
        /// longer matches saved pair folders or CompletedPairs entries.
        /// </summary>
        internal static string PairKey(ReuseSource source, ReuseSource reference) => Hash(new { source, reference, version = 3 });

        /// <summary>
        /// Nesting the pair key makes one range found in two different pairs give two distinct ids;
        /// AnalyzeAsync uses the id to skip candidates it already holds.
        /// </summary>
        internal static string CandidateKey(ReuseSource source, ReuseSource reference, MediaComparisonRange range) => Hash(new { pair = PairKey(source, reference), range });

        internal static void ValidateSource(ReuseSource source)
        {
            // Accepts only non-HDR video from 0.5 to 7200 seconds inclusive, with a non-blank path
            // and a SHA-256 of exactly 64 hex characters. A null source or null Info is rejected
            // too.
            if (source?.Info is null || source.Info.Kind != MediaKind.Video || source.Info.Hdr || source.Info.Duration is < .5 or > 7200 || string.IsNullOrWhiteSpace(source.Info.Path) || source.Sha256.Length != 64 || !source.Sha256.All(char.IsAsciiHexDigit)) throw new IOException("复用避让需要可读取的SDR视频，时长为0.5秒至2小时。");
        }

        internal static async Task<ReuseSource> ReadSourceAsync(string path, CancellationToken token)
        {
            var info = await new Transcoder().ProbeAsync(path, token);
            // Validation runs only after both the probe and the hash, so the source it checks
            // carries both values.
            string hash = await ProjectTransport.HashAsync(path, token);
            var source = new ReuseSource(info, hash);
            ValidateSource(source);
            return source;
        }

        internal static async Task VerifyAsync(ReuseSource source, CancellationToken token)
        {
            ValidateSource(source);
            // Checks run in order and stop at the first failure: the file must exist, its fresh
            // hash must equal the stored one, and a fresh probe must compare equal to the stored
            // Info.
            if (!File.Exists(source.Info.Path) || await ProjectTransport.HashAsync(source.Info.Path, token) != source.Sha256 || await new Transcoder().ProbeAsync(source.Info.Path, token) != source.Info) throw new IOException("避让素材或参考视频已经变化，请重新添加；原选择和已有成片保留：" + Path.GetFileName(source.Info.Path));
        }

        /// <summary>
        /// A path whose full form (case-insensitive) and hash both match an existing or
        /// already-added item is skipped silently, so repeats within one batch are dropped too.
        /// </summary>
        internal static async Task ImportAsync(ReuseAvoidSession session, IEnumerable<string> paths, bool references, CancellationToken token)
        {
            session.Validate();
            var items = references ? session.References : session.Sources;
            var added = new List<ReuseSource>();
            foreach (var path in paths)
            {
                token.ThrowIfCancellationRequested();
                var source = await ReadSourceAsync(path, token);
                if (items.Concat(added).Any(item => Path.GetFullPath(item.Info.Path).Equals(Path.GetFullPath(source.Info.Path), StringComparison.OrdinalIgnoreCase) && item.Sha256 == source.Sha256))
                    continue;
                // Same path with a different hash means the file changed since it was added, and
                // the whole import stops.
                if (items.Any(item => item.Info.Path.Equals(source.Info.Path, StringComparison.OrdinalIgnoreCase))) throw new IOException("同一路径的原视频内容已改变，请先移除原记录再重新添加。");
                added.Add(source);
            }
            // Limits count the session after this batch. Example: 12 sources already present plus
            // 9 references gives 108 comparisons, above 100, so the batch is rejected.
            int sourceCount = references ? session.Sources.Count : session.Sources.Count + added.Count;
            int referenceCount = references ? session.References.Count + added.Count : session.References.Count;
            if (sourceCount > 30 || referenceCount > 10 || (long)sourceCount * referenceCount > 100) throw new IOException("每批最多30份素材、10份参考及100组比较，请分批添加。");
            // The list changes only after every check passes, so a failure leaves the session as
            // it was.
            items.AddRange(added);
            session.Validate();
        }

        internal static async Task AnalyzeAsync(ReuseAvoidSession session, string folder, Action<string> progress, CancellationToken token, IMediaComparisonEngine? engine = null)
        {
            session.Validate();
            if (session.Sources.Count == 0 || session.References.Count == 0) throw new IOException("请添加画面素材和要避开的参考视频。");
            // All files are verified before any comparison, so a changed file stops the run before
            // any pair is saved.
            foreach (var item in session.Sources.Concat(session.References)) await VerifyAsync(item, token);
            int pair = 0;
            foreach (var source in session.Sources)
                foreach (var reference in session.References)
                {
                    token.ThrowIfCancellationRequested();
                    progress($"本机检查共同片段 · {++pair}/{session.Sources.Count * session.References.Count}");
                    string key = PairKey(source, reference);
                    // The pair folder uses the first 24 characters of the key; RecheckAsync and
                    // ValidateEvidenceAsync rebuild the same path.
                    string pairFolder = Path.Combine(folder, "共同片段", key[..24]);
                    // An existing comparison file is restored, so a rerun resumes earlier work
                    // instead of starting over.
                    var comparison = File.Exists(Path.Combine(pairFolder, "两片对比.json")) ? await MediaComparisonProduction.RestoreAsync(pairFolder, token) : new MediaComparisonSession();
                    await MediaComparisonProduction.ImportAsync(comparison, source.Info.Path, reference.Info.Path, pairFolder, p => progress(p.Stage), token, engine);
                    // The sample cap is set after import and saved before CompareAsync, so the
                    // comparison runs with it.
                    comparison.Options.MaxSamples = 240;
                    await comparison.SaveAsync(pairFolder, token);
                    var job = await MediaComparisonProduction.CompareAsync(comparison, pairFolder, p => progress(p.Stage), token, engine);
                    var result = await MediaComparisonProduction.ReadResultAsync(comparison, job, token);
                    // A pair that can't be compared stops the run rather than counting as having
                    // no shared footage.
                    if (!result.Comparable) throw new IOException("有一组画面尚不可比较，请检查对应素材；不会将读取失败当作没有重复。");
                    foreach (var range in result.CommonRanges)
                    {
                        string id = CandidateKey(source, reference, range);
                        if (!session.Candidates.Any(candidate => candidate.Id == id))
                            session.Candidates.Add(new ReuseCandidate { Id = id, Source = source, Reference = reference, Range = range, PairFolder = pairFolder, JobId = job.Id });
                    }
                    if (!session.CompletedPairs.Contains(key)) session.CompletedPairs.Add(key);
                    session.Validate();
                    // The session is saved after each pair, so finished pairs and their candidates
                    // survive a later failure or cancellation.
                    await JsonStore.SaveAsync(Path.Combine(folder, "避让选择.json"), session, token);
                }
        }

        internal static List<ReuseExclusion> Exclusions(ReuseAvoidSession session)
        {
            session.Validate();
            // CompletedPairs must equal exactly the set of current pair keys; an extra key left
            // from a removed file fails as well. Any candidate not yet marked (Avoid null) also
            // blocks.
            if (!session.Sources.SelectMany(source => session.References.Select(reference => PairKey(source, reference))).ToHashSet(StringComparer.Ordinal).SetEquals(session.CompletedPairs) || session.Sources.Count == 0 || session.References.Count == 0 || session.Candidates.Any(candidate => candidate.Avoid is null)) throw new IOException("请完成全部比较，并逐项确认共同片段；没有共同片段时也请先检查比较报告。");
            // Only candidates marked true whose source and reference are still in the session
            // become exclusions. The range is the source side (FirstStart/FirstEnd), and the
            // candidate id is kept as evidence.
            return session.Candidates.Where(candidate => candidate.Avoid == true && session.Sources.Contains(candidate.Source) && session.References.Contains(candidate.Reference)).Select(candidate => new ReuseExclusion(candidate.Source.Info.Path, candidate.Source.Sha256, candidate.Range.FirstStart, candidate.Range.FirstEnd, candidate.Id, candidate.Reference.Sha256)).ToList();
        }

        internal static void ValidateExclusions(IReadOnlyList<ReuseExclusion> exclusions, IReadOnlyList<VideoInfo> materials)
        {
            // Each range must find its material by path (case-insensitive) and carry three
            // 64-character hex values. Its bounds must be finite, with 0 ≤ Start < End ≤ Duration
            // + 0.1 seconds of slack.
            if (exclusions.Count > 2400) throw new IOException("避让范围过多，请分批制作。");
            foreach (var range in exclusions)
            {
                var material = materials.FirstOrDefault(material => material.Path.Equals(range.Source, StringComparison.OrdinalIgnoreCase));
                if (material is null || material.Kind != MediaKind.Video || range.SourceHash.Length != 64 || !range.SourceHash.All(char.IsAsciiHexDigit) || range.ReferenceHash.Length != 64 || !range.ReferenceHash.All(char.IsAsciiHexDigit) || range.Evidence.Length != 64 || !range.Evidence.All(char.IsAsciiHexDigit) || !double.IsFinite(range.Start) || !double.IsFinite(range.End) || range.Start < 0 || range.End <= range.Start || range.End > material.Duration + .1) throw new IOException("已确认避让范围与当前素材不一致，请返回复用避让检查。");
            }
        }

        /// <summary>
        /// Matches by path and clamps End to the material's duration. First throws
        /// InvalidOperationException if no material has the range's path.
        /// </summary>
        internal static IReadOnlyList<SmartMixUsedRange> Blocked(SmartMixOptions options) => options.ExcludedRanges.Select(range => new SmartMixUsedRange(range.Source, range.Start, Math.Min(range.End, options.Materials.First(material => material.Path.Equals(range.Source, StringComparison.OrdinalIgnoreCase)).Duration), false)).ToArray();

        /// <summary>
        /// Matches exclusions by content hash instead of path, so a renamed copy of an avoided file
        /// is blocked too. Every material is hashed, unless there are no exclusions.
        /// </summary>
        internal static async Task<IReadOnlyList<SmartMixUsedRange>> ExpandBlockedAsync(SmartMixOptions options, CancellationToken token)
        {
            if (options.ExcludedRanges.Count == 0) return Array.Empty<SmartMixUsedRange>();
            var result = new List<SmartMixUsedRange>();
            foreach (var material in options.Materials)
            {
                string hash = await ProjectTransport.HashAsync(material.Path, token);
                foreach (var range in options.ExcludedRanges.Where(range => range.SourceHash.Equals(hash, StringComparison.OrdinalIgnoreCase))) result.Add(new SmartMixUsedRange(material.Path, range.Start, Math.Min(range.End, material.Duration), false));
            }
            return result;
        }

        internal static SmartMixOptions CreateMix(ReuseAvoidSession session, CompositionDocument document)
        {
            var options = SmartMixOptions.NewTask(null);
            options.Materials = session.Sources.Select(source => source.Info).ToList();
            // Exclusions throws unless analysis is complete and every candidate is marked, so a
            // mix can't be created early.
            options.ExcludedRanges = Exclusions(session);
            options.ReuseReferences = session.References.ToList();
            // A "source" aspect ratio is turned into 9:16; any other value passes through.
            options.Ratio = document.AspectRatio == "source" ? "9:16" : document.AspectRatio;
            // Caption texts are ordered by start time and joined with newlines to form the single
            // input text.
            string transcript = string.Join("\n", document.Project.Captions.Cues.OrderBy(cue => cue.Start).Select(cue => cue.Text));
            options.Inputs = [new SmartMixInput { Name = "避让后混剪", Text = transcript }];
            return options;
        }

        internal static async Task ValidateEvidenceAsync(ReuseAvoidSession session, string folder, CancellationToken token)
        {
            // Called only for its checks; the returned list is discarded.
            Exclusions(session);
            foreach (var item in session.Sources.Concat(session.References)) await VerifyAsync(item, token);
            foreach (var source in session.Sources)
                foreach (var reference in session.References)
                {
                    var comparison = await MediaComparisonSession.LoadAsync(Path.Combine(folder, "共同片段", PairKey(source, reference)[..24]));
                    var job = MediaComparisonProduction.CurrentJob(comparison) ?? throw new IOException("避让证据缺失，请恢复原比较任务。");
                    await MediaComparisonProduction.ValidateCurrentAsync(comparison, job, token);
                    var result = await MediaComparisonProduction.ReadResultAsync(comparison, job, token);
                    var expected = session.Candidates.Where(candidate => candidate.Source == source && candidate.Reference == reference).ToArray();
                    // The saved job must be comparable and match both stored hashes. The pair's
                    // candidates must equal the saved common ranges one for one, by count and
                    // membership, and all carry this job's id.
                    if (!result.Comparable || job.First.Sha256 != source.Sha256 || job.Second.Sha256 != reference.Sha256 || expected.Length != result.CommonRanges.Count || expected.Any(candidate => candidate.JobId != job.Id || !result.CommonRanges.Contains(candidate.Range))) throw new IOException("避让范围与已保存比较结果不一致，请恢复原比较任务。");
                }
        }

        internal static async Task<string> RecheckAsync(string video, IReadOnlyList<ReuseSource> references, string folder, Action<string> progress, CancellationToken token, IMediaComparisonEngine? engine = null)
        {
            // 1 to 10 references, the same cap ImportAsync sets on references.
            if (references.Count is < 1 or > 10) throw new IOException("请先设置1至10份避让参考。");
            // The finished video must pass the same rules as any source: SDR, 0.5 s to 2 h.
            var generated = await ReadSourceAsync(video, token);
            var reports = new List<object>();
            foreach (var reference in references)
            {
                await VerifyAsync(reference, token);
                // Built like PairKey but with the finished video, and stored under a separate
                // folder, so rechecks never reuse source-pair folders.
                string key = Hash(new { generated, reference, version = 3 });
                string pairFolder = Path.Combine(folder, "成片复核", key[..24]);
                var comparison = File.Exists(Path.Combine(pairFolder, "两片对比.json")) ? await MediaComparisonProduction.RestoreAsync(pairFolder, token) : new MediaComparisonSession();
                await MediaComparisonProduction.ImportAsync(comparison, video, reference.Info.Path, pairFolder, p => progress(p.Stage), token, engine);
                var job = await MediaComparisonProduction.CompareAsync(comparison, pairFolder, p => progress(p.Stage), token, engine);
                var result = await MediaComparisonProduction.ReadResultAsync(comparison, job, token);
                if (!result.Comparable) throw new IOException("成片复核没有完成，成片保留；请检查后继续。");
                string html = Path.Combine(pairFolder, "共同片段报告.html");
                // An existing HTML report is kept, not exported again.
                if (!File.Exists(html)) await MediaComparisonProduction.ExportReportAsync(comparison, job, html, token);
                reports.Add(new { reference, result.Summary, result.CommonRanges, result.Scores, report = html });
            }
            string output = Path.Combine(folder, "复用避让复核.json");
            await JsonStore.SaveAsync(output, new { generated, reviews = reports, passed = true, subset = false }, token);
            return output;
        }

        internal static void CheckDocument(CompositionDocument document, IReadOnlyList<ReuseExclusion> exclusions)
        {
            // Only picture tracks are checked. Overlap uses a 1e-6 s margin, so touching edges
            // pass. Example: clip 10–12 against range 12–15 gives 12 > 12.000001 false, so no
            // conflict.
            foreach (var clip in document.Project.Tracks.Where(track => !track.AudioOnly).SelectMany(track => track.Clips))
                if (exclusions.Any(range => range.Source.Equals(clip.Source, StringComparison.OrdinalIgnoreCase) && clip.Start < range.End - .000001 && clip.End > range.Start + .000001)) throw new IOException("当前镜头使用了已确认避开的来源范围，请替换画面再输出。手动修改和原声音保留。");
        }

        internal static async Task CheckDocumentAsync(CompositionDocument document, IReadOnlyList<ReuseExclusion> exclusions, CancellationToken token)
        {
            // The fast path check runs first; the hash check below then catches copies of the same
            // content under other names.
            CheckDocument(document, exclusions);
            if (exclusions.Count == 0) return;
            // Clips are grouped by source path (case-insensitive), so each file is hashed once
            // however many clips use it.
            foreach (var group in document.Project.Tracks.Where(track => !track.AudioOnly).SelectMany(track => track.Clips).GroupBy(clip => clip.Source, StringComparer.OrdinalIgnoreCase))
            {
                string hash = await ProjectTransport.HashAsync(group.Key, token);
                if (exclusions.Any(range => range.SourceHash.Equals(hash, StringComparison.OrdinalIgnoreCase) && group.Any(clip => clip.Start < range.End - .000001 && clip.End > range.Start + .000001))) throw new IOException("当前镜头使用了已确认避开的文件内容，改名副本也需要避开这个范围；请换其他画面。");
            }
        }
    }
}
