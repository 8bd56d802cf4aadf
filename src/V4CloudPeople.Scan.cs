/*
 * Runs cloud people recognition on a session's original video and stores the report on the
 * session. A JSON state file in the session's cloud folder holds the upload id, the pending and
 * rejection marks and each raw answer. It is saved around every paid call, so a rerun reuses saved
 * answers and refuses to resend a call left pending. The analysis answer becomes a report. ffmpeg
 * then cuts a reference frame for each person, a second call supplies portrait boxes, and
 * 240-pixel-high portraits are cut before the report is validated and saved.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace VideoWorkbench;

internal static partial class V4CloudPeople
{
    /// <summary>
    /// Cloud people recognition of the session's original video: one relay upload and one paid
    /// analysis, then the reference frames, one paid portrait grounding and the portraits. Every
    /// answer is saved in the state file before it is used, and a submission whose answer never
    /// came back is not sent again.
    /// </summary>
    internal static async Task<V4PeopleReport> ScanAsync(V4Session session, Action<string> progress, CancellationToken token, IV4CloudPeopleService? service)
    {
        service ??= new TornerexV4PeopleService();
        var clip = session.Original.Project.Clips.FirstOrDefault(item => item.Info.Kind == MediaKind.Video) ?? throw new IOException("原片没有可用视频。");
        if (!string.Equals(await ProjectTransport.HashAsync(clip.Source, token), session.OriginalHash, StringComparison.OrdinalIgnoreCase))
            throw new IOException("原片完整性检查未通过，请保留任务后重新导入。");
        string folder = V4People.CloudFolder(session);
        Directory.CreateDirectory(folder);
        progress("正在准备人物识别用的原片副本");
        string video = await AdvancedProduction.VideoAsync(clip, Path.Combine(folder, "原片副本"), token);
        VideoInfo info = await new Transcoder().ProbeAsync(video, token);
        // IsFinite rejects NaN and infinite durations. The upper bound of 120.2 leaves a small
        // margin above two minutes.
        if (!double.IsFinite(info.Duration) || info.Duration < 2 || info.Duration > 120.2) throw new IOException("云端人物识别支持 2 至 120 秒的视频。");
        string stateFile = Path.Combine(folder, "识别记录.json");
        var state = File.Exists(stateFile) ? JsonSerializer.Deserialize<V4CloudPeopleState>(await File.ReadAllTextAsync(stateFile, token), JsonStore.Options) ?? new() : new();
        // && binds tighter than ||, so a differing source hash counts only when one was recorded.
        // A fresh state with an empty hash accepts the current original, while any revision or
        // model difference always stops.
        if (state.Revision != Revision || state.Model != Model || state.SourceHash.Length > 0 && state.SourceHash != session.OriginalHash)
            throw new IOException("人物识别记录与当前原片或版本不一致，已保留记录，不会自动重新提交。");
        state.SourceHash = session.OriginalHash;
        if (state.Rejected.Length > 0) throw new IOException("云端拒绝了这段视频的人物分析：" + state.Rejected);
        // Only a state without an analysis answer makes the paid calls. A saved answer is reused,
        // so a rerun after a later step fails does not pay again.
        if (state.Answer.Length == 0)
        {
            if (state.SubmissionPending) throw new IOException("上次人物分析已提交但没有收到答复，为避免重复付费不会自动重发；请稍后到典名核对。");
            await service.PrepareAsync(token);
            progress("正在上传临时视频，供云端人物分析");
            var uploaded = await service.UploadAsync(video, token);
            state.UploadId = uploaded.Id;
            await JsonStore.SaveAsync(stateFile, state, token);
            try
            {
                state.SubmissionPending = true;
                // The pending mark is on disk before the paid request. If the process ends during
                // the call, the next run stops at the pending check instead of resubmitting.
                await JsonStore.SaveAsync(stateFile, state, token);
                progress("云端正在分析人物与出场片段");
                JsonElement root;
                try { root = await service.AnalyzeAsync(uploaded.Url, info.Duration, token); }
                catch (BudgetNotSubmittedException) { state.SubmissionPending = false; throw; }
                // A request the service refused outright was not run, so it is recorded as rejected
                // instead of pending.
                catch (HttpRequestException exception) when (exception.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.UnprocessableContent)
                {
                    state.SubmissionPending = false; state.Rejected = exception.Message[..Math.Min(500, exception.Message.Length)];
                    throw;
                }
                (state.Answer, state.RequestId) = ReadAnswer(root);
                state.SubmissionPending = false;
            }
            finally
            {
                // This runs whether the analysis succeeded or failed. The state is saved with
                // CancellationToken.None, so a cancelled scan still records its answer, its
                // rejection or a cleared pending mark.
                await service.RemoveAsync(state.UploadId);
                state.UploadId = "";
                await JsonStore.SaveAsync(stateFile, state, CancellationToken.None);
            }
        }
        var report = Parse(state.Answer, session.OriginalHash, info, folder, state.RequestId);
        progress("正在截取人物代表画面");
        var ffmpeg = ProcessRunner.Locate("ffmpeg");
        foreach (var person in report.People)
        {
            var at = person.Appearances[0].At;
            // The seek time is kept at least 0.05 s before the end and not below zero. For a 30 s
            // video, an appearance at 31 s is cut at 29.95 s.
            await ProcessRunner.RunAsync(ffmpeg, ["-v", "error", "-nostdin", "-y", "-ss", AdvancedProduction.N(Math.Min(at, Math.Max(0, info.Duration - .05))), "-i", video, "-frames:v", "1", "-q:v", "2", person.ReferenceFrame], folder, token);
            if (!File.Exists(person.ReferenceFrame)) throw new IOException("人物代表画面截取失败。");
        }
        if (report.People.Count > 0)
        {
            if (state.LocationAnswer.Length == 0)
            {
                if (state.LocationPending) throw new IOException("上次头像定位已提交但没有收到答复，为避免重复付费不会自动重发；视频分析已保留。");
                await service.PrepareAsync(token);
                state.LocationPending = true;
                await JsonStore.SaveAsync(stateFile, state, token);
                progress("云端正在定位人物头像");
                try { (state.LocationAnswer, state.LocationRequestId) = ReadAnswer(await service.LocateAsync(report.People, token)); }
                catch (BudgetNotSubmittedException) { state.LocationPending = false; throw; }
                finally { await JsonStore.SaveAsync(stateFile, state, CancellationToken.None); }
                state.LocationPending = false;
                await JsonStore.SaveAsync(stateFile, state, token);
            }
            V4CloudGrounding.Apply(state.LocationAnswer, report, state.LocationRequestId);
        }
        foreach (var person in report.People)
        {
            // A located face is cropped from the reference frame; otherwise the whole frame is the portrait.
            var box = person.PortraitBox;
            // PortraitBox holds left, top, width and height as fractions of the frame. Width and
            // height are truncated to even pixels, e.g. 0.25 of a 1920-wide frame gives 480, and
            // scale=-2:240 keeps the aspect with an even width.
            var filter = box.Length == 4
                ? $"crop=trunc(iw*{AdvancedProduction.N(box[2])}/2)*2:trunc(ih*{AdvancedProduction.N(box[3])}/2)*2:trunc(iw*{AdvancedProduction.N(box[0])}):trunc(ih*{AdvancedProduction.N(box[1])}),scale=-2:240"
                : "scale=-2:240";
            await ProcessRunner.RunAsync(ffmpeg, ["-v", "error", "-nostdin", "-y", "-i", person.ReferenceFrame, "-vf", filter, "-frames:v", "1", "-q:v", "2", person.Thumbnail], folder, token);
        }
        report.Validate(folder, session.OriginalHash);
        session.People = report;
        if (report.People.All(person => person.Id != session.SelectedPersonId)) session.SelectedPersonId = "";
        await session.SaveAsync(token);
        progress($"已识别 {report.People.Count} 个人物候选，请核对出场片段");
        return report;
    }
}
