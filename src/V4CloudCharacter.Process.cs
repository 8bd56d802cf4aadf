/*
 * Runs cloud character replacement for one clip inside a cache folder keyed by a fingerprint of
 * the clip and options. Each planned span becomes a numbered slice file, and the slices are then
 * joined by ffmpeg arguments passed to RunAsync. Each changed span's JSON state file is saved
 * after every external step: input hash, upload and pending mark, task id, raw hash and output
 * hash. A rerun therefore resumes from the last saved step. A second key from FingerprintAsync
 * with the extra argument 2 is checked first, so a finished result in that folder can be returned.
 * JpegDataAsync turns the reference photo and the source-person frame into data URIs used in every
 * request.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;

namespace VideoWorkbench;

internal static partial class V4CloudCharacter
{
    /// <summary>
    /// Cloud character replacement of a whole original clip. The confirmed ranges become parts of at
    /// most 8 s (Plan); each part is uploaded with at least 2 s of context, submitted once, downloaded
    /// and cut back to its exact frames, while the frames between parts are copied from the
    /// original. The joined picture keeps the original sound, and 完成.json records the result.
    /// Every part keeps its own state, so an unknown submission is never sent twice.
    /// </summary>
    internal static async Task<string> ProcessAsync(CompositionClip clip, CharacterOptions options, string folder, Action<string> progress, CancellationToken token, IV4CloudCharacterService? service = null)
    {
        Validate(clip, options);
        service ??= new TornerexV4CharacterService();
        // The folder for this second key is only read, under its own lock, and only when it
        // already exists; nothing is created for it.
        var legacy = await FingerprintAsync(clip, options, token, 2);
        if (Directory.Exists(CacheFolder(folder, legacy)))
        {
            await using var legacyGuard = Lock(CacheFolder(folder, legacy));
            if (await LegacyCompletedAsync(CacheFolder(folder, legacy), legacy, token) is { } previous) return previous;
        }
        var fingerprint = await FingerprintAsync(clip, options, token);
        var cache = CacheFolder(folder, fingerprint);
        Directory.CreateDirectory(cache);
        // The lock from Lock(cache) is held until the method returns, so it covers every state,
        // slice and output write below.
        await using var guard = Lock(cache);
        var output = Path.Combine(cache, "换人结果.mp4");
        var completeFile = Path.Combine(cache, "完成.json");
        if (File.Exists(completeFile))
        {
            // A finished record is used only when its revision and fingerprint match and the
            // output file's hash verifies. A mismatch stops the run instead of redoing the work.
            var done = await ReadAsync<V4CloudCharacterComplete>(completeFile, token);
            if (done.Revision != Revision || done.Fingerprint != fingerprint) throw new IOException("换人完成记录与当前素材或设置不匹配，已停止提交并保留旧任务。");
            await VerifyFileAsync(output, done.OutputHash, token);
            return output;
        }
        var engine = new Transcoder();
        progress("正在核对原片画面时钟");
        // The inspected clock, with its fps and total frames, drives the plan and every
        // frame-to-second conversion below.
        var clock = await InspectClockAsync(clip, cache, token);
        var plan = Plan(clip, options, clock);
        var fps = clock.Fps;
        string photoData = await JpegDataAsync(engine, options.Photo!, Path.Combine(cache, "参考照片.jpg"), cache, token);
        string sourceData = await JpegDataAsync(engine, options.CloudTarget!.ReferenceFrame!, Path.Combine(cache, "原人物.jpg"), cache, token);
        // Makes service.PrepareAsync run at most once, and only when some part actually needs the
        // service.
        bool prepared = false;
        var slices = new List<string>();
        for (int index = 0; index < plan.Count; index++)
        {
            var span = plan[index];
            var slice = Path.Combine(cache, FormattableString.Invariant($"切片_{index:000}.mp4"));
            // Each span adds its slice path in plan order, so the concat list later follows the
            // plan.
            slices.Add(slice);
            if (!span.Changed)
            {
                // Unchanged spans are cut from the original; an existing slice file is reused
                // without a hash check.
                if (!File.Exists(slice)) await NormalizeRangeAsync(engine, clip.Source, span.StartFrame, span.Frames, clip.Info, slice, cache, token, true);
                continue;
            }
            var stateFile = Path.Combine(cache, FormattableString.Invariant($"分段_{index:000}.json"));
            // Worked example at 25 fps with 1,000 frames and a span starting at frame 100 that is
            // 30 frames long: minimumFrames = min(1000, 50) = 50, inputFrames = 50, and inputStart
            // = clamp(100 - 10, 0, 950) = 90. A span starting at frame 5 would clamp to 0.
            long minimumFrames = Math.Min(clock.Frames, (long)Math.Ceiling(2 * fps));
            long inputFrames = Math.Max(span.Frames, minimumFrames);
            long inputStart = Math.Clamp(span.StartFrame - (inputFrames - span.Frames) / 2, 0, clock.Frames - inputFrames);
            // A new state stores times in seconds: the span, the wider input window, and
            // OutputOffset, where the span begins inside the cloud result (0.4 s in the example
            // above).
            var state = File.Exists(stateFile) ? await ReadAsync<V4CloudCharacterPartState>(stateFile, token) : new V4CloudCharacterPartState
            {
                Fingerprint = fingerprint, Start = span.StartFrame / fps, End = span.EndFrame / fps,
                InputStart = inputStart / fps, InputDuration = inputFrames / fps,
                OutputOffset = (span.StartFrame - inputStart) / fps, ExactOutputDuration = span.Frames / fps
            };
            // A saved state must match the revision and fingerprint; otherwise the file is kept as
            // it is and the run stops.
            if (state.Revision != Revision || state.Fingerprint != fingerprint) throw new IOException("换人分段记录与当前设置不一致，已保留记录，不会自动重新提交。");
            // An output hash means this part is finished, so only its slice is verified.
            if (state.OutputHash.Length > 0) { await VerifyFileAsync(slice, state.OutputHash, token); continue; }
            // A part rejected earlier stops with its stored reason and is not sent again.
            if (state.RejectedStatus.HasValue) throw new IOException(state.RejectedReason);
            var input = Path.Combine(cache, FormattableString.Invariant($"云端输入_{index:000}.mp4"));
            var raw = Path.Combine(cache, FormattableString.Invariant($"云端结果_{index:000}.mp4"));
            progress($"换人第 {index + 1}/{plan.Count} 段：{state.Start:0.##}–{state.End:0.##} 秒");
            if (state.RawHash.Length == 0)
            {
                if (state.TaskId.Length == 0)
                {
                    // SubmissionPending is saved as true before SubmitAsync and cleared only after
                    // a known outcome. Finding it set with no TaskId means the earlier submit may
                    // have reached the service.
                    if (state.SubmissionPending) throw new IOException("上次换人提交的结果未知，为避免重复付费不会自动重发；请先到典名核对任务。");
                    // The input clip is rebuilt when it was never hashed or is missing; otherwise
                    // the existing file must match its saved hash.
                    if (state.InputHash.Length == 0 || !File.Exists(input))
                    {
                        await UploadRangeAsync(engine, clip.Source, inputStart, inputFrames, clip.Info, input, cache, token);
                        state.InputHash = await ProjectTransport.HashAsync(input, token);
                        await JsonStore.SaveAsync(stateFile, state, token);
                    }
                    else await VerifyFileAsync(input, state.InputHash, token);
                    if (!prepared) { await service.PrepareAsync(token); prepared = true; }
                    var uploaded = await service.UploadAsync(input, token);
                    // The upload id, its expiry (now plus RelayRetention) and the pending mark are
                    // saved before submitting, so an interrupted submit leaves all three on disk.
                    state.UploadId = uploaded.Id; state.UploadReleased = false;
                    state.UploadExpiresAt = DateTimeOffset.UtcNow + AccountClient.RelayRetention;
                    state.SubmissionPending = true;
                    await JsonStore.SaveAsync(stateFile, state, token);
                    try { state.TaskId = await service.SubmitAsync(Payload(uploaded.Url, sourceData, photoData, options, state), state.InputDuration, token); }
                    catch (BudgetNotSubmittedException)
                    {
                        // A budget refusal means nothing was submitted. The pending mark is
                        // cleared and saved with CancellationToken.None, so cancellation cannot
                        // skip the save, and the upload is released before the error is rethrown.
                        state.SubmissionPending = false; await JsonStore.SaveAsync(stateFile, state, CancellationToken.None);
                        await ReleaseUploadAsync(service, state, stateFile); throw;
                    }
                    catch (HttpRequestException error) when (DefiniteRejection(error.StatusCode))
                    {
                        // Only codes that DefiniteRejection accepts are stored as rejections. Any
                        // other exception leaves SubmissionPending saved as true, so a later run
                        // stops at the unknown-result check.
                        state.SubmissionPending = false; state.RejectedStatus = (int)error.StatusCode!; state.RejectedReason = RejectionReason(error);
                        await JsonStore.SaveAsync(stateFile, state, CancellationToken.None);
                        await ReleaseUploadAsync(service, state, stateFile);
                        throw new IOException(state.RejectedReason, error);
                    }
                    // The TaskId set by the submit is saved together with the cleared pending
                    // mark.
                    state.SubmissionPending = false;
                    await JsonStore.SaveAsync(stateFile, state, token);
                }
                if (!prepared) { await service.PrepareAsync(token); prepared = true; }
                // The download also runs for a TaskId saved by an earlier run, and it prepares the
                // service if that has not happened yet.
                await service.DownloadAsync(state.TaskId, raw, progress, token);
                await ValidateRawAsync(engine, raw, input, token);
                // The raw hash is saved before the upload is released, so a later run skips the
                // download and only verifies the file.
                state.RawHash = await ProjectTransport.HashAsync(raw, token);
                await JsonStore.SaveAsync(stateFile, state, token);
                await ReleaseUploadAsync(service, state, stateFile);
            }
            else await VerifyFileAsync(raw, state.RawHash, token);
            // The span is cut out of the raw result starting at span.StartFrame - inputStart,
            // which is frame 10 of the 50-frame input in the example above.
            await NormalizeRangeAsync(engine, raw, span.StartFrame - inputStart, span.Frames, clip.Info, slice, cache, token);
            // The output hash is saved last; its presence marks the part done.
            state.OutputHash = await ProjectTransport.HashAsync(slice, token);
            await JsonStore.SaveAsync(stateFile, state, token);
        }
        progress("正在拼接换人画面并保留原声");
        var list = Path.Combine(cache, "切片列表.txt");
        // Each path is single-quoted for the concat list, with an embedded quote written as '\''.
        // For example, a'b becomes 'a'\''b'.
        await File.WriteAllLinesAsync(list, slices.Select(path => "file '" + path.Replace("'", "'\\''", StringComparison.Ordinal) + "'"), token);
        var partial = output + ".partial.mp4";
        try
        {
            // Video comes from the joined slices (0:v:0) and audio from the original (1:a?,
            // optional). The video is re-encoded at constant frame rate using the clock's fps, and
            // the audio is copied unchanged.
            await RunAsync(engine, ["-f", "concat", "-safe", "0", "-i", list, "-i", clip.Source, "-map", "0:v:0", "-map", "1:a?", "-c:v", "libx264", "-preset", "veryfast", "-crf", "16", "-pix_fmt", "yuv420p",
                "-r", N(fps), "-fps_mode", "cfr", "-c:a", "copy", "-movflags", "+faststart", partial], cache, token);
            // The result must have exactly clock.Frames frames and the same audio hash as the
            // original. Either failure throws before the move, so no output file is written.
            var frames = await CountFramesAsync(partial, cache, token);
            if (frames != clock.Frames) throw new IOException("换人结果的画面数量与原片不一致，原片保留。");
            if (await AudioHashAsync(engine, partial, cache, token) != await AudioHashAsync(engine, clip.Source, cache, token)) throw new IOException("换人结果没有完整保留原声，原片保留。");
            File.Move(partial, output, true);
        }
        finally { DeleteTemporary(partial); }
        // The completion record is written only after the output is in place, which is why the
        // early check above can return it directly.
        var complete = new V4CloudCharacterComplete { Fingerprint = fingerprint, OutputHash = await ProjectTransport.HashAsync(output, token), Frames = clock.Frames, OriginalAudioPreserved = true };
        await JsonStore.SaveAsync(completeFile, complete, token);
        progress("云端换人已完成，请播放核对");
        return output;
    }

    /// <summary>A JPEG copy of an image, longer side at most 1280, as a data URI for the request.</summary>
    static async Task<string> JpegDataAsync(Transcoder engine, string image, string output, string folder, CancellationToken token)
    {
        // Landscape or square images get width min(1280, iw) with -2 keeping the aspect at an even
        // height; portrait images do the same on height. For example, 4000×3000 becomes 1280×960,
        // and 1080×1920 becomes 720×1280.
        await RunAsync(engine, ["-i", image, "-frames:v", "1", "-vf", "scale='if(gte(iw,ih),min(1280,iw),-2)':'if(gte(iw,ih),-2,min(1280,ih))'", "-q:v", "3", output], folder, token);
        // The whole JPEG is read and base64-encoded into the data URI.
        return "data:image/jpeg;base64," + Convert.ToBase64String(await File.ReadAllBytesAsync(output, token));
    }
}
