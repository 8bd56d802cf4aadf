/*
 * Runs two paid speech jobs against a remote service: text-to-speech read from a streamed event
 * reply, and batch recognition through one submit call followed by polling. Each job lives in its
 * own directory, named from a hash of the account and request, and holds a receipt.json whose
 * State goes from not-submitted to pending and then to complete or failed. Before any network call
 * the job reserves spending and writes a submit.fence file that cannot be overwritten, so a crash
 * after that point blocks resubmission. Results are parsed only from stored, hashed reply files
 * and rechecked before being cached in result.json or reused. An in-process gate per directory, an
 * exclusive lock file and the shared ApiSlots semaphore serialise the work.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace VideoWorkbench;

/// <summary>
/// Instances differ only in how they get credentials, which HTTP client they use and how they
/// reserve spending; gates, API slots and the HTTP root are static and shared by every instance in
/// the process.
/// </summary>
internal sealed class VolcSpeechClient : IVolcSpeechClient
{
    /// <summary>
    /// Price keys identify the billing unit for each SpendingQuote: characters for synthesis, hours
    /// for recognition.
    /// </summary>
    internal const string TtsPriceKey = "volcengine:seed-tts-2.0:character";
    internal const string AsrPriceKey = "volcengine:seedasr.auc:hour";
    /// <summary>
    /// Sent as X-Api-Resource-Id by Message so the service routes the call to the matching model.
    /// </summary>
    internal const string TtsResource = "seed-tts-2.0";
    internal const string AsrResource = "volc.seedasr.auc";
    internal const string TtsDocumentation = "https://docs.volcengine.com/docs/DoubaoVoice/unidirectional-streaming-text-to-speech-http?lang=zh";
    internal const string AsrDocumentation = "https://docs.volcengine.com/docs/DoubaoVoice/task-submission-http-1?lang=zh";
    /// <summary>
    /// Read once per process. A non-empty variable has all trailing slashes trimmed and exactly one
    /// added back, so endpoint paths such as "tts/unidirectional/sse" can be appended directly.
    /// </summary>
    private static readonly string ApiRoot = Environment.GetEnvironmentVariable("VIDEOWORKBENCH_VOLC_SPEECH_BASE") is { Length: > 0 } value ? value.TrimEnd('/') + "/" : "https://openspeech.bytedance.com/api/v3/";
    /// <summary>
    /// Part of every identity hash and checked against each receipt's Version. Changing it maps all
    /// jobs to new directories, and older receipts fail LoadReceiptAsync validation.
    /// </summary>
    private const int Revision = 1;
    /// <summary>
    /// Byte cap on the raw synthesis stream. It is enforced while streaming by BoundedReadStream
    /// and again on the saved file by ReadSynthesisAsync.
    /// </summary>
    private const long MaximumTtsReplyBytes = 32_000_000;
    /// <summary>
    /// Used unless a client is injected. Automatic redirects are off, so EnsureOriginalEndpoint can
    /// treat any changed request URI as an error; cookies are off; connection setup is limited to
    /// 25 seconds and a whole request to six minutes.
    /// </summary>
    private static readonly HttpClient Shared = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(25)
    }) { Timeout = TimeSpan.FromMinutes(6) };
    /// <summary>
    /// One semaphore per job directory, compared ignoring case, and never removed. Callers use
    /// WaitAsync(0), so a second concurrent call for the same job fails at once instead of queueing
    /// behind the first.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Process-wide limit of two outstanding service calls across every instance and both job
    /// kinds; recognition polling gives its slot back while it sleeps.
    /// </summary>
    private static readonly SemaphoreSlim ApiSlots = new(2, 2);
    private readonly Func<CancellationToken, Task<VolcSpeechCredentials>> credentials;
    private readonly HttpClient http;
    private readonly Func<SpendingQuote, CancellationToken, Task> reserve;
    /// <summary>
    /// RecognizeAsync rejects values below zero or above one minute before doing any work.
    /// </summary>
    internal TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Upper bound on query calls in one RecognizeAsync run; it must lie between 1 and 3600. When
    /// it runs out the job stays pending and can be resumed.
    /// </summary>
    internal int MaximumQueries { get; init; } = 300;

    /// <summary>
    /// Credentials are required; the HTTP client defaults to Shared and the spending reservation to
    /// Spending.ReserveAsync, so tests can replace both.
    /// </summary>
    internal VolcSpeechClient(Func<CancellationToken, Task<VolcSpeechCredentials>> credentials, HttpClient? http = null,
        Func<SpendingQuote, CancellationToken, Task>? reserve = null)
    {
        this.credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        this.http = http ?? Shared;
        this.reserve = reserve ?? ReserveDefaultAsync;
    }

    /// <summary>
    /// Loads the settings again on every credential request, so each job sees the credentials
    /// current at its start.
    /// </summary>
    internal static VolcSpeechClient CreateDefault()
        => new(token =>
        {
            token.ThrowIfCancellationRequested();
            return Task.FromResult(VolcSpeechSettings.Load().ReadCredentials());
        });

    private static async Task ReserveDefaultAsync(SpendingQuote quote, CancellationToken token) => await Spending.ReserveAsync(quote, token);

    /// <summary>
    /// Synthesis flow: snapshot and validate the request, derive the job directory, take the gate
    /// and lock, and then either reuse a verified complete result, or submit once and store the raw
    /// stream, or resume from a stored stream. In every case audio and word timings come only from
    /// the saved events.ndjson file.
    /// </summary>
    public async Task<VolcSpeechSynthesisResult> SynthesizeAsync(VolcSpeechSynthesisRequest request, string folder,
        Action<string> progress, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(request); ArgumentNullException.ThrowIfNull(progress);
        // The JSON round trip gives a private copy, so changes the caller makes after this point
        // cannot alter the payload or identity computed below.
        request = Snapshot(request); request.Validate(); token.ThrowIfCancellationRequested();
        var account = await CredentialsAsync(token);
        var payload = SynthesisPayload(request);
        // The identity covers the serialized payload (text, voice, speed, instruction, language),
        // the hashed account, the duration limit and Revision. Changing any of them gives a
        // different directory and therefore a new charge.
        var identity = Hash(new { revision = Revision, kind = "tts", account = Account(account),
            payload, request.Language, request.MaximumSeconds });
        // Only the first 24 hex characters of the identity name the directory; LoadReceiptAsync
        // compares the full identity stored in the receipt.
        var directory = DirectoryFor(folder, "tts", identity);
        var stateFile = Path.Combine(directory, "receipt.json");
        var gate = Gates.GetOrAdd(directory, _ => new SemaphoreSlim(1, 1));
        // Non-blocking acquire: a second caller for the same job in this process gets an
        // IOException at once.
        if (!await gate.WaitAsync(0, token)) throw new IOException("这段火山旁白正在处理，请等待或暂停后恢复。");
        try
        {
            // The lock file is held until the method returns, which keeps another process from
            // working in the same directory at the same time.
            using var lease = Lease(directory);
            var state = await LoadReceiptAsync(directory, "tts", identity, token);
            // A complete job is rechecked (paths, hashes, probed duration, word coverage) before
            // reuse. Reused results get a fresh ReceiptHash because the receipt may have been
            // rewritten since the result was saved.
            if (state.State == "complete")
            {
                var cached = await ReadResultAsync<VolcSpeechSynthesisResult>(directory, state, token);
                await VerifySynthesisAsync(cached, directory, request, token);
                cached.Reused = true;
                cached.ReceiptPath = stateFile;
                cached.ReceiptHash = await FileHashAsync(stateFile, token);
                progress("复用已核验的火山旁白和真实字时间，没有再次合成收费");
                return cached;
            }
            var raw = Path.Combine(directory, "events.ndjson");
            string reply;
            // Only a job that has never been fenced is submitted. A pending job skips this block
            // and is rebuilt from the events file it already has.
            if (state.State == "not-submitted")
            {
                // A reply file with no fence cannot be matched to a known submission, so the job
                // stops instead of overwriting it with a second paid call.
                if (File.Exists(raw)) throw new IOException("发现没有提交围栏的火山语音答复，停止处理，不重新生成。");
                // The API slot is taken before the reservation, so quota is only reserved for a
                // call that is about to be made.
                await ApiSlots.WaitAsync(token);
                try
                {
                    // Order matters here. If the reservation throws, nothing has been written and
                    // the job stays not-submitted. Once the fence exists, LoadReceiptAsync never
                    // again reports not-submitted, so this job can never send a second paid
                    // request.
                    await reserve(TtsQuote(request.Text), token);
                    await CreateFenceAsync(directory, state, token);
                    state.State = "pending"; state.RawFile = "events.ndjson";
                    // Saved with CancellationToken.None so the pending marker reaches disk even
                    // when the caller's token is already cancelled.
                    await SaveAsync(stateFile, state, CancellationToken.None); progress("火山豆包语音合成 2.0 正在生成旁白，保留原始答复，未知受理不重复提交");
                    try
                    {
                        // The request id header carries the receipt's RequestId, which stays the
                        // same for the life of the job.
                        using var message = Message("tts/unidirectional/sse", TtsResource, state.RequestId, account, false, payload);
                        message.Headers.TryAddWithoutValidation("Accept", "text/event-stream");
                        // Asks the service to include usage in the reply; ReadSynthesisAsync takes
                        // the largest usage.text_words value as BilledCharacters.
                        message.Headers.TryAddWithoutValidation("X-Control-Require-Usage-Tokens-Return", "*");
                        // ResponseHeadersRead lets the body stream straight into events.ndjson
                        // instead of being buffered whole in memory.
                        using var response = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token);
                        // Status and log id are stored before the redirect check and the body
                        // read, so they survive a failure in either.
                        state.HttpStatus = (int)response.StatusCode;
                        state.LogId = Header(response, "X-Tt-Logid");
                        await SaveAsync(stateFile, state, CancellationToken.None);
                        EnsureOriginalEndpoint(response, message.RequestUri);
                        if (!response.IsSuccessStatusCode)
                        {
                            // Error bodies are capped at 32,000 and have the secret removed before
                            // being written to http-error.txt.
                            var text = Redact(await TornerexClient.ReadBoundedAsync(response.Content, 32_000, token), account.Secret);
                            reply = text;
                            await File.WriteAllTextAsync(Path.Combine(directory, "http-error.txt"), reply, CancellationToken.None);
                            throw new IOException($"火山语音返回 HTTP {state.HttpStatus}，答复已保存，不自动重新生成。");
                        }
                        // From here on the stream itself is the proof of what was billed. Any
                        // failure leaves whatever part of the file was written for the finally
                        // block to hash.
                        await StoreSseAsync(response.Content, raw, account.Secret, token);
                    }
                    catch (OperationCanceledException) { state.Error = "操作已暂停，原始答复和任务编号保留。"; throw; }
                    catch (Exception error)
                    {
                        // The stored error text has the secret removed and is cut to 600
                        // characters by SafeError.
                        state.Error = SafeError(error, account.Secret);
                        // Any other failure becomes an IOException. The fence and receipt remain,
                        // so a later call resumes from the saved reply instead of submitting
                        // again.
                        throw new IOException("火山旁白受理或返回未完整确认，已保留本次围栏与答复，不自动重新收费。" + state.Error);
                    }
                    finally { if (File.Exists(raw)) state.RawHash = await FileHashAsync(raw, CancellationToken.None); await SaveAsync(stateFile, state, CancellationToken.None); }
                }
                finally { ApiSlots.Release(); }
            }
            // A resumed or fresh job must have the events file and a 64-character hash that still
            // matches it. A pending job whose stream was never saved fails here on every later
            // call and is never resent.
            if (!File.Exists(raw) || state.RawHash.Length != 64 || await FileHashAsync(raw, token) != state.RawHash)
                throw new IOException("上次火山旁白的完整答复缺失或已变化，请核对服务账单；不会自动重新生成。");
            // A stream cut off midway is still parsed here and then rejected for lacking the
            // completion event, so half an audio clip never counts as a success.
            var data = await ReadSynthesisAsync(raw, request, token);
            var audioFile = Path.Combine(directory, "speech.mp3");
            // The audio is always rebuilt from the raw events. An existing speech.mp3 must match
            // those bytes exactly; otherwise it is written once with CreateNew.
            var audioHash = Convert.ToHexString(SHA256.HashData(data.Audio));
            if (File.Exists(audioFile)) { if (await FileHashAsync(audioFile, token) != audioHash) throw new IOException("已付费火山语音文件与原答复不一致，停止恢复。"); }
            else await WriteNewAsync(audioFile, data.Audio, token);
            var result = new VolcSpeechSynthesisResult { AudioPath = audioFile, AudioHash = audioHash,
                Info = await new Transcoder().ProbeAsync(audioFile, token), Words = data.Words,
                RawPath = raw, RawHash = state.RawHash, RequestId = state.RequestId, BilledCharacters = data.BilledCharacters };
            // The same checks used for cached results are applied before the result is recorded as
            // complete.
            await VerifySynthesisAsync(result, directory, request, token);
            // Decodes the whole first audio stream to a null output with -xerror, so a corrupt
            // frame fails the job before it is marked complete.
            await ProcessRunner.RunAsync(new Transcoder().Ffmpeg,
            [
                "-v", "error", "-nostdin", "-xerror", "-i", audioFile, "-map", "0:a:0", "-f", "null", "-"
            ], directory, token);
            // Writes result.json, stores its hash in the receipt and only then sets State to
            // complete.
            await SaveResultAsync(directory, result, state, token);
            result.ReceiptPath = stateFile;
            result.ReceiptHash = await FileHashAsync(stateFile, token);
            progress($"火山旁白已完成：{result.Info.Duration:0.##} 秒，保存 {result.Words.Count} 个真实字词时间");
            return result;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Recognition flow: recover or validate the receipt, reuse a complete result, turn a failed
    /// receipt into a typed failure or back into pending, submit once when never fenced, then poll
    /// the same task until it succeeds, fails for good or MaximumQueries runs out. Every reply is
    /// saved to its own file before it is acted on.
    /// </summary>
    public async Task<VolcSpeechRecognitionResult> RecognizeAsync(VolcSpeechRecognitionRequest request, string folder,
        Action<string> progress, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(request); ArgumentNullException.ThrowIfNull(progress);
        request = Snapshot(request); request.Validate(); token.ThrowIfCancellationRequested();
        // Bounds the polling policy before any credentials, files or calls are touched.
        if (PollInterval < TimeSpan.Zero || PollInterval > TimeSpan.FromMinutes(1) || MaximumQueries is < 1 or > 3600)
            throw new IOException("火山识别查询策略无效。");
        var account = await CredentialsAsync(token);
        // The base identity covers the source audio hash, its duration, format, rate, language,
        // speaker separation, hashed account and Revision.
        var base64Identity = Hash(new { revision = Revision, kind = "asr", account = Account(account),
            request.SourceHash, request.DurationSeconds, request.Format, request.SampleRate,
            request.Language, request.SeparateSpeakers });
        // A non-empty AttemptId wraps the base identity, which gives a retry a new directory, a
        // new RequestId and a new fence. An empty AttemptId keeps the base identity, so the same
        // input always lands in the same job.
        var identity = request.AttemptId.Length == 0 ? base64Identity :
            Hash(new { identity = base64Identity, attempt = request.AttemptId });
        var directory = DirectoryFor(folder, "asr", identity);
        var stateFile = Path.Combine(directory, "receipt.json");
        var gate = Gates.GetOrAdd(directory, _ => new SemaphoreSlim(1, 1));
        if (!await gate.WaitAsync(0, token)) throw new IOException("这份火山对白识别任务正在处理，请等待或暂停后恢复。");
        try
        {
            using var lease = Lease(directory);
            var state = await LoadReceiptAsync(directory, "asr", identity, token);
            // When the last stored reply is the submit reply, it is read again from disk. If it
            // shows an accepted submission with a usable task id, that id is recovered; this
            // undoes an earlier failed marking that the reply does not support.
            if (state.State is "pending" or "failed" && state.RawHash.Length == 64
                && state.RawFile.StartsWith("submit_", StringComparison.Ordinal))
            {
                var originalReply = await ReadReplyAsync(directory, state, token);
                if (AcceptedRecognitionSubmission(originalReply) && TryProviderTaskId(originalReply.Body, state.RequestId, out var recoveredTask))
                {
                    // A task id already saved in the receipt must parse as the same GUID as the
                    // recovered one; a mismatch means two different tasks and stops the job.
                    if (state.ProviderTaskId.Length > 0 && (!Guid.TryParse(state.ProviderTaskId, out var savedTask)
                        || savedTask != Guid.Parse(recoveredTask)))
                        throw new IOException("火山识别的上游任务编号与已保存提交答复不同，停止自动查询。");
                    // The id is written, and the state reset to pending, only when it was missing
                    // or the job was marked failed; otherwise the receipt is left untouched.
                    if (state.ProviderTaskId.Length == 0 || state.State == "failed")
                    {
                        state.ProviderTaskId = recoveredTask;
                        state.State = "pending";
                        await SaveAsync(stateFile, state, CancellationToken.None);
                        progress("已从原提交答复恢复火山任务编号，只查询已受理任务，没有重新提交或预留费用");
                    }
                }
            }
            // A resume-only call never creates a fence or reserves spending, so a job that was
            // never submitted ends here with BudgetNotSubmittedException.
            if (request.ResumeOnly && state.State == "not-submitted")
                throw new BudgetNotSubmittedException("这份火山识别没有可查询的已提交围栏；请重新确认本次费用后开始，恢复操作不会偷偷创建新收费任务。");
            // A complete recognition is rechecked against its stored reply and the request before
            // reuse, just as synthesis results are.
            if (state.State == "complete")
            {
                var cached = await ReadResultAsync<VolcSpeechRecognitionResult>(directory, state, token);
                await VerifyRecognitionAsync(cached, directory, request, token);
                cached.Reused = true;
                cached.ReceiptPath = stateFile;
                cached.ReceiptHash = await FileHashAsync(stateFile, token);
                progress("复用已核验的火山对白和真实时间，没有再次识别收费");
                return cached;
            }
            // A failed receipt is rebuilt into a failure from its stored reply. Only a proven
            // terminal failure or a submit conflict is raised to the caller; anything weaker is
            // set back to pending and polled again under the original task id.
            if (state.State is "failed")
            {
                var failedPhase = state.RawFile.StartsWith("submit_", StringComparison.Ordinal) ? "submit" : "query";
                var failureReply = await ReadReplyAsync(directory, state, token);
                var failure = await RecognitionFailureAsync(directory, state, failureReply, token);
                var (_, failureIsSubmitConflict) = RecognitionFailureDisposition(failureReply, failedPhase, QueryTaskId(state));
                if (failure.CanRetry || failureIsSubmitConflict)
                    throw new VolcSpeechRecognitionFailedException(failure);
                state.State = "pending";
                state.Error = "旧失败标记不能证明任务已终止，继续核对原任务，不重新提交。";
                await SaveAsync(stateFile, state, CancellationToken.None);
                progress("原答复尚不能证明识别任务已终止，只查询原请求编号，不创建新收费任务");
            }
            // holdsSlot records whether this call currently owns an API slot. Polling releases the
            // slot during each delay, and if reacquiring throws, the finally block must not
            // release a slot that is not held.
            await ApiSlots.WaitAsync(token);
            var holdsSlot = true;
            try
            {
                HttpRequestMessage? message;
                // Same order as synthesis: reserve, create the fence, save pending, and only then
                // submit.
                if (state.State == "not-submitted")
                {
                    await reserve(RecognitionQuote(request.DurationSeconds), token);
                    await CreateFenceAsync(directory, state, token);
                    state.State = "pending"; await SaveAsync(stateFile, state, CancellationToken.None);
                    try
                    {
                        progress("火山豆包录音识别 2.0 正在受理原片音轨，提交一次后只查询同一任务");
                        using (message = Message("auc/bigmodel/submit", AsrResource, state.RequestId, account, true, RecognitionPayload(request)))
                        {
                            message.Headers.TryAddWithoutValidation("X-Api-Sequence", "-1");
                            // The submit reply is stored in a new file and becomes RawFile before
                            // its status is examined, so any later decision can be traced back to
                            // saved bytes.
                            var submission = await SendReplyAsync(message, account, token);
                            state.RawFile = Path.GetFileName(await StoreReplyAsync(directory, "submit", submission, state, token));
                            state.RawHash = await FileHashAsync(Path.Combine(directory, state.RawFile), token);
                            // Success codes 20000000, 20000001 and 20000002 with a 2xx status
                            // count as acceptance; every other reply is classified by
                            // RecognitionFailureDisposition.
                            if (submission.HttpStatus is < 200 or >= 300 || submission.StatusCode is not ("20000000" or "20000001" or "20000002"))
                            {
                                var (terminal, conflict) = RecognitionFailureDisposition(submission, "submit", state.RequestId);
                                // A terminal or conflicting submit reply marks the job failed with
                                // a typed exception. Any other uncertain reply keeps it pending,
                                // so a resume only queries and never resubmits.
                                if (terminal || conflict)
                                {
                                    state.State = "failed";
                                    await SaveAsync(stateFile, state, CancellationToken.None);
                                    throw new VolcSpeechRecognitionFailedException(await RecognitionFailureAsync(directory, state, submission, token));
                                }
                                await SaveAsync(stateFile, state, CancellationToken.None);
                                throw new IOException("火山识别受理尚不能确认，原始答复和请求编号已保存，只能继续查询原任务，不会重新提交。" + SafeRecognitionMessage(submission));
                            }
                            // An accepted reply whose task_id is present but is not a non-empty
                            // GUID cannot be queried safely, so the job is marked failed.
                            if (!TryProviderTaskId(submission.Body, state.RequestId, out var providerTask))
                            {
                                state.State = "failed";
                                await SaveAsync(stateFile, state, CancellationToken.None);
                                throw new VolcSpeechRecognitionFailedException(await RecognitionFailureAsync(directory, state, submission, token));
                            }
                            state.ProviderTaskId = providerTask;
                            await SaveAsync(stateFile, state, CancellationToken.None);
                        }
                    }
                    catch (VolcSpeechRecognitionFailedException)
                    {
                        throw;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception error)
                    {
                        state.Error = SafeError(error, account.Secret);
                        await SaveAsync(stateFile, state, CancellationToken.None);
                        throw new IOException("火山识别提交答复需核对；恢复时只查询已存任务，不重新提交。" + state.Error);
                    }
                }
                // On resume, a stored query reply that already reports success or no speech is
                // finished directly, without a new call.
                if (state.RawHash.Length == 64 && state.RawFile.StartsWith("query_", StringComparison.Ordinal))
                {
                    var existingReply = await ReadReplyAsync(directory, state, token);
                    // A stored query reply naming a different task is treated as proof of mixed
                    // tasks, and the job is marked failed.
                    if (HasTaskIdConflict(existingReply, QueryTaskId(state)))
                    {
                        state.State = "failed";
                        await SaveAsync(stateFile, state, CancellationToken.None);
                        throw new VolcSpeechRecognitionFailedException(await RecognitionFailureAsync(directory, state, existingReply, token));
                    }
                    if (existingReply.HttpStatus is >= 200 and < 300 && existingReply.StatusCode is "20000000" or "20000003")
                        return await FinishRecognitionAsync(request, directory, state, existingReply, progress, token);
                }
                // Each pass sends one query, stores and hashes the reply, saves the receipt and
                // only then classifies the reply. A crash between calls therefore always leaves
                // the latest reply on disk.
                for (var attempt = 0; attempt < MaximumQueries; attempt++)
                {
                    token.ThrowIfCancellationRequested();
                    // The slot is freed for the wait between queries so other jobs can use it,
                    // then taken back before the next call.
                    if (attempt > 0)
                    {
                        ApiSlots.Release(); holdsSlot = false;
                        await Task.Delay(PollInterval, token);
                        await ApiSlots.WaitAsync(token); holdsSlot = true;
                    }
                    // Queries identify the task through the request id header, using
                    // ProviderTaskId when known and otherwise the original RequestId, with an
                    // empty JSON body.
                    using (message = Message("auc/bigmodel/query", AsrResource, QueryTaskId(state), account, true, "{}"))
                    {
                        var reply = await SendReplyAsync(message, account, token);
                        // The query count is persisted, so it keeps counting across resumed runs.
                        state.Queries++;
                        state.RawFile = Path.GetFileName(await StoreReplyAsync(directory, "query", reply, state, token));
                        state.RawHash = await FileHashAsync(Path.Combine(directory, state.RawFile), token);
                        await SaveAsync(stateFile, state, CancellationToken.None);
                        if (HasTaskIdConflict(reply, QueryTaskId(state)))
                        {
                            state.State = "failed";
                            await SaveAsync(stateFile, state, CancellationToken.None);
                            throw new VolcSpeechRecognitionFailedException(await RecognitionFailureAsync(directory, state, reply, token));
                        }
                        // A non-2xx query reply leaves the task id and state untouched; the next
                        // call polls the same task.
                        if (reply.HttpStatus is < 200 or >= 300)
                            throw new IOException($"火山识别查询返回 HTTP {reply.HttpStatus}，任务编号保留，未重新提交。" + SafeRecognitionMessage(reply));
                        // 20000000 is a finished result and 20000003 is finished with no speech;
                        // ParseRecognition sets NoSpeech only for the latter.
                        if (reply.StatusCode is "20000000" or "20000003")
                            return await FinishRecognitionAsync(request, directory, state, reply, progress, token);
                        // Any code other than 20000001 or 20000002, which keep the loop polling,
                        // is classified. Only a proven terminal or conflicting reply marks the job
                        // failed.
                        if (reply.StatusCode is not ("20000001" or "20000002"))
                        {
                            var (terminal, conflict) = RecognitionFailureDisposition(reply, "query", QueryTaskId(state));
                            if (terminal || conflict)
                            {
                                state.State = "failed";
                                await SaveAsync(stateFile, state, CancellationToken.None);
                                throw new VolcSpeechRecognitionFailedException(await RecognitionFailureAsync(directory, state, reply, token));
                            }
                            throw new IOException("火山识别查询状态尚不能证明原任务已终止，答复和原请求编号保留，不重新提交。" + SafeRecognitionMessage(reply));
                        }
                        // Reports on the first query and every fifteenth one; with the default
                        // 4-second interval that is roughly once a minute.
                        if (attempt == 0 || attempt % 15 == 0) progress("火山正在识别原片对白，暂停后可继续查询同一任务");
                    }
                }
                // Running out of queries is not a failure: the receipt stays pending with its task
                // id, ready for a later resume.
                throw new IOException("火山录音识别仍在处理中，已保留任务；稍后继续查询，不会重新提交收费。");
            }
            finally { if (holdsSlot) ApiSlots.Release(); }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Counts Unicode scalar values, not UTF-16 units, so an emoji counts once. At 0.0003 per
    /// character, 10,000 characters quote as 3.
    /// </summary>
    internal static SpendingQuote TtsQuote(string text)
        => new("火山剧情旁白", TtsPriceKey, text.EnumerateRunes().Count(), 0.0003m,
            "豆包语音合成 2.0 后付费 3 元/万字符，每个 Unicode 字符计一次，含标点；免费资源和实扣以火山账单为准。");

    /// <summary>
    /// Quotes in hours: 1,800 seconds is 0.5 hours, which at 0.8 per hour is 0.4.
    /// </summary>
    internal static SpendingQuote RecognitionQuote(double seconds)
        => new("火山原片对白识别", AsrPriceKey, (decimal)seconds / 3600, 0.8m,
            "豆包录音文件识别 2.0 后付费 0.8 元/小时，按实际输入音轨计费；免费额度与实扣以火山账单为准。");

    /// <summary>
    /// The serialized string is both the request body and part of the identity hash, so any change
    /// to this shape gives every synthesis job a new identity.
    /// </summary>
    private static string SynthesisPayload(VolcSpeechSynthesisRequest request)
    {
        // An explicit instruction wins. Otherwise English requests get the English default and
        // every other language the Chinese one.
        var instruction = request.Instruction.Length > 0 ? request.Instruction :
            request.Language == "en" ? "Tell the story naturally, with meaningful pauses and restrained emotion. Avoid an exaggerated announcer voice." :
            "像自然讲故事一样讲述，语气贴合剧情，按语义轻重停顿，避免夸张播音腔。";
        return JsonSerializer.Serialize(new
        {
            user = new { uid = "mashang-v5" },
            req_params = new
            {
                text = request.Text,
                speaker = request.VoiceId,
                audio_params = new { format = "mp3", sample_rate = 24000, speech_rate = request.SpeechRate, loudness_rate = 0, enable_timestamp = true },
                additions = JsonSerializer.Serialize(new { context_texts = new[] { instruction }, language = request.Language == "en" ? "en" : "zh-cn" })
            }
        });
    }

    /// <summary>
    /// Builds the submit body; this payload is not part of the identity hash, which uses the
    /// request fields directly.
    /// </summary>
    private static string RecognitionPayload(VolcSpeechRecognitionRequest request)
    {
        var audio = new Dictionary<string, object>
        {
            ["url"] = request.PublicAudioUrl,
            ["format"] = request.Format,
            ["rate"] = request.SampleRate,
            ["bits"] = 16,
            ["channel"] = 1
        };
        // Language "auto" omits the field; "en" maps to en-US and every other value to zh-CN.
        if (request.Language != "auto") audio["language"] = request.Language == "en" ? "en-US" : "zh-CN";
        // Speaker separation is sent only when requested and the language is not English.
        var diarization = request.SeparateSpeakers && request.Language != "en";
        var additions = new Dictionary<string, object>
        {
            ["model_name"] = "bigmodel",
            ["enable_itn"] = true,
            ["enable_punc"] = true,
            ["enable_ddc"] = false,
            ["show_utterances"] = true,
            ["enable_speaker_info"] = diarization
        };
        if (diarization)
        {
            additions["ssd_version"] = "200";
            // Audio longer than 180 seconds selects ssd_mode 1 and shorter audio selects 0.
            additions["ssd_mode"] = request.DurationSeconds > 180 ? 1 : 0;
        }
        return JsonSerializer.Serialize(new
        {
            user = new { uid = "mashang-v5" },
            audio,
            request = additions
        });
    }

    /// <summary>
    /// Builds a POST with a JSON body. "api-key" mode sends only the secret. Any other mode sends
    /// the app id under X-Api-App-Key for recognition or X-Api-App-Id for synthesis, along with the
    /// secret as access key.
    /// </summary>
    private static HttpRequestMessage Message(string endpoint, string resource, string requestId,
        VolcSpeechCredentials account, bool recognition, string payload)
    {
        var message = new HttpRequestMessage(HttpMethod.Post, ApiRoot + endpoint)
        { Content = new StringContent(payload, Encoding.UTF8, "application/json") };
        if (account.AuthMode == "api-key") message.Headers.TryAddWithoutValidation("X-Api-Key", account.Secret);
        else
        {
            message.Headers.TryAddWithoutValidation(recognition ? "X-Api-App-Key" : "X-Api-App-Id", account.AppId);
            message.Headers.TryAddWithoutValidation("X-Api-Access-Key", account.Secret);
        }
        message.Headers.TryAddWithoutValidation("X-Api-Resource-Id", resource);
        message.Headers.TryAddWithoutValidation("X-Api-Request-Id", requestId);
        return message;
    }

    /// <summary>
    /// Copies the supplied credentials into a new instance before validating, so the rest of the
    /// job does not depend on later changes to the supplier's object; a null result becomes an
    /// IOException.
    /// </summary>
    private async Task<VolcSpeechCredentials> CredentialsAsync(CancellationToken token)
    {
        var supplied = await credentials(token) ?? throw new IOException("火山语音凭据为空。");
        var value = new VolcSpeechCredentials { AuthMode = supplied.AuthMode, AppId = supplied.AppId, Secret = supplied.Secret };
        value.Validate(); return value;
    }
    /// <summary>
    /// The secret goes into the identity only as its SHA-256, and the app id only in "legacy" mode.
    /// Two credentials that differ only in app id outside legacy mode therefore share job
    /// directories.
    /// </summary>
    private static string Account(VolcSpeechCredentials value)
        => Hash(new { value.AuthMode, appId = value.AuthMode == "legacy" ? value.AppId : "",
            secret = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.Secret))) });
    private static string DirectoryFor(string folder, string kind, string identity)
    {
        if (string.IsNullOrWhiteSpace(folder)) throw new IOException("请指定火山语音任务保存目录。");
        // Combines the folder with the kind and the first 24 identity characters, for example
        // "tts_" followed by those 24 characters, and creates the directory if it is missing.
        var directory = Path.GetFullPath(Path.Combine(folder, kind + "_" + identity[..24]));
        Directory.CreateDirectory(directory); return directory;
    }
    /// <summary>
    /// The lock file is opened with FileShare.None and stays locked until the returned stream is
    /// disposed. Any open failure is reported as the job being busy in another process.
    /// </summary>
    private static FileStream Lease(string directory)
    {
        try { return new FileStream(Path.Combine(directory, "workflow.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new IOException("这份火山语音任务已被另一进程占用，请等待它结束。"); }
    }
    /// <summary>
    /// The receipt comes from receipt.json, or is rebuilt as pending from submit.fence when only
    /// the fence survived a crash, or is created fresh as not-submitted. All three are then
    /// validated against this kind and identity.
    /// </summary>
    private static async Task<Receipt> LoadReceiptAsync(string directory, string kind, string identity, CancellationToken token)
    {
        var stateFile = Path.Combine(directory, "receipt.json");
        var fenceFile = Path.Combine(directory, "submit.fence");
        Receipt state;
        if (File.Exists(stateFile)) state = await ReadJsonAsync<Receipt>(stateFile, 1_000_000, token);
        else if (File.Exists(fenceFile))
        {
            var fence = await ReadJsonAsync<Fence>(fenceFile, 16_000, token);
            // A rebuilt synthesis receipt points at events.ndjson and hashes it when present. A
            // rebuilt recognition receipt has no RawFile, so it goes straight to querying by
            // RequestId.
            state = new Receipt { Identity = fence.Identity, Kind = fence.Kind, RequestId = fence.RequestId, State = "pending",
                RawFile = kind == "tts" ? "events.ndjson" : "" };
            var rawPath = Path.Combine(directory, state.RawFile);
            if (kind == "tts" && File.Exists(rawPath)) state.RawHash = await FileHashAsync(rawPath, token);
            await SaveAsync(stateFile, state, token);
        }
        else state = new Receipt { Identity = identity, Kind = kind };
        // Rejects receipts from another revision, kind or identity, a RequestId that is not a
        // GUID, a ProviderTaskId that is null, longer than 64 characters, not a GUID or the empty
        // GUID, and any unknown state.
        if (state.Version != Revision || state.Kind != kind || state.Identity != identity
            || !Guid.TryParse(state.RequestId, out _) || state.ProviderTaskId is null || state.ProviderTaskId.Length > 64
            || state.ProviderTaskId.Length > 0 && (!Guid.TryParse(state.ProviderTaskId, out var providerTask) || providerTask == Guid.Empty)
            || state.State is not ("not-submitted" or "pending" or "complete" or "failed"))
            throw new IOException("火山语音任务围栏与当前账户、文字或来源不符，不自动重新提交。");
        // A fence must exist exactly when the state is not not-submitted, and it must agree with
        // the receipt. This is the rule that prevents a second submission.
        if (File.Exists(fenceFile))
        {
            var fence = await ReadJsonAsync<Fence>(fenceFile, 16_000, token);
            if (fence.Identity != identity || fence.Kind != kind || fence.RequestId != state.RequestId || state.State == "not-submitted")
                throw new IOException("火山语音提交围栏不一致，停止自动重发。");
        }
        else if (state.State != "not-submitted")
            throw new IOException("火山语音提交围栏缺失，保留已付费结果，不自动重新提交。");
        return state;
    }
    /// <summary>
    /// The fence is written through WriteNewAsync with CreateNew, so an existing fence makes this
    /// throw instead of being replaced.
    /// </summary>
    private static async Task CreateFenceAsync(string directory, Receipt state, CancellationToken token)
    {
        var file = Path.Combine(directory, "submit.fence");
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Fence { Identity = state.Identity, Kind = state.Kind, RequestId = state.RequestId }, JsonStore.Options));
        await WriteNewAsync(file, bytes, token);
    }
    /// <summary>
    /// Every save stamps UpdatedAt, then writes through JsonStore.
    /// </summary>
    private static async Task SaveAsync(string file, Receipt state, CancellationToken token)
    {
        state.UpdatedAt = DateTimeOffset.UtcNow; await JsonStore.SaveAsync(file, state, token);
    }
    /// <summary>
    /// CreateNew refuses to overwrite, and WriteThrough pushes the bytes through to disk before the
    /// stream is closed.
    /// </summary>
    private static async Task WriteNewAsync(string path, byte[] bytes, CancellationToken token)
    {
        await using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read,
            81920, FileOptions.WriteThrough | FileOptions.Asynchronous);
        await stream.WriteAsync(bytes, token); await stream.FlushAsync(token);
    }
    /// <summary>
    /// Rejects missing, empty or oversized files before deserializing; a JSON null becomes an
    /// IOException.
    /// </summary>
    private static async Task<T> ReadJsonAsync<T>(string path, long maximum, CancellationToken token)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length <= 0 || info.Length > maximum) throw new IOException("火山语音记录缺失或超出容量。");
        var value = JsonSerializer.Deserialize<T>(await File.ReadAllTextAsync(path, token), JsonStore.Options);
        return value ?? throw new IOException("火山语音记录为空。");
    }
    /// <summary>
    /// The result file is hashed into the receipt before State becomes complete, so a crash in
    /// between leaves the job unfinished rather than pointing at an unverified result.
    /// </summary>
    private static async Task SaveResultAsync<T>(string directory, T result, Receipt state, CancellationToken token)
    {
        var file = Path.Combine(directory, "result.json");
        await JsonStore.SaveAsync(file, result, token); state.ResultHash = await FileHashAsync(file, token);
        state.State = "complete"; state.Error = ""; await SaveAsync(Path.Combine(directory, "receipt.json"), state, token);
    }
    private static async Task<T> ReadResultAsync<T>(string directory, Receipt state, CancellationToken token)
    {
        // The result file must still match the hash recorded when it was saved.
        var file = Path.Combine(directory, "result.json"); await MatchAsync(file, state.ResultHash, token);
        return await ReadJsonAsync<T>(file, 16_000_000, token);
    }
    /// <summary>
    /// Deep copy through JSON using the shared options; only members those options serialize
    /// survive the copy.
    /// </summary>
    private static T Snapshot<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, JsonStore.Options), JsonStore.Options)!;
    /// <summary>
    /// Uppercase hex SHA-256 of the JSON form, always 64 characters. Property order in the
    /// anonymous objects is part of the value, so reordering fields changes every identity.
    /// </summary>
    private static string Hash<T>(T value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, JsonStore.Options))));
    private static Task<string> FileHashAsync(string path, CancellationToken token) => ProjectTransport.HashAsync(path, token);
    /// <summary>
    /// The length check also rejects an empty hash, so a receipt with no recorded hash never
    /// matches any file.
    /// </summary>
    private static async Task MatchAsync(string path, string hash, CancellationToken token)
    {
        if (hash.Length != 64 || !File.Exists(path) || await FileHashAsync(path, token) != hash)
            throw new IOException("已保存的火山语音答复或成功文件缺失、发生变化，不自动重新收费。");
    }
    private static void Within(string directory, string path)
    {
        // Appending a separator keeps a sibling such as "job2" from passing as a path inside
        // "job". The comparison ignores case.
        var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("火山语音结果路径不在当前任务目录内。");
    }
    private static string Redact(string text, string secret) => text.Replace(secret, "[已隐藏]", StringComparison.Ordinal);
    /// <summary>
    /// Cancellation is reported with a fixed message; other messages have the secret removed and
    /// are cut to 600 characters.
    /// </summary>
    private static string SafeError(Exception error, string secret)
    {
        if (error is OperationCanceledException) return "操作已暂停，原始答复和任务编号保留。";
        var text = Redact(error.Message, secret); return text[..Math.Min(600, text.Length)];
    }
    private static string Header(HttpResponseMessage response, string name)
        => response.Headers.TryGetValues(name, out var values) ? string.Join(",", values).Trim() : "";

    /// <summary>
    /// Compares the URI on the response's request message with the one that was sent. A handler
    /// that followed a redirect would change it, and the job stops.
    /// </summary>
    private static void EnsureOriginalEndpoint(HttpResponseMessage response, Uri? expected)
    {
        var current = response.RequestMessage?.RequestUri;
        if (current is not null && current != expected) throw new IOException("火山语音请求发生了不支持的重定向，已停止处理。");
    }

    /// <summary>
    /// Copies the event stream line by line into a new file, with the secret removed. AutoFlush
    /// keeps everything received so far on disk if the stream breaks.
    /// </summary>
    private static async Task StoreSseAsync(HttpContent content, string path, string secret, CancellationToken token)
    {
        await using var source = await content.ReadAsStreamAsync(token);
        // The total byte cap is enforced under the reader, so a reply with no line breaks still
        // cannot grow without limit.
        await using var bounded = new BoundedReadStream(source, MaximumTtsReplyBytes);
        using var reader = new StreamReader(bounded, Encoding.UTF8, true, 8192, true);
        await using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read,
            81920, FileOptions.Asynchronous);
        await using var writer = new StreamWriter(file, new UTF8Encoding(false)) { AutoFlush = true };
        while (await reader.ReadLineAsync(token) is { } line)
        {
            // Guards against a single line too large for the later event parser.
            if (line.Length > 8_000_000) throw new IOException("火山语音单个事件超过容量，答复保留且不重发。");
            await writer.WriteLineAsync(Redact(line, secret).AsMemory(), token);
        }
    }

    /// <summary>
    /// Splits the saved stream into JSON events: a blank line ends an event, consecutive data:
    /// lines are joined with newlines, a bare line starting with { is its own event, and comment,
    /// event, id and retry lines are ignored. Any other line means an unknown format.
    /// </summary>
    private static async Task<SynthesisData> ReadSynthesisAsync(string path, VolcSpeechSynthesisRequest request, CancellationToken token)
    {
        if (new FileInfo(path).Length > MaximumTtsReplyBytes) throw new IOException("火山语音原答复超过容量。");
        var events = new List<string>(); var current = new StringBuilder();
        using (var reader = new StreamReader(path, Encoding.UTF8))
            while (await reader.ReadLineAsync(token) is { } line)
            {
                if (line.Length == 0) { if (current.Length > 0) { events.Add(current.ToString()); current.Clear(); } }
            else if (line.StartsWith("data:", StringComparison.Ordinal))
                    { if (current.Length > 0) current.Append('\n'); current.Append(line[5..].TrimStart()); }
                else if (line.TrimStart().StartsWith('{')) { if (current.Length > 0) { events.Add(current.ToString()); current.Clear(); } events.Add(line.Trim()); }
                else if (!line.StartsWith(':') && !line.StartsWith("event:", StringComparison.Ordinal) && !line.StartsWith("id:", StringComparison.Ordinal) && !line.StartsWith("retry:", StringComparison.Ordinal))
                    throw new IOException("火山语音返回了未知流格式，原始答复保留。");
                // Caps the event count at 20,000 and a pending event at 8,000,000 characters while
                // reading.
                if (events.Count > 20000 || current.Length > 8_000_000) throw new IOException("火山语音事件超过容量。");
            }
        if (current.Length > 0) events.Add(current.ToString());
        using var audio = new MemoryStream(); var words = new List<VolcSpeechWord>(); var complete = false; var billed = 0;
        foreach (var item in events)
        {
            using var document = JsonDocument.Parse(item);
            var root = document.RootElement;
            // Each event needs an integer code. 20000000 marks completion, 0 marks an ordinary
            // chunk, and any other code fails. Any event after completion is rejected.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("code", out var codeElement) || !codeElement.TryGetInt32(out var code))
                throw new IOException("火山语音事件缺少有效状态码。");
            if (complete) throw new IOException("火山语音成功结束后仍有额外事件，不能合并不明答复。");
            if (code == 20_000_000) complete = true;
            else if (code != 0) throw new IOException($"火山语音没有完成合成，返回状态 {code}；答复保留，不重发。");
            if (root.TryGetProperty("data", out var dataElement) && dataElement.ValueKind == JsonValueKind.String)
            {
                var text = dataElement.GetString();
                // A base64 string in "data" is audio and is appended in order; the decoded total
                // may not pass 24,000,000 bytes.
                if (!string.IsNullOrEmpty(text)) { var bytes = Convert.FromBase64String(text); if (audio.Length + bytes.Length > 24_000_000) throw new IOException("火山语音音频超过容量。"); audio.Write(bytes); }
            }
            // Word timings come from sentence.words with startTime and endTime. Empty words are
            // dropped, and so are zero-length entries with no letters or digits, such as
            // punctuation.
            if (root.TryGetProperty("sentence", out var sentence) && sentence.ValueKind == JsonValueKind.Object
                && sentence.TryGetProperty("words", out var itemsElement) && itemsElement.ValueKind == JsonValueKind.Array)
                foreach (var word in itemsElement.EnumerateArray())
                {
                    var text = Text(word, "word", 1000);
                    var start = Number(word, "startTime"); var end = Number(word, "endTime");
                    if (text.Length == 0) continue;
                    if (end <= start && Normalized(text).Length == 0) continue;
                    words.Add(new() { Text = text, Start = start, End = end, Confidence = Confidence(word) });
                }
            // Billed characters keep the largest usage.text_words value seen, since later events
            // can repeat or extend the count.
            if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object
                && usage.TryGetProperty("text_words", out var textWords) && textWords.TryGetInt32(out var parsedWords))
                billed = Math.Max(billed, parsedWords);
        }
        if (!complete || audio.Length == 0)
            throw new IOException("火山语音没有完整成功结束或没有音频；答复已保留，不能把半段音频当作成功，不自动重新收费。");
        // Sentence events can repeat words, so entries equal in text, start and end are merged
        // before sorting by start and then end.
        words = words.DistinctBy(value => (value.Text, value.Start, value.End)).OrderBy(value => value.Start).ThenBy(value => value.End).ToList();
        ValidateWords(words, request.MaximumSeconds + 0.25);
        // The words must cover the whole text once spaces, punctuation and case are ignored. "Hi,
        // there!" normalizes to "Hithere", so timings that spell only "Hi" are rejected.
        if (words.Count == 0 || !string.Equals(Normalized(string.Concat(words.Select(value => value.Text))), Normalized(request.Text), StringComparison.OrdinalIgnoreCase))
            throw new IOException("火山真实字时间未覆盖完整旁白正文，原始答复和音频保留，不伪造或均分字幕时间。");
        if (billed is < 0 or > 10_000)
            throw new IOException("火山语音计费用量超出请求容量。");
        return new SynthesisData(audio.ToArray(), words, billed);
    }

    /// <summary>
    /// Used for fresh and cached results alike. Both files must sit inside the job directory and
    /// match their hashes. The audio must have one track lasting from 0.1 seconds to the limit plus
    /// 0.25, and the words must fit the probed duration plus 0.15.
    /// </summary>
    private static async Task VerifySynthesisAsync(VolcSpeechSynthesisResult result, string directory,
        VolcSpeechSynthesisRequest request, CancellationToken token)
    {
        Within(directory, result.AudioPath);
        Within(directory, result.RawPath);
        await MatchAsync(result.AudioPath, result.AudioHash, token);
        await MatchAsync(result.RawPath, result.RawHash, token);
        var info = await new Transcoder().ProbeAsync(result.AudioPath, token);
        if (info.AudioTracks != 1 || !double.IsFinite(info.Duration) || info.Duration < 0.1 || info.Duration > request.MaximumSeconds + 0.25)
            throw new IOException("火山已生成的完整旁白超出允许时长或音轨无效；成功结果保留，不截字、不自动重新生成。");
        ValidateWords(result.Words, info.Duration + 0.15);
        if (result.Words.Count == 0 || !string.Equals(Normalized(string.Concat(result.Words.Select(value => value.Text))), Normalized(request.Text), StringComparison.OrdinalIgnoreCase))
            throw new IOException("火山旁白缓存的真实字时间与正文不一致。");
        // The stored Info is replaced with the fresh probe, so callers always see current media
        // details.
        result.Info = info;
    }

    private sealed record SynthesisData(byte[] Audio, List<VolcSpeechWord> Words, int BilledCharacters);

    /// <summary>
    /// Read-only wrapper that asks the source for at most one byte beyond the limit. With a limit
    /// of 10 and 10 bytes read, the next read asks for 1 byte; if one arrives the total is 11 and
    /// the read throws, and an empty read ends normally.
    /// </summary>
    private sealed class BoundedReadStream(Stream source, long maximum) : Stream
    {
        private long read;
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => read; set => throw new NotSupportedException(); }
        public override void Flush() => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override int Read(byte[] buffer, int offset, int count)
        {
            var value = source.Read(buffer, offset, (int)Math.Min(count, Math.Max(1, maximum - read + 1)));
            read += value;
            if (read > maximum) throw new IOException("火山语音返回超过容量。");
            return value;
        }
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            var value = await source.ReadAsync(buffer[..(int)Math.Min(buffer.Length, Math.Max(1, maximum - read + 1))], cancellationToken);
            read += value;
            if (read > maximum) throw new IOException("火山语音返回超过容量。");
            return value;
        }
    }

    /// <summary>
    /// Persistent job state in receipt.json. Version, Kind, Identity and RequestId tie it to a job,
    /// and State, RawFile and RawHash say which stored reply the next step must trust.
    /// </summary>
    private sealed class Receipt
    {
        public int HttpStatus { get; set; }
        public int Queries { get; set; }
        /// <summary>
        /// Running total of stored recognition reply bytes, checked against the 64,000,000 cap in
        /// StoreReplyAsync.
        /// </summary>
        public long SavedReplyBytes { get; set; }
        public DateTimeOffset UpdatedAt { get; set; }
        public int Version { get; set; } = Revision;
        public string Kind { get; set; } = "";
        public string Identity { get; set; } = "";
        /// <summary>
        /// Made once when a fresh receipt is created, and sent as the request id on every call for
        /// that job.
        /// </summary>
        public string RequestId { get; set; } = Guid.NewGuid().ToString();
        /// <summary>
        /// Empty until an accepted submission yields a task id; QueryTaskId falls back to RequestId
        /// while it is empty.
        /// </summary>
        public string ProviderTaskId { get; set; } = "";
        public string State { get; set; } = "not-submitted";
        /// <summary>
        /// File name of the latest trusted reply: events.ndjson for synthesis, or a submit_ or
        /// query_ file for recognition. The prefix decides the failure phase.
        /// </summary>
        public string RawFile { get; set; } = "";
        public string RawHash { get; set; } = "";
        public string ResultHash { get; set; } = "";
        public string LogId { get; set; } = "";
        public string Error { get; set; } = "";
    }

    /// <summary>
    /// Written once before the first paid call. Its presence proves a submission may have happened,
    /// even when the receipt is lost.
    /// </summary>
    private sealed class Fence
    {
        public string Identity { get; set; } = "";
        public string Kind { get; set; } = "";
        public string RequestId { get; set; } = "";
    }

    /// <summary>
    /// A recognition reply as stored on disk, with the secret removed: HTTP status, service status
    /// code and message, log id and body.
    /// </summary>
    private sealed class StoredReply
    {
        public int HttpStatus { get; set; }
        public string StatusCode { get; set; } = "";
        public string StatusMessage { get; set; } = "";
        public string LogId { get; set; } = "";
        public string Body { get; set; } = "";
    }

    /// <summary>
    /// One call limited to 60 seconds on top of the caller's token. The body is capped at
    /// 12,000,000 and stripped of the secret. The status code comes from the response header, or
    /// else from X-Api-Status-Code in the JSON body, at top level or under "headers".
    /// </summary>
    private async Task<StoredReply> SendReplyAsync(HttpRequestMessage message, VolcSpeechCredentials account, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(60));
        using var response = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        EnsureOriginalEndpoint(response, message.RequestUri);
        var body = Redact(await TornerexClient.ReadBoundedAsync(response.Content, 12_000_000, timeout.Token), account.Secret);
        var status = Header(response, "X-Api-Status-Code");
        var summary = Redact(Header(response, "X-Tt-Logid"), account.Secret);
        var serviceMessage = VolcSpeechRecognitionFailure.SafeText(Redact(Header(response, "X-Api-Message"), account.Secret), 500);
        if (status.Length == 0 && body.Length > 0)
            try
            {
                using var document = JsonDocument.Parse(body);
                status = StatusFromJson(document.RootElement);
            }
            catch (JsonException) { }
        return new StoredReply { HttpStatus = (int)response.StatusCode, StatusCode = status, StatusMessage = serviceMessage, LogId = summary, Body = body };
    }

    private static string StatusFromJson(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) return "";
        if (root.TryGetProperty("X-Api-Status-Code", out var item)) return ScalarText(item);
        return root.TryGetProperty("headers", out var headers) && headers.ValueKind == JsonValueKind.Object && headers.TryGetProperty("X-Api-Status-Code", out var nested)
            ? ScalarText(nested) : "";
    }
    /// <summary>
    /// Returns the task_id as text, or empty when it is absent. A malformed body throws
    /// JsonException, which HasTaskIdConflict catches.
    /// </summary>
    private static string ReturnedTaskId(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        using var document = JsonDocument.Parse(raw);
        return document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("task_id", out var value)
            ? ScalarText(value) : "";
    }

    /// <summary>
    /// Each reply gets a new file named with its phase prefix and a random GUID, so earlier replies
    /// are never overwritten. The receipt's byte total, status and log id change in memory only;
    /// callers save it.
    /// </summary>
    private static async Task<string> StoreReplyAsync(string directory, string prefix, StoredReply reply, Receipt state, CancellationToken token)
    {
        var bytes = Encoding.UTF8.GetByteCount(reply.Body);
        if (bytes > 12_000_000 || state.SavedReplyBytes + bytes > 64_000_000)
            throw new IOException("火山识别累计答复超过保存容量，任务和既有答复保留。");
        var file = Path.Combine(directory, prefix + "_" + Guid.NewGuid().ToString("N") + ".json");
        await JsonStore.SaveAsync(file, reply, token);
        state.SavedReplyBytes += bytes;
        state.HttpStatus = reply.HttpStatus; state.LogId = reply.LogId;
        return file;
    }
    /// <summary>
    /// The stored reply is trusted only when it lies inside the directory and still matches
    /// RawHash.
    /// </summary>
    private static async Task<StoredReply> ReadReplyAsync(string directory, Receipt state, CancellationToken token)
    {
        var file = Path.Combine(directory, state.RawFile);
        Within(directory, file); await MatchAsync(file, state.RawHash, token);
        return await ReadJsonAsync<StoredReply>(file, 20_000_000, token);
    }

    /// <summary>
    /// Must pass before a retry with a new AttemptId. It checks again, from disk, that the reported
    /// failure is the original job's own terminal failure and that the receipt and reply have not
    /// changed since.
    /// </summary>
    internal static async Task ValidateFailedRetryAsync(VolcSpeechRecognitionFailure failure, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(failure);
        token.ThrowIfCancellationRequested();
        failure.Validate();
        if (!failure.CanRetry || !Guid.TryParse(failure.RequestId, out _) || failure.ReceiptPath.Length == 0 || failure.RawPath.Length == 0)
            throw new IOException("原识别尚未证实已被拒绝或终止，不能新建收费识别任务。");
        var receiptPath = Path.GetFullPath(failure.ReceiptPath);
        if (Path.GetFileName(receiptPath) != "receipt.json") throw new IOException("原识别失败凭据路径无效，不能重新识别。");
        var directory = Path.GetDirectoryName(receiptPath) ?? throw new IOException("原识别凭据目录缺失。");
        var rawPath = Path.GetFullPath(failure.RawPath); Within(directory, rawPath);
        await MatchAsync(receiptPath, failure.ReceiptHash, token);
        await MatchAsync(rawPath, failure.RawHash, token);
        var state = await ReadJsonAsync<Receipt>(receiptPath, 1_000_000, token);
        // The receipt must be a failed recognition with the same request and task ids, a
        // 64-hex-character identity, the same raw file and hash, and a directory named asr_ plus
        // the first 24 identity characters.
        if (state.Version != Revision || state.Kind != "asr" || state.State != "failed"
            || state.RequestId != failure.RequestId || state.ProviderTaskId != failure.ProviderTaskId
            || state.Identity.Length != 64 || !state.Identity.All(Uri.IsHexDigit)
            || state.RawHash != failure.RawHash || Path.GetFullPath(Path.Combine(directory, state.RawFile)) != rawPath
            || !Path.GetFileName(directory).Equals("asr_" + state.Identity[..24], StringComparison.Ordinal))
            throw new IOException("原识别失败记录与当前请求或答复不符，不能重新识别。");
        var fence = await ReadJsonAsync<Fence>(Path.Combine(directory, "submit.fence"), 16_000, token);
        if (fence.Kind != "asr" || fence.Identity != state.Identity || fence.RequestId != state.RequestId)
            throw new IOException("原识别提交围栏不完整，不能将未知请求改为新的收费任务。");
        var reply = await ReadReplyAsync(directory, state, token);
        // Rebuilds the failure from the stored reply; every field that mattered to the caller's
        // decision must come out the same, including CanRetry.
        var currentFailure = await RecognitionFailureAsync(directory, state, reply, token);
        if (!currentFailure.CanRetry || currentFailure.StatusCode != failure.StatusCode || currentFailure.HttpStatus != failure.HttpStatus
            || currentFailure.ProviderTaskId != failure.ProviderTaskId || currentFailure.RequestId != failure.RequestId
            || currentFailure.ReceiptHash != failure.ReceiptHash || currentFailure.RawHash != failure.RawHash)
            throw new IOException("原答复不能证明这次识别可重新提交，请先核对原任务。");
        // Checks the receipt hash again after the reads, so a receipt rewritten during validation
        // is caught.
        await MatchAsync(receiptPath, failure.ReceiptHash, token);
    }

    /// <summary>
    /// Builds a failure from a verified stored reply. The phase is taken from RawFile's prefix, and
    /// CanRetry is true only when the receipt is already failed and the reply proves the task is
    /// terminal.
    /// </summary>
    private static async Task<VolcSpeechRecognitionFailure> RecognitionFailureAsync(
        string directory, Receipt state, StoredReply reply, CancellationToken token)
    {
        var receiptPath = Path.Combine(directory, "receipt.json");
        var rawPath = Path.Combine(directory, state.RawFile);
        Within(directory, rawPath);
        await MatchAsync(rawPath, state.RawHash, token);
        var phase = state.RawFile.StartsWith("submit_", StringComparison.Ordinal) ? "submit"
            : state.RawFile.StartsWith("query_", StringComparison.Ordinal) ? "query" : "";
        var disposition = RecognitionFailureDisposition(reply, phase, QueryTaskId(state));
        var message = disposition.IsSubmitConflict
            ? phase == "submit" ? "上游受理答复没有有效的任务编号，原请求仍需核对。"
                : "查询答复的任务编号与已保存的上游任务编号不一致，不能混用识别任务。"
            : SafeRecognitionMessage(reply);
        // A fixed message is used when neither the header, the body nor a status code gives a
        // reason.
        if (message.Length == 0) message = "上游未提供可确认的失败原因；原请求状态仍需核对。";
        return new VolcSpeechRecognitionFailure
        {
            StatusCode = VolcSpeechRecognitionFailure.ValidCode(reply.StatusCode) ? reply.StatusCode : "",
            HttpStatus = reply.HttpStatus,
            Message = message,
            RequestId = state.RequestId,
            ProviderTaskId = state.ProviderTaskId,
            LogId = VolcSpeechRecognitionFailure.SafeText(reply.LogId, 160),
            ReceiptPath = receiptPath,
            ReceiptHash = await FileHashAsync(receiptPath, token),
            RawPath = rawPath,
            RawHash = state.RawHash,
            CanRetry = state.State == "failed" && disposition.IsTerminal
        };
    }

    /// <summary>
    /// Returns whether a reply proves the task is over and whether it conflicts on task id.
    /// Accepted submits and mismatched query ids are resolved first; every other case is
    /// non-terminal unless the rules below prove otherwise.
    /// </summary>
    private static (bool IsTerminal, bool IsSubmitConflict) RecognitionFailureDisposition(StoredReply reply, string phase, string requestId)
    {
        if (phase == "submit" && AcceptedRecognitionSubmission(reply))
            return (false, !TryProviderTaskId(reply.Body, requestId, out _));
        if (phase == "query" && HasTaskIdConflict(reply, requestId)) return (false, true);
        // Invalid codes, success or in-progress codes, codes starting with 550, 45000131, and HTTP
        // 408, 409, 429 or 5xx all count as transient and never terminal.
        var transientCode = !VolcSpeechRecognitionFailure.ValidCode(reply.StatusCode) ||
            reply.StatusCode is "20000000" or "20000001" or "20000002" or "20000003";
        var transientStatus = transientCode || reply.StatusCode.StartsWith("550", StringComparison.Ordinal) ||
            reply.StatusCode == "45000131" || reply.HttpStatus is >= 500 or 408 or 409 or 429;
        // HTTP statuses below 200 are transient as well, so only 2xx and 4xx replies can be
        // terminal.
        if (!transientStatus && reply.HttpStatus is < 200 or >= 500) transientStatus = true;
        if (transientStatus) return (false, false);
        // Header and body messages are searched in lowercase; rate-limit, overload or duplicate
        // wording makes the reply non-terminal whatever its code.
        var text = (reply.StatusMessage + " " + RecognitionBodyMessage(reply.Body)).ToLowerInvariant();
        if (new[] { "rate limit", "too many", "overload", "duplicate", "already exists", "concurrent", "限流", "频控", "过载", "重复请求", "半小时" }
            .Any(value => text.Contains(value, StringComparison.Ordinal))) return (false, false);
        var hiddenMediaCode = reply.StatusCode is "45000002" or "45000132" or "45000151";
        var directHiddenMedia = hiddenMediaCode;
        // A query reply is terminal only with a 2xx status and a code other than 45000001, and
        // then only for one of the three listed codes or a body that reports this exact task as
        // failed or cancelled.
        if (phase == "query")
            return (reply.StatusCode != "45000001" && reply.HttpStatus is >= 200 and < 300
                && (hiddenMediaCode || ExplicitTaskTerminated(reply.Body, requestId)), false);
        if (phase != "submit") return (false, false);
        // HTTP 400 to 404 and 422 count as definite rejections of a submission.
        var definiteHttp = reply.HttpStatus is >= 400 and <= 404 or 422;
        var auth = new[] { "authentication", "unauthorized", "unauthorised", "permission denied", "access denied", "not granted", "invalid api", "invalid key", "quota", "insufficient balance", "认证失败", "鉴权失败", "权限不足", "无权限", "未开通", "余额不足", "额度不足" }
            .Any(value => text.Contains(value, StringComparison.Ordinal));
        var invalid = new[] { "missing required", "required field", "invalid parameter", "unsupported audio", "unsupported format", "无效参数", "参数无效", "缺少必填", "不支持的音频", "格式不支持" }
            .Any(value => text.Contains(value, StringComparison.Ordinal));
        // For code 45000001, a definite HTTP rejection or a 2xx status is also needed, together
        // with authorization or invalid-parameter wording. For other codes a definite HTTP
        // rejection alone is enough, or a 2xx status with a listed code or authorization wording.
        return (reply.StatusCode == "45000001"
            ? (definiteHttp || reply.HttpStatus is >= 200 and < 300) && (auth || invalid)
            : definiteHttp || reply.HttpStatus is >= 200 and < 300 && (directHiddenMedia || auth), false);
    }

    /// <summary>
    /// Reports a conflict only when the body has a task_id that is not a non-empty GUID equal to
    /// the expected id. A missing task_id or a malformed body counts as no conflict.
    /// </summary>
    private static bool HasTaskIdConflict(StoredReply reply, string requestId)
    {
        try
        {
            var returned = ReturnedTaskId(reply.Body);
            return returned.Length > 0 && (!Guid.TryParse(returned, out var task) || task == Guid.Empty
                || !Guid.TryParse(requestId, out var expected) || task != expected);
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Queries follow the service's task id once it is known, and the job's own RequestId before
    /// that.
    /// </summary>
    private static string QueryTaskId(Receipt state) => state.ProviderTaskId.Length > 0 ? state.ProviderTaskId : state.RequestId;

    private static bool AcceptedRecognitionSubmission(StoredReply reply)
        => reply.HttpStatus is >= 200 and < 300 && reply.StatusCode is "20000000" or "20000001" or "20000002";

    /// <summary>
    /// An empty body, or one without task_id, falls back to the request id. A task_id that is not a
    /// string, or a non-object body, fails. The result must be a trimmed, non-empty GUID of at most
    /// 64 characters.
    /// </summary>
    private static bool TryProviderTaskId(string body, string fallbackRequestId, out string taskId)
    {
        taskId = "";
        try
        {
            string text;
            if (string.IsNullOrWhiteSpace(body)) text = fallbackRequestId;
            else
            {
                using var document = JsonDocument.Parse(body);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return false;
                if (!root.TryGetProperty("task_id", out var value)) text = fallbackRequestId;
                else if (value.ValueKind == JsonValueKind.String) text = value.GetString() ?? "";
                else return false;
            }
            if (text.Length > 64 || text != text.Trim() || !Guid.TryParse(text, out var parsed) || parsed == Guid.Empty) return false;
            taskId = text; return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// True only when the body names this task and its status or state field reads failed,
    /// cancelled, canceled or terminated, in any case.
    /// </summary>
    private static bool ExplicitTaskTerminated(string body, string requestId)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("task_id", out var value)
                || !Guid.TryParse(ScalarText(value), out var returned) || !Guid.TryParse(requestId, out var expected)
                || returned != expected) return false;
            foreach (var name in new[] { "status", "state" })
                if (root.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String
                    && item.GetString()?.ToLowerInvariant() is "failed" or "cancelled" or "canceled" or "terminated")
                    return true;
            return false;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Returns the first message found under the listed keys, either as a string or as a nested
    /// object's message, limited to 500 characters; non-JSON bodies give empty text.
    /// </summary>
    private static string RecognitionBodyMessage(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement; if (root.ValueKind != JsonValueKind.Object) return "";
            foreach (var name in new[] { "message", "msg", "error", "error_message", "err_msg" })
            {
                if (!root.TryGetProperty(name, out var item)) continue;
                if (item.ValueKind == JsonValueKind.String) return VolcSpeechRecognitionFailure.SafeText(item.GetString(), 500);
                if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("message", out var detail)
                    && detail.ValueKind == JsonValueKind.String) return VolcSpeechRecognitionFailure.SafeText(detail.GetString(), 500);
            }
            return "";
        }
        catch (JsonException) { return ""; }
    }

    /// <summary>
    /// Prefers the header message over the body message, and falls back to a text naming the status
    /// code when the code is valid.
    /// </summary>
    private static string SafeRecognitionMessage(StoredReply reply)
    {
        var header = VolcSpeechRecognitionFailure.SafeText(reply.StatusMessage, 500);
        var body = RecognitionBodyMessage(reply.Body);
        if (header.Length > 0) return header;
        if (body.Length > 0) return body;
        return VolcSpeechRecognitionFailure.ValidCode(reply.StatusCode)
            ? "上游返回识别状态 " + reply.StatusCode + "。"
            : "上游答复没有有效状态码，识别受理仍需核对。";
    }

    /// <summary>
    /// Parses the reply, checks it against the stored raw file and the request, saves it as
    /// complete, and returns it with a hash of the receipt as updated.
    /// </summary>
    private static async Task<VolcSpeechRecognitionResult> FinishRecognitionAsync(VolcSpeechRecognitionRequest request,
        string directory, Receipt state, StoredReply reply, Action<string> progress, CancellationToken token)
    {
        var result = ParseRecognition(reply, request, state.RequestId);
        result.RawPath = Path.Combine(directory, state.RawFile); result.RawHash = state.RawHash;
        await VerifyRecognitionAsync(result, directory, request, token);
        await SaveResultAsync(directory, result, state, token);
        result.ReceiptPath = Path.Combine(directory, "receipt.json");
        result.ReceiptHash = await FileHashAsync(result.ReceiptPath, token);
        progress(result.NoSpeech ? "火山没有识别到清晰人声，原答复已保存；不会自动重新识别" : $"火山对白已保存：{result.Utterances.Count} 个真实分句，不按文字均分时间");
        return result;
    }
    /// <summary>
    /// Status 20000003 yields an empty no-speech result. Otherwise the payload may be wrapped under
    /// "body", "result" may be one object or an array, the last language found wins, and all times
    /// are converted from milliseconds to seconds.
    /// </summary>
    private static VolcSpeechRecognitionResult ParseRecognition(StoredReply reply, VolcSpeechRecognitionRequest request, string requestId)
    {
        var result = new VolcSpeechRecognitionResult { RequestId = requestId, DurationSeconds = request.DurationSeconds, NoSpeech = reply.StatusCode == "20000003" };
        if (result.NoSpeech) return result;
        using var document = JsonDocument.Parse(reply.Body);
        var root = document.RootElement;
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("body", out var body) && body.ValueKind == JsonValueKind.Object) root = body;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("result", out var resultElement))
            throw new IOException("火山识别成功答复缺少 result，原答复保留。");
        if (root.TryGetProperty("audio_info", out var info) && info.ValueKind == JsonValueKind.Object && info.TryGetProperty("duration", out var duration))
            result.DurationSeconds = Numeric(duration) / 1000;
        var pieces = new List<string>();
        foreach (var item in resultElement.ValueKind == JsonValueKind.Array ? resultElement.EnumerateArray().ToArray() : [resultElement])
        {
            if (item.ValueKind != JsonValueKind.Object) throw new IOException("火山识别结果结构无效。");
            var text = Text(item, "text", 100_000); if (text.Length > 0) pieces.Add(text);
            var language = OptionalScalar(item, "language");
            if (language.Length == 0 && item.TryGetProperty("additions", out var itemAdditions) && itemAdditions.ValueKind == JsonValueKind.Object)
                language = OptionalScalar(itemAdditions, "language");
            if (language.Length > 0) result.Language = language;
            if (!item.TryGetProperty("utterances", out var utterances) || utterances.ValueKind != JsonValueKind.Array) continue;
            foreach (var raw in utterances.EnumerateArray())
            {
                var utteranceText = Text(raw, "text", 10_000); if (string.IsNullOrWhiteSpace(utteranceText)) continue;
                var speaker = "";
                if (raw.TryGetProperty("additions", out var additions) && additions.ValueKind == JsonValueKind.Object)
                    speaker = OptionalScalar(additions, "speaker");
                var line = new VolcSpeechUtterance { Text = utteranceText, Start = Number(raw, "start_time") / 1000,
                    End = Number(raw, "end_time") / 1000, Speaker = speaker };
                if (raw.TryGetProperty("words", out var words) && words.ValueKind == JsonValueKind.Array)
                    foreach (var word in words.EnumerateArray())
                    {
                        var wordText = Text(word, "text", 1000); if (wordText.Length == 0) continue;
                        var start = Number(word, "start_time") / 1000; var end = Number(word, "end_time") / 1000;
                        if (end <= start && Normalized(wordText).Length == 0) continue;
                        line.Words.Add(new() { Text = wordText, Start = start, End = end, Speaker = speaker, Confidence = Confidence(word) });
                    }
                result.Utterances.Add(line);
                // Checked per utterance, so an oversized reply fails before all of it is parsed.
                if (result.Utterances.Count > 12_000) throw new IOException("火山识别分句超过产品容量。");
            }
        }
        result.Text = string.Join("\n", pieces);
        // Uses the utterance texts when the result-level text is blank, so a reply that only has
        // utterances still produces text.
        if (string.IsNullOrWhiteSpace(result.Text) && result.Utterances.Count > 0) result.Text = string.Join("\n", result.Utterances.Select(value => value.Text));
        if (string.IsNullOrWhiteSpace(result.Text)) throw new IOException("火山成功答复没有文字，也没有明确静音状态，不能伪装识别完成。");
        if (result.Utterances.Count == 0) throw new IOException("火山没有返回真实分句时间，不伪造对白或均分时间。");
        // Utterances are sorted by start and then end.
        result.Utterances = [.. result.Utterances.OrderBy(value => value.Start).ThenBy(value => value.End)];
        return result;
    }
    /// <summary>
    /// The raw reply must still match its hash, and the parsed duration must be within the larger
    /// of 0.5 seconds or 2 percent of the requested duration. For 100 seconds that allows 2
    /// seconds; for 10 seconds, 0.5.
    /// </summary>
    private static async Task VerifyRecognitionAsync(VolcSpeechRecognitionResult result, string directory,
        VolcSpeechRecognitionRequest request, CancellationToken token)
    {
        Within(directory, result.RawPath); await MatchAsync(result.RawPath, result.RawHash, token);
        if (!double.IsFinite(result.DurationSeconds) || result.DurationSeconds <= 0
            || Math.Abs(result.DurationSeconds - request.DurationSeconds) > Math.Max(.5, request.DurationSeconds * 0.02)
            || result.Text.Length > 100_000 || result.Language.Length > 100
            || result.Utterances is null || result.Utterances.Count > 12_000)
            throw new IOException("火山识别结果的来源时长或文本容量不符，原始答复保留。");
        // A no-speech result must have no text and no utterances.
        if (result.NoSpeech) { if (result.Text.Length > 0 || result.Utterances.Count > 0) throw new IOException("火山静音结果包含冲突文字。"); }
        foreach (var line in result.Utterances)
        {
            // Utterance times may run up to 0.5 seconds past the requested duration.
            ValidateTime(line.Start, line.End, request.DurationSeconds + 0.5);
            if (string.IsNullOrWhiteSpace(line.Text) || line.Text.Length > 10_000 || line.Speaker.Length > 100)
                throw new IOException("火山对白分句无效。");
            ValidateWords(line.Words, request.DurationSeconds + 0.5);
            // Each word must lie within its utterance, allowing 0.1 seconds either side.
            if (line.Words.Any(word => word.Start < line.Start - 0.1 || word.End > line.End + 0.1))
                throw new IOException("火山词时间不在对应分句内。");
        }
        if (!result.NoSpeech && (string.IsNullOrWhiteSpace(result.Text) || result.Utterances.Count == 0))
            throw new IOException("火山识别结果缺少可追溯对白。");
    }
    /// <summary>
    /// Checks each word's time range, text, speaker length and a confidence from 0 to 1. Starts
    /// must not go backwards by more than 1 millisecond.
    /// </summary>
    private static void ValidateWords(IReadOnlyList<VolcSpeechWord> words, double duration)
    {
        if (words is null || words.Count > 100_000) throw new IOException("火山字时间超过容量。");
        for (var index = 0; index < words.Count; index++)
        {
            var word = words[index];
            ValidateTime(word.Start, word.End, duration);
            if (string.IsNullOrWhiteSpace(word.Text) || word.Text.Length > 1000 || word.Speaker.Length > 100
                || !double.IsFinite(word.Confidence) || word.Confidence < 0 || word.Confidence > 1
                || (index > 0 && word.Start < words[index - 1].Start - .001))
                throw new IOException("火山字时间顺序或文字无效，不补造时间。");
        }
    }
    /// <summary>
    /// Start must be at least zero, end must be after start and no later than the given duration,
    /// and both must be finite.
    /// </summary>
    private static void ValidateTime(double start, double end, double duration)
    {
        if (!double.IsFinite(start) || !double.IsFinite(end) || start < 0 || end <= start || end > duration)
            throw new IOException("火山返回的真实字句时间超出音频范围。");
    }
    /// <summary>
    /// The field must be a JSON string no longer than the maximum, with no control characters other
    /// than tab, newline and carriage return.
    /// </summary>
    private static string Text(JsonElement item, string name, int maximum)
    {
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
            throw new IOException("火山答复缺少有效文字字段：" + name);
        var text = value.GetString()!;
        if (text.Length > maximum || text.Any(character => char.IsControl(character) && character is not ('\t' or '\n' or '\r')))
            throw new IOException("火山答复文字超出容量。");
        return text;
    }
    private static double Number(JsonElement item, string name)
    {
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(name, out var value))
            throw new IOException("火山答复缺少时间字段：" + name);
        return Numeric(value);
    }
    /// <summary>
    /// Accepts a finite JSON number or a numeric string parsed with the invariant culture, so "1.5"
    /// reads the same whatever the machine's locale.
    /// </summary>
    private static double Numeric(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) && double.IsFinite(number)) return number;
        if (value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), NumberStyles.Float,
            CultureInfo.InvariantCulture, out number) && double.IsFinite(number)) return number;
        throw new IOException("火山答复数值字段无效。");
    }
    private static string ScalarText(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? "",
        JsonValueKind.Number => value.GetRawText(),
        _ => ""
    };
    private static string OptionalScalar(JsonElement item, string name)
        => item.TryGetProperty(name, out var value) ? ScalarText(value) : "";
    /// <summary>
    /// A missing confidence becomes 0; a value outside 0 to 1 fails.
    /// </summary>
    private static double Confidence(JsonElement item)
    {
        if (!item.TryGetProperty("confidence", out var value)) return 0;
        var parsed = Numeric(value);
        if (parsed is < 0 or > 1) throw new IOException("火山返回的置信度无效。");
        return parsed;
    }
    /// <summary>
    /// Keeps only letters and digits, Unicode-aware, so coverage checks ignore spacing and
    /// punctuation.
    /// </summary>
    private static string Normalized(string text)
    {
        var builder = new System.Text.StringBuilder();
        foreach (var value in text.EnumerateRunes()) if (System.Text.Rune.IsLetterOrDigit(value)) builder.Append(value.ToString());
        return builder.ToString();
    }
}
