/*
 * Removes burned-in subtitles from a clip through a cloud video-edit model and returns one merged
 * video file. CleanAsync cuts the clip into equal parts of at most 8 seconds and uploads each one.
 * It submits one task per part with the body built by Payload, downloads the result and pastes
 * back only the selected rectangle over the original part. Each part keeps its progress in a JSON
 * record inside a folder keyed by a hash of the inputs, so a rerun reuses finished parts and
 * resumes waiting on a submitted task instead of submitting again. RemoveUploadAsync deletes the
 * relay copy once a part is finished or its submission was refused.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace VideoWorkbench;

internal static class CloudSubtitleRemoval
{
    internal const string Model = "wan2.7-videoedit";

    /// <summary>
    /// Builds the request body. box holds left, top, width and height as fractions of the frame,
    /// and the prompt restates them in percent.
    /// </summary>
    internal static object Payload(string url, double[] box)
    {
        // Only absolute https URLs and boxes inside the frame pass. The 1.001 limit tolerates
        // rounding, so x 0.5 with width 0.5005 is still accepted.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? address) || address.Scheme != "https" || box.Length != 4
            || box.Any(v => !double.IsFinite(v)) || box[0] < 0 || box[1] < 0 || box[2] <= 0 || box[3] <= 0
            || box[0] + box[2] > 1.001 || box[1] + box[3] > 1.001)
            throw new IOException("请选择有效的字幕区域。");
        Func<double, string> n = AdvancedProduction.N;
        string prompt = $"只清除视频1中矩形区域内已经印在画面上的字幕文字，自然补全字幕背后的原始背景。区域左上角为画面宽度{n(box[0] * 100)}%、高度{n(box[1] * 100)}%，区域宽{n(box[2] * 100)}%、高{n(box[3] * 100)}%。保留人物身份、服装、表情、动作、镜头、原有构图和时序，不增加新物体或文字，不改变字幕区域外内容，不改变声音。";
        return new
        {
            model = Model,
            input = new { prompt, video = new[] { new { type = "video", url } } },
            parameters = new { resolution = "720P", seed = 0, output_source = "origin", return_video_directly = false, prompt_extend = false }
        };
    }

    internal static async Task<string> CleanAsync(
        CompositionClip clip, double[] box, string root, Action<string> progress, CancellationToken token, bool preview = false, double at = 0)
    {
        // These limits are checked before any account or network work, so an unsuitable clip fails
        // before anything is uploaded.
        if (clip.Duration is < 2 or > 120) throw new IOException("典名云端处理支持2秒至2分钟的片段，请先在轨道中剪短；更长内容可分段处理或选择本机AI。");
        if (clip.Info.AudioTracks > 1) throw new IOException("这段素材包含多条声音，请先重新转码为一条声音后再做云端处理。");
        AiAccountSetup.Ensure(AiService.Tornerex, token);
        if (AccountClient.User is null && !await AccountClient.RestoreAsync(token)) throw new IOException("请先登录软件，再使用云端处理。");
        // The cache key covers the source file's hash, trim, direction, box, preview window and
        // model, so a change to any of these gives a new folder and parts made for other settings
        // are not reused.
        string hash = DubbingProject.Hash(JsonSerializer.Serialize(new { source = await ProjectTransport.HashAsync(clip.Source, token), clip.Start, clip.End, clip.Reversed, box, preview, at, model = Model }, JsonStore.Options));
        string folder = Path.Combine(root, "典名处理", hash[..20]);
        Directory.CreateDirectory(folder);
        string source = await AdvancedProduction.VideoAsync(clip, folder, token);
        Transcoder engine = new();
        Func<double, string> n = AdvancedProduction.N;
        // A preview processes at most 3 seconds starting at at, clamped so the window stays inside
        // the clip. A full run starts at 0.
        double length = preview ? Math.Min(3, clip.Duration) : clip.Duration;
        double start = preview ? Math.Clamp(at, 0, clip.Duration - length) : 0;
        // Parts are equal and no longer than 8 seconds: a 20-second clip gives 3 parts of about
        // 6.67 seconds, and a 3-second preview gives one part.
        int count = (int)Math.Ceiling(length / 8);
        double interval = length / count;
        List<string> results = [];
        TornerexClient client = new(AiAccountSetup.Key(AiService.Tornerex)!); int index = 0;
        while (index < count)
        {
            token.ThrowIfCancellationRequested();
            progress($"典名 AI · {(preview ? "短段预览" : "清除字幕")} {index + 1}/{count}");
            string part = Path.Combine(folder, index.ToString("D3"));
            Directory.CreateDirectory(part);
            string input = Path.Combine(part, "输入.mp4"), raw = Path.Combine(part, "云端结果.mp4"), output = Path.Combine(part, "处理后.mp4"), stateFile = Path.Combine(part, "处理记录.json");
            CloudEditPart state = await StudioStorage.ReadAsync(stateFile, () => new CloudEditPart());
            // A saved output hash marks a finished part. It is reused only while the file still
            // matches that hash; otherwise the run stops rather than mix in altered material.
            if (state.OutputHash.Length > 0)
            {
                if (!File.Exists(output) || await ProjectTransport.HashAsync(output, token) != state.OutputHash)
                    throw new IOException("已处理片段发生变化，请保留当前任务并重新创建任务。");
                results.Add(output); index++; continue;
            }
            if (!File.Exists(input))
            {
                // Encoding under a temporary name and moving it afterwards means input exists only
                // once it is complete and checked. The finally removes any leftover temporary
                // file.
                string temporary = input + ".partial.mp4";
                try
                {
                    // Scales the longer side to at most 1280 pixels, forces even dimensions and
                    // square pixels, and keeps audio only if the source has it.
                    await ProcessRunner.RunAsync(engine.Ffmpeg, [
                        "-v", "error", "-y", "-ss", n(start + index * interval), "-i", source, "-t", n(interval), "-map", "0:v:0", "-map", "0:a?",
                        "-vf", "scale='if(gte(iw,ih),min(1280,iw),-2)':'if(gte(iw,ih),-2,min(1280,ih))',scale=trunc(iw/2)*2:trunc(ih/2)*2,setsar=1",
                        "-c:v", "libx264", "-preset", "veryfast", "-b:v", "2M",
                        "-pix_fmt", "yuv420p", "-c:a", "aac", "-movflags", "+faststart", temporary], folder, token);
                    VideoInfo prepared = await engine.ProbeAsync(temporary, token);
                    // A part must last 2 to 10.05 seconds, be at least 240 pixels each way and be
                    // at most 32 MiB (32 << 20 bytes); a part that fails stops the run.
                    if (prepared.Duration is < 2 or > 10.05 || prepared.Width < 240 || prepared.Height < 240
                        || new FileInfo(temporary).Length > 32L << 20)
                        throw new IOException("素材尺寸或片段长度不适合典名云端处理，请使用本机AI或先调整素材。");
                    File.Move(temporary, input);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            if (state.TaskId.Length == 0)
            {
                // 顺序写入可避免超时应答导致的重复提交；临时文件保留交给账户服务过期清理。
                if (state.SubmissionPending)
                    throw new IOException("上次云端提交结果尚未确认。请先到典名查看任务，避免重复付费；本次不会自动再次提交。");
                // Each submission attempt uploads afresh, and the upload id is recorded so
                // RemoveUploadAsync can delete it later.
                var uploaded = await AccountClient.RelayVideoAsync(input, token);
                state.UploadId = uploaded.Id;
                // 平台若收到请求但响应中断，可能无任务编号；此时保留上传文件避免未知扣费输入被删除。
                state.SubmissionPending = true;
                // The pending flag is saved before the request, so a crash or lost response leaves
                // it set and the next run stops at the check above.
                await JsonStore.SaveAsync(stateFile, state);
                JsonElement response;
                try { response = await client.RequestAsync("video/generation", Payload(uploaded.Url, box), token); }
                catch (BudgetNotSubmittedException) { state.SubmissionPending = false; await JsonStore.SaveAsync(stateFile, state); await RemoveUploadAsync(state.UploadId); throw; }
                string? taskId = response.GetProperty("data").GetProperty("task_id").GetString();
                // A reply without a task id also leaves the flag set, so later runs will not
                // resubmit this part.
                if (string.IsNullOrWhiteSpace(taskId)) throw new IOException("云端暂未返回处理记录，请到典名查看本次任务；软件不会重复提交。");
                state.TaskId = taskId;
                state.SubmissionPending = false; await JsonStore.SaveAsync(stateFile, state);
            }
            // An existing raw file skips the download; otherwise waiting on the same saved task id
            // resumes after an interruption.
            if (!File.Exists(raw)) await client.DownloadVideoAsync(state.TaskId, raw, _ => progress("典名 AI 正在处理，暂停后可继续等待同一任务。"), token);
            VideoInfo inputInfo = await engine.ProbeAsync(input, token), cloudInfo = await engine.ProbeAsync(raw, token);
            if (Math.Abs(inputInfo.Duration - cloudInfo.Duration) > 0.15) throw new IOException("云端结果时长与素材不一致，未应用到轨道。请检查云端结果或改用本机AI。");
            // The box becomes even pixel values, with the origin rounded down and the size rounded
            // up, then clamped to fit. At 1280x720 with box 0.1, 0.8, 0.333, 0.15 this gives left
            // 128, top 576, width 428 and height 108.
            int left = (int)(box[0] * inputInfo.Width / 2.0) * 2, top = (int)(box[1] * inputInfo.Height / 2.0) * 2;
            int rawWidth = (int)Math.Ceiling(box[2] * inputInfo.Width / 2.0) * 2, rawHeight = (int)Math.Ceiling(box[3] * inputInfo.Height / 2.0) * 2;
            int width = Math.Clamp(rawWidth, 2, inputInfo.Width - left), height = Math.Clamp(rawHeight, 2, inputInfo.Height - top);
            // The cloud result is scaled to the input size, and only the box is cropped and
            // overlaid. Pixels outside the box therefore come from the original part, and audio is
            // copied from the input.
            string graph = $"[1:v]scale={inputInfo.Width}:{inputInfo.Height},setsar=1,crop={width}:{height}:{left}:{top}[repair];[0:v][repair]overlay={left}:{top}:shortest=1[v]";
            await ProcessRunner.RunAsync(engine.Ffmpeg, ["-v", "error", "-y", "-i", input, "-i", raw, "-filter_complex", graph, "-map", "[v]", "-map", "0:a?", "-t", n(inputInfo.Duration), "-c:v", "libx264", "-preset", "veryfast", "-crf", "18", "-pix_fmt", "yuv420p", "-c:a", "copy", "-movflags", "+faststart", output], folder, token);
            VideoInfo info = await engine.ProbeAsync(output, token);
            if (Math.Abs(info.Duration - inputInfo.Duration) > 0.12 || info.AudioTracks != inputInfo.AudioTracks) throw new IOException("处理结果未通过检查，原片段已保留。");
            // The hash is saved only after the output passes the checks, which makes this part
            // final for later runs.
            state.OutputHash = await ProjectTransport.HashAsync(output, token);
            await JsonStore.SaveAsync(stateFile, state, token);
            results.Add(output);
            // The relay copy is removed only after the finished part has been recorded.
            await RemoveUploadAsync(state.UploadId);
            index++;
        }
        string list = Path.Combine(folder, "合并.txt");
        // Lines follow the concat list quoting: backslashes become slashes, and each single quote
        // closes the quoted text, adds an escaped quote and reopens it.
        await File.WriteAllLinesAsync(list, results.Select(p => "file '" + p.Replace("\\", "/").Replace("'", "'\\''") + "'"), token);
        string merged = Path.Combine(folder, preview ? "预览.mp4" : "成品.mp4");
        // Parts are joined by stream copy without re-encoding, relying on their shared encoding
        // settings; -safe 0 allows the absolute paths in the list.
        await ProcessRunner.RunAsync(engine.Ffmpeg, ["-v", "error", "-y", "-f", "concat", "-safe", "0", "-i", list, "-c", "copy", "-movflags", "+faststart", merged], folder, token);
        VideoInfo check = await engine.ProbeAsync(merged, token);
        // The merged length is compared with the requested length rather than the clip's, so a
        // preview is checked against its own window.
        if (Math.Abs(check.Duration - length) > 0.15 || check.AudioTracks != clip.Info.AudioTracks) throw new IOException("合并后的时长或声音未通过检查，原片段已保留。");
        return merged;
    }

    private static async Task RemoveUploadAsync(string id)
    {
        // An empty id means nothing was uploaded.
        if (id.Length == 0) return;
        // Removal gets its own 8-second timeout instead of the caller's token. Network, I/O and
        // timeout failures are only logged by type name and do not fail the run.
        try { using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8)); await AccountClient.RemoveRelayAsync(id, timeout.Token); }
        catch (Exception ex) when (ex is IOException or HttpRequestException or OperationCanceledException) { Trace.TraceWarning("Temporary video removal deferred: {0}", ex.GetType().Name); }
    }
}
