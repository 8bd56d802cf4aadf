/*
 * Wraps a cloud character-replacement service behind IV4CloudCharacterService. PrepareAsync must
 * run first: it checks the account setup and the login, then builds the client that SubmitAsync
 * and DownloadAsync need. Uploads and their removal go through AccountClient's relay instead of
 * that client. The part-state class records one segment's timing, hashes, upload, task and
 * rejection details, and the two records hold frame spans and a frame rate with a frame count.
 */
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

/// <summary>云端人物换人：上传、提交、下载与清理中转视频。</summary>
internal sealed class TornerexV4CharacterService : IV4CloudCharacterService
{
    TornerexClient? client;
    public async Task PrepareAsync(CancellationToken token)
    {
        AiAccountSetup.Ensure(AiService.Tornerex, token);
        // A cached user skips the restore call; if restoring fails, preparation stops before any
        // client exists.
        if (AccountClient.User == null && !await AccountClient.RestoreAsync(token)) throw new IOException("请先登录软件，再进行云端换人。");
        client = new TornerexClient(AiAccountSetup.Key(AiService.Tornerex, CancellationToken.None), null, null);
    }
    public Task<(string Id, string Url)> UploadAsync(string path, CancellationToken token) => AccountClient.RelayVideoAsync(path, token);
    /// <summary>
    /// The quote bills twice the clip length because input and output are both charged per second
    /// and output is expected to match input; a 10 s segment is quoted as 20 billable seconds.
    /// </summary>
    public async Task<string> SubmitAsync(object payload, double seconds, CancellationToken token)
    {
        // 典名按输入与输出视频秒数分别计费。
        var quote = new SpendingQuote("云端人物替换", "tornerex:wan2.7-videoedit:video", (decimal)seconds * 2,
            .602084m, "按典名公开720P价格估算（2026-10-15核对）：输入视频与输出视频均按秒计费，包含为短范围补足的输入上下文；预计输出与输入等长，实际以典名账单为准。");
        // Calling this before PrepareAsync throws InvalidOperationException instead of sending a
        // request.
        var result = await (client ?? throw new InvalidOperationException("云端换人尚未准备。")).RequestAsync("video/generation", payload, token, true, quote);
        string? value = result.GetProperty("data").GetProperty("task_id").GetString();
        // A blank task id, one over 300 characters, or one with control characters is rejected;
        // the request was already sent, so the caller must not simply resubmit.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 300 || value.Any(char.IsControl)) throw new IOException("服务未返回有效任务编号，请先核对典名任务，软件不会自动再次提交。");
        return value;
    }
    public Task DownloadAsync(string taskId, string output, Action<string> progress, CancellationToken token) => (client ?? throw new InvalidOperationException("云端换人尚未准备。")).DownloadVideoAsync(taskId, output, progress, token);
    /// <summary>
    /// Removal uses its own 8 second timeout rather than a caller token, so cleanup cannot hang
    /// indefinitely.
    /// </summary>
    public async Task RemoveAsync(string id) { using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8)); await AccountClient.RemoveRelayAsync(id, timeout.Token); }
}
/// <summary>换人阶段的可核对分段；仅描述输出画面，不修改配音。</summary>
internal sealed class V4CloudCharacterPartState
{
    public int Revision { get; set; } = 3; public string Fingerprint { get; set; } = "";
    public double Start { get; set; } public double End { get; set; }
    public double InputStart { get; set; } public double InputDuration { get; set; }
    public double OutputOffset { get; set; } public double ExactOutputDuration { get; set; }
    public string InputHash { get; set; } = ""; public string RawHash { get; set; } = ""; public string OutputHash { get; set; } = "";
    public string UploadId { get; set; } = ""; public DateTimeOffset UploadExpiresAt { get; set; } public bool UploadReleased { get; set; }
    public string TaskId { get; set; } = ""; public bool SubmissionPending { get; set; }
    public int? RejectedStatus { get; set; } public string RejectedReason { get; set; } = "";
}
internal sealed record V4CloudCharacterSpan(long StartFrame, long EndFrame, bool Changed)
{
    /// <summary>
    /// Counts EndFrame minus StartFrame, so a span from 100 to 150 gives 50 frames; a span whose
    /// end comes before its start gives a negative count.
    /// </summary>
    internal long Frames => EndFrame - StartFrame;
}
internal sealed record V4CloudCharacterClock(double Fps, long Frames);
