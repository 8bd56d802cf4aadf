/*
 * Records exceptions as fixed-vocabulary diagnostic events, keeps up to 128 of them in a JSON
 * queue and a rotating JSON-lines log under one directory, and uploads them for the signed-in
 * account. Record builds an event from the exception chain and the caller's context, appends it to
 * the log and persists the queue. A background worker started by Configure,
 * SetAutomaticUploadAsync or AccountChanged drains eligible entries in batches with a 15-second
 * pause between passes, while UploadAsync sends one entry on request. One lock guards the queue
 * and settings, a semaphore serializes sends, and a generation counter plus per-account
 * cancellation stop stale workers and in-flight sends. No upload can happen until Configure has
 * supplied the sender.
 */
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using NAudio.Wave;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AnimationTimer = System.Windows.Threading.DispatcherTimer;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;
using Keys = System.Windows.Input.Key;
using Orientation = System.Windows.Controls.Orientation;
using Rectangle = System.Windows.Shapes.Rectangle;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using WinForms = System.Windows.Forms;
using Point = System.Windows.Point;

namespace VideoWorkbench;

/// <summary>
/// Privacy-preserving structured diagnostics. Caller data is represented only by
/// fixed enumerations, safe identifiers and nonnegative counters.
/// </summary>
internal sealed class V5DiagnosticService
{
    /// <summary>
    /// The queue keeps at most 128 entries. One send carries at most 10 events, and their
    /// serialized JSON must stay within 64 KiB or SendAsync refuses the whole batch.
    /// </summary>
    private const int MaximumQueue = 128, MaximumBatch = 10, MaximumBatchBytes = 64 * 1024;
    /// <summary>
    /// Status texts stored in Entry.Status and shown in snapshots. Anonymous also serves as the
    /// scope of events recorded while no valid account scope is available.
    /// </summary>
    private const string Anonymous = "anonymous", LocalOnly = "仅保存在本机", Pending = "等待上传",
        Uploaded = "已上传", Retry = "等待稍后重试",
        AuthenticationRequired = "请登录后重新上传", Rejected = "诊断服务暂未接受摘要", Cancelled = "上传已取消";
    /// <summary>
    /// Compact JSON used for the queue, the settings, the log lines and the batch-size check.
    /// MaxDepth 12 limits how deeply a loaded queue file may nest.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    { WriteIndented = false, PropertyNameCaseInsensitive = false, MaxDepth = 12 };
    /// <summary>
    /// Allowlist for the Feature field. CreateEvent replaces any other feature name with unknown,
    /// and ValidEvent drops reloaded events whose feature is not listed here.
    /// </summary>
    private static readonly HashSet<string> Features = new(StringComparer.Ordinal)
    {
        "unknown", "app", "application", "automix", "startup", "global", "account",
        "settings", "short-drama", "mix", "speech", "recognition", "narration",
        "music", "picture", "export", "update", "diagnostics"
    };
    /// <summary>
    /// Allowlist for the Stage field, used by SafeStage when events are created and by ValidEvent
    /// when they are reloaded.
    /// </summary>
    private static readonly HashSet<string> Stages = new(StringComparer.Ordinal)
    {
        "unknown", "guard", "workbench", "background", "startup", "dispatcher", "unhandled",
        "unobserved", "import", "recognition", "recognition.submit", "recognition.query",
        "recognition.recover", "narration", "tts", "music", "analysis",
        "render", "export", "save", "load", "settings", "auth", "update", "shutdown",
        "recovery", "retry-approval", "random-plan", "cloud-plan", "inspection", "report",
        "paused", "needs-attention", "exported", "remix", "revision-approval"
    };
    /// <summary>
    /// User-facing summaries keyed by the codes Classify returns. CreateEvent indexes this
    /// directly, so every code Classify can return must be a key here. ValidEvent requires a
    /// reloaded Message to equal one of these values.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Messages = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["operation-failed"] = "当前操作未完成，请保留任务并凭诊断编号联系支持。",
        ["speech-failed"] = "云端对白识别未完成，原请求和已有结果已保留。",
        ["permission"] = "服务权限或连接信息需要核对，请检查对应服务设置。",
        ["balance"] = "服务余额或可用额度需要核对，请查看对应服务账号。",
        ["audio-format"] = "识别服务未接受音频内容或格式，请核对素材音轨。",
        ["rate-limit"] = "服务请求受到限流，请稍后核对原任务状态。",
        ["remote-service"] = "云端服务暂时不可用，请先核对原请求状态。",
        ["network"] = "网络连接中断或等待超时，请先核对原请求状态。",
        ["disk-full"] = "本机保存位置空间不足，请清理空间后继续。",
        ["missing-file"] = "制作需要的文件暂时不可用，请核对素材位置。",
        ["access-restricted"] = "当前操作缺少必要访问权限，请核对账号或保存位置。",
        ["narration-length"] = "短解说文字超过语音窗口容量，原稿和修订记录已保留，请在混剪增强中核对对应段落。",
        ["invalid-data"] = "已保存记录或服务返回的数据未通过完整性检查。",
        ["memory"] = "当前可用内存不足，请减少同时运行的任务。",
        ["cancelled"] = "当前操作已取消，已保存的结果保留。"
    };
    /// <summary>
    /// Queue record persisted in queue.json. AutomaticEligible is fixed when the entry is recorded
    /// and is cleared when a manual upload adopts an anonymous entry. AuthenticationBlocked keeps
    /// the entry out of automatic batches until an account change. PermanentlyBlocked keeps it out
    /// of them entirely, though a successful manual upload clears it.
    /// </summary>
    private sealed class Entry
    {
        public V5DiagnosticEvent Event { get; set; } = new();
        public string Scope { get; set; } = Anonymous;
        public bool AutomaticEligible { get; set; }
        public bool Uploaded { get; set; }
        public bool LogSaved { get; set; }
        public int Attempts { get; set; }
        /// <summary>
        /// The default value makes the entry due at once; ScheduleRetry moves it forward.
        /// </summary>
        public DateTimeOffset NextAttempt { get; set; }
        public string Status { get; set; } = LocalOnly;
        public bool AuthenticationBlocked { get; set; }
        public bool PermanentlyBlocked { get; set; }
    }
    /// <summary>
    /// Holds the id assigned to an exception, so the weak table can map a repeated report of that
    /// exception to its first id.
    /// </summary>
    private sealed class Recorded
    {
        public Recorded(string id) { Id = id; }
        internal string Id { get; }
    }
    private readonly System.Func<DateTimeOffset> now;
    private readonly System.Func<System.TimeSpan, System.Threading.CancellationToken, System.Threading.Tasks.Task> delay;
    private readonly bool runWorker;
    private readonly object gate = new();
    /// <summary>
    /// Serializes SendAsync, so the worker and a manual upload never call the writer at the same
    /// time.
    /// </summary>
    private readonly SemaphoreSlim sendGate = new(1);
    /// <summary>
    /// Weak keys let recorded exceptions be garbage-collected. While an exception is still alive, a
    /// repeated report of it returns the same id.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<System.Exception, Recorded> recorded = new();
    private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Until Configure runs, the scope is empty. That fails ValidScope, so every event recorded
    /// before then is anonymous.
    /// </summary>
    private Func<string> accountScope = static () => string.Empty;
    private Func<string, IReadOnlyList<V5DiagnosticEvent>, CancellationToken, Task<IReadOnlyList<string>>>? sender;
    private V5DiagnosticsSettings settings;
    /// <summary>
    /// Replaced on each AccountChanged. Its token is linked into every send, so switching accounts
    /// aborts sends for the previous account.
    /// </summary>
    private CancellationTokenSource accountCancellation = new();
    private CancellationTokenSource? workerCancellation;
    private Task? worker;
    private readonly int maximumLogBytes;
    private bool configured, shutdown;
    /// <summary>
    /// Bumped by RestartWorker and Shutdown. A worker exits at its next loop check once its
    /// captured value no longer matches.
    /// </summary>
    private long generation;

    /// <summary>
    /// The log size limit is clamped to the range 1 KiB to 1 MiB: for example, 500 becomes 1024 and
    /// 5,000,000 becomes 1048576. Settings and queue load synchronously here, but no worker starts
    /// until Configure.
    /// </summary>
    internal V5DiagnosticService(string root, Func<System.DateTimeOffset>? now = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null, bool runWorker = true,
        int maximumLogBytes = 1024 * 1024)
    {
        LogDirectory = Path.GetFullPath(root);
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.delay = delay ?? Task.Delay;
        this.runWorker = runWorker;
        this.maximumLogBytes = Math.Clamp(maximumLogBytes, 1024, 1024 * 1024);
        settings = LoadSettings();
        LoadQueue();
    }

    internal string LogDirectory { get; }
    private string SettingsFile => Path.Combine(LogDirectory, "settings.json");
    private string QueueFile => Path.Combine(LogDirectory, "queue.json");

    /// <summary>
    /// May be called only once; a second call throws. The worker restart happens after the lock is
    /// released.
    /// </summary>
    internal void Configure(Func<string> currentAccountScope,
        Func<string, IReadOnlyList<V5DiagnosticEvent>, CancellationToken, Task<IReadOnlyList<string>>> send)
    {
        ArgumentNullException.ThrowIfNull(currentAccountScope);
        ArgumentNullException.ThrowIfNull(send);
        lock (gate)
        {
            if (configured) throw new InvalidOperationException("诊断服务已初始化。");
            configured = true;
            accountScope = currentAccountScope;
            sender = send;
        }
        RestartWorker();
    }

    internal V5DiagnosticsSettings ReadSettings()
    {
        // Returns a copy, so callers cannot change the live settings object.
        lock (gate) return new V5DiagnosticsSettings { AutomaticUpload = settings.AutomaticUpload };
    }

    /// <summary>
    /// Runs synchronously, so the returned task is already complete.
    /// </summary>
    internal Task SetAutomaticUploadAsync(bool value, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        lock (gate)
        {
            token.ThrowIfCancellationRequested();
            // The file is written before the in-memory flag changes, so a storage failure leaves
            // both the stored and the live preference unchanged.
            try { WriteAtomic(SettingsFile, JsonSerializer.Serialize(new V5DiagnosticsSettings { AutomaticUpload = value }, Json)); }
            catch (Exception error) when (StorageError(error))
            { throw new IOException("诊断偏好尚未保存，请检查本机空间或访问权限。"); }
            settings.AutomaticUpload = value;
        }
        // Stops the current worker and starts a new one only if automatic upload is now on and an
        // account is signed in.
        RestartWorker();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the diagnostic id for the exception. If the same exception object was already
    /// recorded, its earlier id is reused, so one failure reported by several handlers yields one
    /// event.
    /// </summary>
    internal string Record(Exception error, V5DiagnosticContext context)
    {
        ArgumentNullException.ThrowIfNull(error);
        ArgumentNullException.ThrowIfNull(context);
        string id;
        lock (gate)
        {
            if (recorded.TryGetValue(error, out Recorded? existing)) return existing.Id;
            id = Guid.NewGuid().ToString("N");
            recorded.Add(error, new Recorded(id));
            var scope = CurrentScope();
            // The entry is marked for automatic upload only when automatic upload is on and a
            // valid account scope exists. Anonymous entries stay local until a manual upload
            // adopts them.
            var entry = new Entry
            {
                Event = CreateEvent(error, context, id, now().ToUniversalTime()),
                Scope = scope, AutomaticEligible = settings.AutomaticUpload && scope != Anonymous,
                Status = settings.AutomaticUpload && scope != Anonymous ? Pending : LocalOnly
            };
            entries[id] = entry;
            // Trimming runs before the queue is persisted, so queue.json never holds more than 128
            // entries.
            TrimQueue();
            // A failed log append is recorded in LogSaved instead of failing the call, so the
            // caller still receives an id.
            try
            {
                AppendLog(entry.Event);
                entry.LogSaved = true;
            }
            catch (Exception storageError) when (StorageError(storageError)) { entry.LogSaved = false; }
            PersistQueue();
        }
        // Starts a worker only if automatic upload is active and none is running.
        EnsureWorker();
        return id;
    }

    /// <summary>
    /// Without an id, returns the newest entry visible to the current account. Reversing before the
    /// stable descending sort lets entries later in enumeration win ties on OccurredAt. An id that
    /// is not 32 hex digits, is unknown, or belongs to another account yields null.
    /// </summary>
    internal V5DiagnosticSnapshot? GetSnapshot(string? eventId = null)
    {
        lock (gate)
        {
            var scope = CurrentScope();
            Entry? value;
            if (eventId == null)
            {
                value = entries.Values.Reverse().Where(entry => Visible(entry, scope))
                    .OrderByDescending(entry => entry.Event.OccurredAt).FirstOrDefault();
            }
            else
            {
                var normalized = NormalizeEventId(eventId);
                value = normalized != null && entries.TryGetValue(normalized, out Entry? found) && Visible(found, scope)
                    ? found : null;
            }
            if (value == null) return null;
            // When automatic upload is off, entries that are pending, retrying or cancelled report
            // that manual upload is available, in place of their stored status.
            return new V5DiagnosticSnapshot
            {
                EventId = value.Event.EventId, Version = value.Event.Version,
                OccurredAt = value.Event.OccurredAt,
                Summary = value.Event.Message!,
                UploadStatus = !settings.AutomaticUpload && !value.Uploaded &&
                    value.Status is Pending or Retry or Cancelled ? "自动上传已关闭，可手动上传" : value.Status,
                Uploaded = value.Uploaded, LogSaved = value.LogSaved
            };
        }
    }

    /// <summary>
    /// Manually uploads one entry for the signed-in account. It refuses with IOException when the
    /// user is anonymous, no sender is configured or the service has shut down. An entry that is
    /// already uploaded returns without sending.
    /// </summary>
    internal async Task UploadAsync(string eventId, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        string scope;
        Entry entry;
        lock (gate)
        {
            scope = CurrentScope();
            if (scope == Anonymous) throw new IOException("请登录后上传所选诊断摘要。");
            if (sender == null || shutdown) throw new IOException("诊断上传暂不可用，请稍后重试。");
            var normalized = NormalizeEventId(eventId);
            if (normalized == null || !entries.TryGetValue(normalized, out Entry? found) || !Visible(found, scope))
                throw new IOException("没有找到当前账号可上传的诊断摘要。");
            entry = found;
            if (entry.Uploaded) return;
            // An anonymous entry is adopted by the current account but made ineligible for
            // automatic upload, so only manual requests send it.
            if (entry.Scope == Anonymous) { entry.Scope = scope; entry.AutomaticEligible = false; }
            entry.Status = Pending;
            PersistQueue();
        }
        // Sending happens outside the lock. SendAsync checks the scope and entry state again once
        // it holds the send semaphore.
        await SendAsync(scope, [entry], manual: true, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Entries of the new current scope that were blocked by an authentication failure get a fresh
    /// chance. Their retry time resets, and their status goes back to pending or local-only.
    /// </summary>
    internal void AccountChanged()
    {
        CancellationTokenSource previousAccount;
        lock (gate)
        {
            previousAccount = accountCancellation;
            accountCancellation = new CancellationTokenSource();
            var scope = CurrentScope();
            foreach (var entry in entries.Values.Where(entry => entry.Scope == scope && entry.AuthenticationBlocked))
            {
                entry.AuthenticationBlocked = false;
                entry.NextAttempt = default;
                entry.Status = entry.AutomaticEligible ? Pending : LocalOnly;
            }
            PersistQueue();
        }
        // Cancelling the previous token, outside the lock, aborts any send linked to the old
        // account.
        Cancel(previousAccount);
        RestartWorker();
    }

    /// <summary>
    /// Bumping the generation and cancelling the worker token stop the background loop, and
    /// cancelling the account token aborts a send in progress. Afterwards Record still stores
    /// events locally, but no worker can start again and UploadAsync refuses.
    /// </summary>
    internal void Shutdown()
    {
        CancellationTokenSource? cancellation;
        lock (gate)
        {
            shutdown = true;
            generation++;
            cancellation = workerCancellation;
            workerCancellation = null;
            PersistQueue();
        }
        Cancel(cancellation);
        Cancel(accountCancellation);
    }

    /// <summary>
    /// Anonymous entries are visible under every account; other entries only under their own scope.
    /// </summary>
    private static bool Visible(Entry entry, string scope) => entry.Scope == scope || entry.Scope == Anonymous;
    /// <summary>
    /// Any exception from the callback other than OutOfMemoryException, or any value that is not 64
    /// hex digits, gives Anonymous. A valid value is lowercased, so scopes differing only in case
    /// compare equal.
    /// </summary>
    private string CurrentScope()
    {
        try
        {
            var value = accountScope();
            return ValidScope(value) ? value.ToLowerInvariant() : Anonymous;
        }
        catch (Exception error) when (error is not OutOfMemoryException) { return Anonymous; }
    }
    /// <summary>
    /// For example, a 64-character hex digest passes, while a 63-character value or null fails.
    /// </summary>
    private static bool ValidScope(string? value) =>
        value?.Length == 64 && value.All(Uri.IsHexDigit);
    /// <summary>
    /// Prevents every Record call from restarting a running worker, which RestartWorker would
    /// cancel and replace.
    /// </summary>
    private void EnsureWorker()
    {
        lock (gate)
        {
            if (!runWorker || shutdown || !configured || !settings.AutomaticUpload ||
                CurrentScope() == Anonymous || worker is { IsCompleted: false }) return;
        }
        RestartWorker();
    }

    /// <summary>
    /// Always bumps the generation and detaches the existing worker, then starts a new worker only
    /// when every precondition holds. The old token source is cancelled after the lock is released.
    /// Its worker's finally block may already have disposed it, which Cancel tolerates.
    /// </summary>
    private void RestartWorker()
    {
        CancellationTokenSource? cancellation;
        long expectedGeneration;
        CancellationTokenSource? previous;
        lock (gate)
        {
            generation++;
            previous = workerCancellation;
            workerCancellation = null;
            if (runWorker && configured && !shutdown && settings.AutomaticUpload && CurrentScope() != Anonymous)
            {
                cancellation = new CancellationTokenSource();
                workerCancellation = cancellation;
                expectedGeneration = generation;
                // The worker owns this token source and disposes it when it exits.
                worker = Task.Run(() => WorkerAsync(cancellation, expectedGeneration));
            }
        }
        Cancel(previous);
    }

    /// <summary>
    /// Alternates a drain pass with a 15-second delay. It stops when cancelled, superseded by a
    /// newer generation, after shutdown, or when automatic upload is turned off. Exceptions other
    /// than OutOfMemoryException end the loop quietly, and a later EnsureWorker or RestartWorker
    /// starts a fresh one.
    /// </summary>
    private async Task WorkerAsync(CancellationTokenSource cancellation, long expectedGeneration)
    {
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                lock (gate)
                {
                    if (shutdown || expectedGeneration != generation || !settings.AutomaticUpload) return;
                }
                await DrainOnceAsync(cancellation.Token).ConfigureAwait(false);
                await delay(TimeSpan.FromSeconds(15), cancellation.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception error) when (error is not OutOfMemoryException) { }
        finally { cancellation.Dispose(); }
    }

    /// <summary>
    /// Selects up to 10 of the oldest entries of the current account that are automatic, not
    /// uploaded, not blocked and due now, then sends them as one batch.
    /// </summary>
    internal async Task DrainOnceAsync(CancellationToken token = default)
    {
        string scope;
        List<Entry> selected;
        lock (gate)
        {
            scope = CurrentScope();
            if (shutdown || !configured || !settings.AutomaticUpload || scope == Anonymous) return;
            selected = entries.Values.Where(entry => entry.Scope == scope && entry.AutomaticEligible &&
                !entry.Uploaded && !entry.PermanentlyBlocked && !entry.AuthenticationBlocked &&
                entry.NextAttempt <= now()).OrderBy(entry => entry.Event.OccurredAt).Take(MaximumBatch).ToList();
        }
        if (selected.Count > 0) await SendAsync(scope, selected, manual: false, token).ConfigureAwait(false);
    }

    /// <summary>
    /// The send token is cancelled by either the caller's token or an account change. After the
    /// semaphore is acquired, the batch is rebuilt from entries that are still queued as the same
    /// object, in this scope and not uploaded. For automatic sends, those entries must also still
    /// be eligible and due.
    /// </summary>
    private async Task SendAsync(string scope, IReadOnlyList<Entry> selected, bool manual, CancellationToken token)
    {
        CancellationToken accountToken;
        lock (gate) { accountToken = accountCancellation.Token; }
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token, accountToken);
        var sendToken = cancellation.Token;
        await sendGate.WaitAsync(sendToken).ConfigureAwait(false);
        try
        {
            List<Entry> batch;
            Func<string, IReadOnlyList<V5DiagnosticEvent>, CancellationToken, Task<IReadOnlyList<string>>> writer;
            lock (gate)
            {
                // If the account changed or the service stopped while this call waited, a manual
                // send fails with IOException and an automatic one returns without sending.
                if (shutdown || CurrentScope() != scope || (!manual && !settings.AutomaticUpload))
                {
                    if (manual) throw new IOException("登录状态已变化或诊断上传已停止，请重新选择诊断摘要。");
                    return;
                }
                writer = sender ?? throw new IOException("诊断上传暂不可用，请稍后重试。");
                batch = selected.Where(entry =>
                    entries.TryGetValue(entry.Event.EventId, out Entry? current) && ReferenceEquals(current, entry) &&
                    entry.Scope == scope && !entry.Uploaded &&
                    (manual || (entry.AutomaticEligible && !entry.AuthenticationBlocked &&
                     !entry.PermanentlyBlocked && entry.NextAttempt <= now()))).Take(MaximumBatch).ToList();
                if (batch.Count == 0) return;
                // An oversized batch throws before the writer is called, so nothing is sent and
                // the entries keep their state.
                if (Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(
                    new { events = batch.Select(entry => entry.Event).ToArray() }, Json)) > MaximumBatchBytes)
                    throw new IOException("诊断摘要容量无效，未上传任何内容。");
            }
            try
            {
                // The writer returns the acknowledged ids. Only ids that normalize to an event in
                // this batch count, and every other entry in the batch is scheduled for retry.
                var acknowledged = await writer(scope, batch.Select(entry => entry.Event).ToArray(), sendToken).ConfigureAwait(false);
                sendToken.ThrowIfCancellationRequested();
                lock (gate)
                {
                    var known = batch.Select(entry => entry.Event.EventId).ToHashSet(StringComparer.Ordinal);
                    var accepted = (acknowledged ?? []).Select(NormalizeEventId).Where(id => id != null && known.Contains(id!))
                        .Select(id => id!).ToHashSet(StringComparer.Ordinal);
                    foreach (var entry in batch)
                    {
                        if (accepted.Contains(entry.Event.EventId)) { entry.Uploaded = true; entry.Status = Uploaded; entry.AuthenticationBlocked = entry.PermanentlyBlocked = false; }
                        else ScheduleRetry(entry);
                    }
                    PersistQueue();
                }
            }
            catch (OperationCanceledException) when (sendToken.IsCancellationRequested)
            {
                // On cancellation, unsent entries are marked cancelled and the exception
                // propagates. Their retry timing is left unchanged.
                lock (gate) { foreach (var entry in batch.Where(entry => !entry.Uploaded)) entry.Status = Cancelled; PersistQueue(); }
                throw;
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                lock (gate)
                {
                    // The HTTP status comes from the transport exception or an
                    // HttpRequestException, otherwise 0. For example, 401 or 403 blocks the entry
                    // until the account changes, and 404 rejects it. A 429, 500 or 0 schedules a
                    // retry.
                    var status = error is V5DiagnosticsTransportException transport ? transport.HttpStatus
                        : (int)(error is HttpRequestException http && http.StatusCode is { } code ? code : (HttpStatusCode)0);
                    foreach (var entry in batch.Where(entry => !entry.Uploaded))
                    {
                        if (status is 401 or 403) { entry.AuthenticationBlocked = true; entry.Status = AuthenticationRequired; }
                        else if (status is >= 400 and < 500 and not 429) { entry.PermanentlyBlocked = true; entry.Status = Rejected; }
                        else ScheduleRetry(entry);
                    }
                    PersistQueue();
                }
                // Manual sends report the failure; automatic sends fall through and leave recovery
                // to the queue's retry state.
                if (manual) throw new IOException("诊断摘要暂未上传，请稍后重试。");
            }
            lock (gate)
            {
                // A manual send also fails when the service did not acknowledge its entry.
                if (manual && batch.Any(entry => !entry.Uploaded))
                    throw new IOException("诊断摘要尚未得到接收确认，请稍后重试。");
            }
        }
        finally { sendGate.Release(); }
    }

    /// <summary>
    /// The wait grows with attempts: 60 s after the first failure, 300 s after the second, and 900
    /// s after the third and every later one. Attempts is capped at 30, matching the range
    /// LoadQueue accepts.
    /// </summary>
    private void ScheduleRetry(Entry entry)
    {
        entry.Attempts = Math.Min(entry.Attempts + 1, 30);
        var seconds = entry.Attempts switch { 1 => 60, 2 => 300, _ => 900 };
        entry.NextAttempt = now().AddSeconds(seconds);
        entry.Status = Retry;
    }

    /// <summary>
    /// Removes the entries beyond 128, taking uploaded entries first and then the oldest. For
    /// example, with 130 entries of which one is uploaded, that entry and the oldest unuploaded
    /// entry are removed.
    /// </summary>
    private void TrimQueue()
    {
        foreach (var id in entries.Values.OrderBy(entry => entry.Uploaded ? 0 : 1)
            .ThenBy(entry => entry.Event.OccurredAt).Take(Math.Max(0, entries.Count - MaximumQueue))
            .Select(entry => entry.Event.EventId).ToArray()) entries.Remove(id);
    }

    /// <summary>
    /// A missing file gives default settings. An oversized, unreadable or malformed file turns
    /// automatic upload off. Only a JSON true under AutomaticUpload enables it, so a string "true"
    /// or the number 1 counts as off.
    /// </summary>
    private V5DiagnosticsSettings LoadSettings()
    {
        try
        {
            if (!File.Exists(SettingsFile)) return new V5DiagnosticsSettings();
            if (new FileInfo(SettingsFile).Length > 4096) return new V5DiagnosticsSettings { AutomaticUpload = false };
            using var document = JsonDocument.Parse(File.ReadAllText(SettingsFile));
            return new V5DiagnosticsSettings
            { AutomaticUpload = document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("AutomaticUpload", out var value) && value.ValueKind == JsonValueKind.True };
        }
        catch (Exception error) when (StorageError(error)) { return new V5DiagnosticsSettings { AutomaticUpload = false }; }
    }
    /// <summary>
    /// Ignores a queue file over 2 MiB and reads at most its last 128 records. Records with an
    /// invalid event or scope are dropped, and a duplicate id keeps its first occurrence. Status is
    /// rebuilt from the flags, so a stored retry or cancelled status comes back as pending or
    /// local-only while NextAttempt is kept.
    /// </summary>
    private void LoadQueue()
    {
        try
        {
            if (!File.Exists(QueueFile) || new FileInfo(QueueFile).Length > 2 * 1024 * 1024) return;
            foreach (var entry in (JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(QueueFile), Json) ?? [])
                .TakeLast(MaximumQueue))
            {
                if (entry?.Event == null || !ValidEvent(entry.Event) ||
                    entry.Scope != Anonymous && !ValidScope(entry.Scope)) continue;
                entry.Scope = entry.Scope == Anonymous ? Anonymous : entry.Scope.ToLowerInvariant();
                entry.Attempts = Math.Clamp(entry.Attempts, 0, 30);
                entry.Status = entry.Uploaded ? Uploaded
                    : entry.AuthenticationBlocked ? AuthenticationRequired
                    : entry.PermanentlyBlocked ? Rejected
                    : entry.AutomaticEligible && entry.Scope != Anonymous ? Pending : LocalOnly;
                entries.TryAdd(entry.Event.EventId, entry);
            }
            TrimQueue();
        }
        catch (Exception error) when (StorageError(error)) { }
    }
    /// <summary>
    /// Write failures are ignored, so the in-memory queue remains the reference until the next
    /// successful write.
    /// </summary>
    private void PersistQueue()
    {
        try { WriteAtomic(QueueFile, JsonSerializer.Serialize(entries.Values.OrderBy(entry => entry.Event.OccurredAt).ToArray(), Json)); }
        catch (Exception error) when (StorageError(error)) { }
    }
    /// <summary>
    /// When appending would push events.jsonl past the limit, the files rotate: events.4 is
    /// deleted, events.3 becomes events.4, and so on until events.jsonl becomes events.1. That
    /// leaves at most five files. A single line larger than the limit is refused.
    /// </summary>
    private void AppendLog(V5DiagnosticEvent value)
    {
        EnsureDirectory();
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, Json) + "\n");
        if (bytes.Length > maximumLogBytes) throw new IOException("诊断摘要容量无效。");
        var path = Path.Combine(LogDirectory, "events.jsonl");
        if (File.Exists(path) && new FileInfo(path).Length + bytes.Length > maximumLogBytes)
        {
            var oldest = Path.Combine(LogDirectory, "events.4.jsonl");
            if (File.Exists(oldest)) File.Delete(oldest);
            for (var index = 3; index >= 0; index--)
            {
                var source = Path.Combine(LogDirectory, index == 0 ? "events.jsonl" : $"events.{index}.jsonl");
                if (File.Exists(source)) File.Move(source, Path.Combine(LogDirectory, $"events.{index + 1}.jsonl"), true);
            }
        }
        using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
        // Flush(true) asks the operating system to write the data to disk before returning.
        stream.Write(bytes); stream.Flush(true);
    }
    /// <summary>
    /// Writes a uniquely named temporary file, flushes it to disk, then replaces the target in one
    /// move, so readers see either the old or the new content. If the write or the move fails, the
    /// finally block removes the leftover temporary file.
    /// </summary>
    private void WriteAtomic(string path, string text)
    {
        EnsureDirectory();
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { var data = Encoding.UTF8.GetBytes(text); stream.Write(data); stream.Flush(true); }
            File.Move(temp, path, true);
        }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception error) when (StorageError(error)) { } }
    }
    /// <summary>
    /// Refuses a directory that is a reparse point, such as a symbolic link or junction.
    /// </summary>
    private void EnsureDirectory()
    {
        Directory.CreateDirectory(LogDirectory);
        if ((new DirectoryInfo(LogDirectory).Attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException("诊断目录不可用。");
    }
    /// <summary>
    /// Exception kinds treated as local storage or parse failures. Callers filtering with this let
    /// every other exception propagate.
    /// </summary>
    private static bool StorageError(Exception error) => error is
        IOException or UnauthorizedAccessException or System.Text.Json.JsonException or ArgumentException or
        NotSupportedException or System.Security.SecurityException;
    /// <summary>
    /// Cancellation can race with a worker disposing its own token source, or a registered callback
    /// can throw. Both are ignored.
    /// </summary>
    private static void Cancel(CancellationTokenSource? cancellation)
    {
        try { cancellation?.Cancel(); }
        catch (Exception error) when (error is ObjectDisposedException or AggregateException) { }
    }

    /// <summary>
    /// Accepts only 32 hex digits without dashes and rejects the empty GUID. The result is
    /// lowercase: an uppercase id becomes its lowercase form, and a dashed id gives null.
    /// </summary>
    private static string? NormalizeEventId(string? value) =>
        Guid.TryParseExact(value, "N", out var id) && id != Guid.Empty ? id.ToString("N") : null;
    /// <summary>
    /// Accepts any format Guid.TryParse understands and returns the dashed D form. Anything else
    /// gives an empty string.
    /// </summary>
    private static string SafeGuid(string? value) =>
        Guid.TryParse(value, out var id) && id != Guid.Empty ? id.ToString("D") : "";
    /// <summary>
    /// Keeps only ids of up to 160 letters, digits, underscores or hyphens that contain none of the
    /// credential-like words in the second pattern. Anything else becomes empty.
    /// </summary>
    private static string SafeLogId(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 160 || !Regex.IsMatch(value, "^[A-Za-z0-9_-]+$", RegexOptions.CultureInvariant)) return "";
        return Regex.IsMatch(value, "(?i)(bearer|secret|token|password|authorization|api.?key|access.?key|^sk[_-])", RegexOptions.CultureInvariant) ? "" : value;
    }
    /// <summary>
    /// Collects the exception and up to seven inner exceptions, stopping early on a repeated
    /// object. Speech details come from a source recognition failure first, then from a speech
    /// recognition failure. The HTTP status comes from those details when it lies in 100–599,
    /// otherwise from the first HttpRequestException that carries a status.
    /// </summary>
    private static V5DiagnosticEvent CreateEvent(Exception error, V5DiagnosticContext context, string id, System.DateTimeOffset occurred)
    {
        var causes = new List<Exception>();
        for (Exception? current = error; current != null && causes.Count < 8 && !causes.Contains(current); current = current.InnerException)
            causes.Add(current);
        var sourceFailure = causes.OfType<V5SourceRecognitionFailureException>().FirstOrDefault();
        var speech = sourceFailure?.Failure ?? causes.OfType<VolcSpeechRecognitionFailedException>().FirstOrDefault()?.Failure;
        var status = speech?.HttpStatus is >= 100 and <= 599 ? speech.HttpStatus
            : causes.OfType<HttpRequestException>().FirstOrDefault(value => value.StatusCode != null)?.StatusCode is { } httpStatus ? (int)httpStatus : 0;
        var errorCode = Classify(causes, speech, status);
        var sourceNumber = sourceFailure?.SourceNumber ?? context.SourceNumber ?? 0;
        var type = error.GetType().Name;
        // A MediaKit connection failure overrides the feature to picture and derives the stage
        // from its operation: for example, upload maps to import, download to export, and unknown
        // operations to render.
        var mediaKitFailure = causes.OfType<MediaKitConnectionException>().FirstOrDefault();
        var featureName = mediaKitFailure != null ? "picture" : context.Feature ?? "";
        // Every field is reduced to allowlisted or pattern-checked values. Source numbers outside
        // 0–9999 become 0, and a type name that fails the pattern becomes Exception. A valid
        // provider status code replaces the classified error code, while Message still follows the
        // classified code.
        return new V5DiagnosticEvent
        {
            EventId = id, OccurredAt = occurred,
            Feature = Features.Contains(featureName) ? featureName : "unknown",
            Stage = mediaKitFailure == null ? SafeStage(context.Stage)
                : mediaKitFailure.Operation switch
                {
                    "upload-target" or "upload" => "import",
                    "query" => "recovery",
                    "download" => "export",
                    _ => "render"
                },
            TaskId = context.TaskId is { } task && task != Guid.Empty ? task.ToString("N") : "",
            SourceNumber = sourceNumber is >= 0 and <= 9999 ? sourceNumber : 0,
            ErrorType = Regex.IsMatch(type, @"^[A-Za-z_][A-Za-z0-9_`]{0,119}$", RegexOptions.CultureInvariant) ? type : "Exception",
            ErrorCode = speech != null && VolcSpeechRecognitionFailure.ValidCode(speech.StatusCode) ? speech.StatusCode : errorCode,
            HttpStatus = status is >= 0 and <= 599 ? status : 0,
            ProviderRequestId = SafeGuid(speech?.RequestId),
            ProviderTaskId = SafeGuid(mediaKitFailure?.TaskId ?? speech?.ProviderTaskId),
            ProviderLogId = mediaKitFailure != null ? "mediakit-" + mediaKitFailure.Operation : SafeLogId(speech?.LogId),
            Message = Messages[errorCode]
        };
    }
    /// <summary>
    /// Maps localized stage labels to fixed identifiers. Any other value is kept only if it already
    /// appears in Stages.
    /// </summary>
    private static string SafeStage(string? stage) => stage switch
    {
        "等待确认重新识别费用" => "retry-approval",
        "分析素材" => "analysis",
        "随机编排" => "random-plan",
        "云端选段" => "cloud-plan",
        "制作待检成片" => "render",
        "完整检测" => "inspection",
        "待查看报告" => "report",
        "已暂停" => "paused",
        "待处理" => "needs-attention",
        "已导出" => "exported",
        "背景音乐已更改，待重新混音" => "remix",
        "局部修订待确认费用" => "revision-approval",
        _ => stage is not null && Stages.Contains(stage) ? stage : "unknown"
    };
    /// <summary>
    /// The order of checks decides the result: script length, then HTTP status, then speech text
    /// and codes, then exception types anywhere in the chain. For example, an HttpRequestException
    /// with status 503 gives remote-service, while with 404 it falls through to network. A
    /// cancellation alongside a MediaKit failure gives network, because that check comes first.
    /// </summary>
    private static string Classify(IReadOnlyList<Exception> causes, VolcSpeechRecognitionFailure? speech, int status)
    {
        if (causes.Any(value => value is V5TransitionNarration.ScriptLengthException)) return "narration-length";
        if (status is 401 or 403) return "permission";
        if (status == 402) return "balance";
        if (status == 429) return "rate-limit";
        if (status >= 500) return "remote-service";
        if (speech != null)
        {
            var message = speech.Message ?? "";
            if (Regex.IsMatch(message, "(?i)(auth|permission|not.?granted|权限|认证)", RegexOptions.CultureInvariant)) return "permission";
            if (Regex.IsMatch(message, "(?i)(balance|quota|credit|余额|额度|欠费)", RegexOptions.CultureInvariant)) return "balance";
            if (speech.StatusCode is "45000002" or "45000132" or "45000151") return "audio-format";
            return "speech-failed";
        }
        if (causes.Any(value => value is MediaKitConnectionException)) return "network";
        if (causes.Any(value => value is OperationCanceledException)) return "cancelled";
        if (causes.Any(value => value is TimeoutException or HttpRequestException or SocketException)) return "network";
        // Compares the low 16 bits of HResult with the two codes this method treats as out of disk
        // space.
        if (causes.Any(value => value is IOException && (value.HResult & 0xFFFF) is 39 or 112)) return "disk-full";
        if (causes.Any(value => value is FileNotFoundException or DirectoryNotFoundException)) return "missing-file";
        if (causes.Any(value => value is UnauthorizedAccessException)) return "access-restricted";
        if (causes.Any(value => value is System.Text.Json.JsonException or InvalidDataException)) return "invalid-data";
        if (causes.Any(value => value is OutOfMemoryException)) return "memory";
        return "operation-failed";
    }
    /// <summary>
    /// A reloaded event must match CreateEvent's output exactly: canonical id, UTC time not before
    /// 1970, and a version such as 1.2.3. It also needs level error, allowlisted feature and stage,
    /// and provider fields already in normalized form. Any mismatch drops the entire entry in
    /// LoadQueue.
    /// </summary>
    private static bool ValidEvent(V5DiagnosticEvent value) =>
        NormalizeEventId(value.EventId) == value.EventId && value.OccurredAt.Offset == TimeSpan.Zero &&
        value.OccurredAt >= DateTimeOffset.UnixEpoch && Regex.IsMatch(value.Version ?? "", @"^[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}$", RegexOptions.CultureInvariant) &&
        value.Level == "error" && Features.Contains(value.Feature ?? "") &&
        Stages.Contains(value.Stage ?? "") && (value.TaskId == "" || NormalizeEventId(value.TaskId) == value.TaskId) &&
        value.SourceNumber is >= 0 and <= 9999 &&
        Regex.IsMatch(value.ErrorType ?? "", @"^[A-Za-z_][A-Za-z0-9_`]{0,119}$", RegexOptions.CultureInvariant) &&
        (VolcSpeechRecognitionFailure.ValidCode(value.ErrorCode) || Messages.ContainsKey(value.ErrorCode ?? "")) &&
        value.HttpStatus is >= 0 and <= 599 && (value.ProviderRequestId == "" || SafeGuid(value.ProviderRequestId) == value.ProviderRequestId) &&
        (value.ProviderTaskId == "" || SafeGuid(value.ProviderTaskId) == value.ProviderTaskId) &&
        value.ProviderLogId != null && SafeLogId(value.ProviderLogId) == value.ProviderLogId &&
        Messages.Values.Contains(value.Message);
}
