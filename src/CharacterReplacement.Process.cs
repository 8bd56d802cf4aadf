/*
 * Runs a paid cloud character replacement over a timeline clip, one part at a time, and stitches
 * the parts into one checked video. ProcessAsync hashes the clip and the photo to pick a work
 * folder, holds a folder lock, and returns early when the completion record matches the current
 * revision. Each part keeps a JSON record that is saved after every step, so a rerun skips any
 * cut, submission or download that still holds. A rerun also refuses to resubmit when an earlier
 * submission's outcome is unknown. ClientAsync and PhotoDataAsync are called only when a part
 * first needs generation.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace VideoWorkbench;

internal static partial class CharacterReplacement
{
    /// <summary>What one part has been through, so a paid submission is never sent twice.</summary>
    private sealed class PartRecord
    {
        /// <summary>
        /// Hash of the cut input clip; an empty value or a mismatch makes the part be cut again.
        /// </summary>
        public string InputHash { get; set; } = "";
        /// <summary>
        /// Id of the relayed upload, cleared once the upload is removed after a download or a
        /// rejection.
        /// </summary>
        public string UploadId { get; set; } = "";
        public string TaskId { get; set; } = "";
        /// <summary>
        /// Set before the generation request and cleared once a task id arrives or the request is
        /// known not to have been sent. Left true after a crash, it blocks an automatic resend.
        /// </summary>
        public bool SubmissionPending { get; set; }
        /// <summary>
        /// Hash of the downloaded cloud result, used like InputHash to skip a second download.
        /// </summary>
        public string RawHash { get; set; } = "";
        /// <summary>
        /// Service rejection text; when it is non-empty, every later run of this part stops with
        /// that message.
        /// </summary>
        public string Rejected { get; set; } = "";
    }

    /// <summary>
    /// Character replacement of a timeline clip: the preview covers at most 3 s from PreviewAt, a
    /// full run the whole clip in parts of at most 8 s that are merged afterwards. Each part is
    /// uploaded, generated once, downloaded and blended back over the original by ComposeAsync.
    /// The result and 完成.json land in 人物替换/&lt;key&gt;; a finished result is reused.
    /// </summary>
    internal static async Task<string> ProcessAsync(CompositionClip clip, CharacterOptions options, bool preview, string root, Action<string> progress, CancellationToken token)
    {
        Validate(clip, options);
        var sourceHash = await ProjectTransport.HashAsync(clip.Source, token);
        var photoHash = await ProjectTransport.HashAsync(options.Photo, token);
        var folder = Path.Combine(root, "人物替换", Identity(clip, options, preview, sourceHash, photoHash));
        Directory.CreateDirectory(folder);
        // The lock is held until ProcessAsync returns, so two runs never work in the same folder
        // at once.
        await using var guard = await LockAsync(folder, progress, token);
        var revision = CompositionRevision(options);
        // The stored result is returned only when the completion record matches this composition
        // revision.
        if (await CompletedAsync(folder, token, revision) is { } done) return done;
        var (duration, offset) = Range(clip, options, preview);
        var engine = new Transcoder();
        progress("正在准备原片段");
        var copy = await AdvancedProduction.VideoAsync(clip, folder, token);
        // Example: 20 s gives ceil(2.5) = 3 parts of 6.667 s. The 1e-9 keeps a duration a hair
        // over 16 s from rounding at 2 parts up to 3.
        var parts = Math.Max(1, (int)Math.Ceiling(duration / 8 - 1e-9));
        var composed = new List<string>();
        TornerexClient? client = null;
        string? photoData = null;
        for (var index = 0; index < parts; index++)
        {
            // Parts are equal slices, so part 3 of a 20 s clip at offset 0 starts at 13.333 s.
            var partStart = offset + duration * index / parts;
            var partDuration = duration / parts;
            var part = Path.Combine(folder, (index + 1).ToString("000", System.Globalization.CultureInfo.InvariantCulture));
            Directory.CreateDirectory(part);
            var recordFile = Path.Combine(part, "处理记录.json");
            // A missing record file, or one that deserializes to null, starts the part fresh.
            var record = File.Exists(recordFile) ? JsonSerializer.Deserialize<PartRecord>(await File.ReadAllTextAsync(recordFile, token), JsonStore.Options) ?? new() : new PartRecord();
            if (record.Rejected.Length > 0) throw new IOException(record.Rejected);
            var input = Path.Combine(part, "输入.mp4");
            var raw = Path.Combine(part, "云端结果.mp4");
            var result = Path.Combine(part, "合成.mp4");
            // The path is added before the part is processed, so the merge order matches the part
            // order.
            composed.Add(result);
            if (record.InputHash.Length == 0 || !File.Exists(input) || await ProjectTransport.HashAsync(input, token) != record.InputHash)
            {
                // Cutting a part again after it was submitted could pay for a second generation,
                // so the run stops instead.
                if (record.TaskId.Length > 0 || record.SubmissionPending) throw new IOException("已提交片段的输入文件已变化，为避免重复付费已停止；原片段保留。");
                await ProcessRunner.RunAsync(engine.Ffmpeg, ["-v", "error", "-nostdin", "-y", "-ss", AdvancedProduction.N(partStart), "-t", AdvancedProduction.N(partDuration), "-i", copy,
                    "-map", "0:v:0", "-map", "0:a?", "-c:v", "libx264", "-preset", "veryfast", "-crf", "18", "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", "192k", "-movflags", "+faststart", input], part, token);
                // The hash is saved at once, so a later run keeps this cut.
                record.InputHash = await ProjectTransport.HashAsync(input, token);
                await JsonStore.SaveAsync(recordFile, record, token);
            }
            progress(parts == 1 ? "正在生成人物替换" : $"正在生成人物替换：第 {index + 1}/{parts} 段");
            if (record.RawHash.Length == 0 || !File.Exists(raw) || await ProjectTransport.HashAsync(raw, token) != record.RawHash)
            {
                client ??= await ClientAsync(token);
                if (record.TaskId.Length == 0)
                {
                    if (record.SubmissionPending) throw new IOException("上次提交结果未知，为避免重复付费不会自动重发；请先到典名核对任务。原片段保留。");
                    photoData ??= await PhotoDataAsync(engine, options.Photo, folder, token);
                    var uploaded = await AccountClient.RelayVideoAsync(input, token);
                    // The record is saved with SubmissionPending before the request, so a crash
                    // during the call leaves a mark that stops the next run.
                    record.UploadId = uploaded.Id; record.SubmissionPending = true;
                    await JsonStore.SaveAsync(recordFile, record, token);
                    try
                    {
                        // Input and output seconds are both billed, hence partDuration times 2 at
                        // the given per-second rate.
                        var quote = new SpendingQuote(preview ? "人物替换短段" : "人物替换", "tornerex:wan2.7-videoedit:video", (decimal)partDuration * 2, .602084m, "按典名公开720P价格估算：输入视频与输出视频均按秒计费，实际以典名账单为准。");
                        var answer = await client.RequestAsync("video/generation", Payload(uploaded.Url, photoData, options), token, true, quote);
                        var taskId = answer.GetProperty("data").GetProperty("task_id").GetString();
                        // A missing or malformed id still stops the run. The finally block then
                        // saves the record with SubmissionPending still set, since the request may
                        // have been billed.
                        if (string.IsNullOrWhiteSpace(taskId) || taskId.Length > 300 || taskId.Any(char.IsControl)) throw new IOException("服务未返回有效任务编号，请先核对典名任务，软件不会自动再次提交。");
                        record.TaskId = taskId; record.SubmissionPending = false;
                    }
                    catch (BudgetNotSubmittedException)
                    {
                        // BudgetNotSubmittedException means nothing was sent, so the part may be
                        // submitted again and its upload is dropped.
                        record.SubmissionPending = false;
                        await RemoveUploadAsync(record.UploadId); record.UploadId = "";
                        throw;
                    }
                    catch (HttpRequestException error) when (error.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.UnprocessableContent)
                    {
                        // These statuses count as a final rejection, stored so that later runs
                        // stop with the same reason.
                        record.SubmissionPending = false; record.Rejected = ServiceReason(error);
                        await RemoveUploadAsync(record.UploadId); record.UploadId = "";
                        throw new IOException(record.Rejected, error);
                    }
                    finally { await JsonStore.SaveAsync(recordFile, record, CancellationToken.None); }
                }
                // Runs both for a fresh task id and for one kept from an earlier run.
                try { await client.DownloadVideoAsync(record.TaskId, raw, progress, token); }
                catch (Exception error) when (ServiceRejected(error))
                {
                    record.Rejected = ServiceReason(error);
                    await RemoveUploadAsync(record.UploadId); record.UploadId = "";
                    await JsonStore.SaveAsync(recordFile, record, CancellationToken.None);
                    throw new IOException(record.Rejected, error);
                }
                // The upload is removed only after a successful download.
                await RemoveUploadAsync(record.UploadId); record.UploadId = "";
                record.RawHash = await ProjectTransport.HashAsync(raw, token);
                await JsonStore.SaveAsync(recordFile, record, token);
            }
            string? maskCache = null;
            // The body check runs only when a target person is chosen and the whole body, not just
            // the face, is replaced.
            if (options.TargetEmbeddings is not null && !options.FaceOnly)
            {
                progress("正在检查所选人物的身体范围");
                var inspection = await AdvancedRuntime.ExecuteAsync(new Dictionary<string, object?>
                {
                    ["action"] = "character-check", ["video"] = input, ["box"] = options.Box, ["faceOnly"] = options.FaceOnly,
                    ["targetEmbeddings"] = options.TargetEmbeddings, ["at"] = Math.Clamp(options.PreviewAt - partStart, 0, partDuration),
                    ["output"] = Path.Combine(part, "检查"), ["ffmpeg"] = engine.Ffmpeg
                }, Path.Combine(part, "检查"), progress, token);
                maskCache = OriginalMaskCache(inspection, part);
            }
            progress("正在把替换画面合回原片");
            await ComposeAsync(input, raw, options.Box, result, token, progress, options.FaceOnly, options.TargetEmbeddings, maskCache);
        }
        var output = Path.Combine(folder, "换人结果.mp4");
        var partial = output + ".partial.mp4";
        try
        {
            // Clears any partial file left over from an interrupted run.
            await RemoveTemporaryAsync(partial);
            if (composed.Count == 1) File.Copy(composed[0], partial, true);
            else
            {
                progress("正在合并各段结果");
                var list = Path.Combine(folder, "合并列表.txt");
                // Each single quote in a path becomes '\'' so the concat list keeps valid quoting.
                await File.WriteAllLinesAsync(list, composed.Select(path => "file '" + path.Replace("'", "'\\''", StringComparison.Ordinal) + "'"), token);
                await ProcessRunner.RunAsync(engine.Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "concat", "-safe", "0", "-i", list, "-map", "0:v:0", "-map", "0:a?",
                    "-c:v", "libx264", "-preset", "veryfast", "-crf", "18", "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", "192k", "-movflags", "+faststart", partial], folder, token);
            }
            var info = await engine.ProbeAsync(partial, token);
            // The tolerance grows with the part count: three parts allow .12 + 2 × .05 = .22 s.
            // The audio track count must also match the clip's.
            if (Math.Abs(info.Duration - duration) > .12 + (composed.Count - 1) * .05 || info.AudioTracks != clip.Info.AudioTracks)
                throw new IOException("人物替换结果的时长或声音未通过检查，原片段保留。");
            // The finished name appears only after the checks pass.
            File.Move(partial, output, true);
        }
        finally { await RemoveTemporaryAsync(partial); }
        // Written last, so the early return above only ever sees a fully checked result.
        await JsonStore.SaveAsync(Path.Combine(folder, "完成.json"), new { Hash = await ProjectTransport.HashAsync(output, token), ComposeRevision = revision, MergeRevision, Duration = duration }, token);
        return output;
    }

    /// <summary>The Tornerex client for generation; needs a saved key and a signed-in account.</summary>
    static async Task<TornerexClient> ClientAsync(CancellationToken token)
    {
        AiAccountSetup.Ensure(AiService.Tornerex, token);
        // A saved sign-in is restored before the run gives up.
        if (AccountClient.User is null && !await AccountClient.RestoreAsync(token)) throw new IOException("请先登录软件，再进行人物替换。");
        return new TornerexClient(AiAccountSetup.Key(AiService.Tornerex, token));
    }

    /// <summary>The photo as a JPEG data URL, longer side at most 1280.</summary>
    static async Task<string> PhotoDataAsync(Transcoder engine, string photo, string folder, CancellationToken token)
    {
        var jpeg = Path.Combine(folder, "参考照片.jpg");
        // The longer side is capped at 1280 and the other side keeps the aspect at an even size,
        // so a 4000×3000 photo becomes 1280×960.
        await ProcessRunner.RunAsync(engine.Ffmpeg, ["-v", "error", "-nostdin", "-y", "-i", photo, "-frames:v", "1", "-vf", "scale='if(gte(iw,ih),min(1280,iw),-2)':'if(gte(iw,ih),-2,min(1280,ih))'", "-q:v", "3", jpeg], folder, token);
        return "data:image/jpeg;base64," + Convert.ToBase64String(await File.ReadAllBytesAsync(jpeg, token));
    }
}
