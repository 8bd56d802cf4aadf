/*
 * Controls the watermark-removal step of a session. It checks that the account and earlier steps
 * are ready, then fingerprints the composed edit. PrepareAsync flattens the edit into a standalone
 * video, hashes every file involved, and records a task plus a service request receipt in a folder
 * keyed by fingerprint and account. AcceptAsync takes a returned video only after checking the
 * receipt, hashes, probe data and audio layout. It applies the video to the session only while the
 * task still matches the current edit. ExportDocumentAsync then returns that result, or the plain
 * composed document when the result is missing or stale. PreparationGate lets only one preparation
 * run at a time.
 */
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

internal static class V4Watermark
{
    /// <summary>
    /// One permit, so PrepareAsync calls never overlap, even across sessions: two of them cannot
    /// both create the same folder or both add a task record.
    /// </summary>
    private static readonly SemaphoreSlim PreparationGate = new(1);

    /// <summary>
    /// An explicit name wins, then the signed-in user. With neither, the empty string results,
    /// which ValidateUsername rejects.
    /// </summary>
    private static string CurrentUsername(string? username) => username ?? AccountClient.User?.Username ?? "";

    private static void RequireAccount(string username)
    {
        ValidateUsername(username);
        // Also called again just before the session is changed. An account switch during the
        // awaits in between therefore aborts the operation instead of recording under the wrong
        // user.
        if (CurrentUsername(null) != username)
        {
            throw new UnauthorizedAccessException("登录账号已变化，请登录原账号后恢复去水印任务。");
        }
    }

    private static void ValidateUsername(string username)
    {
        // Rejects blank names, names with leading or trailing spaces (" bob" fails because Trim
        // changes it), names over 128 characters, and any control character.
        if (string.IsNullOrWhiteSpace(username) || username != username.Trim() ||
            username.Length > 128 || username.Any(char.IsControl))
        {
            throw new UnauthorizedAccessException("请先登录软件账号，再打开去水印。");
        }
    }

    internal static void ValidateIdentity(
        string fingerprint,
        string username,
        string folder,
        Dictionary<string, string> hashes)
    {
        ValidateUsername(username);
        // The fingerprint must pass IsHash and the folder must be absolute and at most 4000
        // characters. There must be 1 to 1000 hash entries, each keyed by an absolute path with an
        // IsHash value.
        if (!V4RoleVoices.IsHash(fingerprint) || string.IsNullOrWhiteSpace(folder) ||
            !Path.IsPathFullyQualified(folder) || folder.Length > 4000 ||
            hashes == null || hashes.Count is < 1 or > 1000 ||
            hashes.Any(item => string.IsNullOrWhiteSpace(item.Key) || !Path.IsPathFullyQualified(item.Key) ||
                !V4RoleVoices.IsHash(item.Value)))
        {
            throw new IOException("去水印任务的素材身份或校验记录无效。");
        }
    }

    internal static void ValidateFlat(CompositionDocument document)
    {
        document.Validate();
        var clips = document.Project.Clips.ToArray();
        // Requires exactly one full-length video clip at time 0, unmuted, forward and at volume 1,
        // with no caption cues, no events and no track watermark. Everything must already be
        // inside the video file. Example: End 9.998 against Duration 10 differs by 0.002 > .001
        // and fails.
        if (clips.Length != 1 || clips[0].Info.Kind != MediaKind.Video || clips[0].At != 0 ||
            clips[0].Start != 0 || Math.Abs(clips[0].End - clips[0].Info.Duration) > .001 ||
            clips[0].Muted || clips[0].Reversed || clips[0].Volume != 1 ||
            document.Project.Captions.Cues.Count > 0 || document.Project.Captions.Events.Count > 0 ||
            document.Project.Tracks.Any(track => track.Watermark != null))
        {
            throw new IOException("去水印输入和结果必须是包含完整字幕与声音的独立视频，不能重复叠加字幕或时间轴效果。");
        }
    }

    internal static void RequireReady(V4Session session)
    {
        session.Validate();
        // An enabled character swap needs a finished result, a valid fingerprint and recorded
        // source hashes before watermark removal can start.
        if (session.EnableCharacter)
        {
            if (session.CharacterResult == null || !V4RoleVoices.IsHash(session.CharacterFingerprint) ||
                session.CharacterSourceHashes.Count == 0)
            {
                throw new IOException("当前已启用换人，请先生成换人结果，再去水印。");
            }
        }
        if (session.EnableVoice && (!V4Captions.CanRecognize(session) || session.VoiceSourceHashes.Count == 0))
        {
            throw new IOException("当前已启用换声音，请先生成当前设置的新声音，再去水印。");
        }
        if (session.Captions?.RemoveOriginal == true)
        {
            V4CaptionStages.RequireReady(session);
        }
        // Captions that are enabled but not yet confirmed block the step.
        if (session.Captions is { Enabled: true, Confirmed: false })
        {
            throw new IOException("请先核对并确认当前字幕，再去水印。");
        }
    }

    internal static CompositionDocument BaseDocument(V4Session session)
    {
        RequireReady(session);
        // Captions are applied first, then output settings. Export options and cursor are cleared,
        // so the snapshot saved by PrepareAsync carries neither.
        var document = V4OutputSettings.Apply(session, V4Captions.Apply(session));
        document.ExportOptions = null;
        document.Cursor = 0;
        document.Validate();
        return document;
    }

    internal static string BaseFingerprint(V4Session session)
    {
        var document = BaseDocument(session);
        // Hashes the composed project plus every character, voice and caption-cleaning setting.
        // Any change gives a new fingerprint, and with it a new task folder, and makes a stored
        // result stale. Raising v would retire all existing fingerprints. Because BaseDocument
        // runs RequireReady first, this throws whenever the session is not ready.
        return DubbingProject.Hash(JsonSerializer.Serialize(new
        {
            v = 1,
            original = session.OriginalHash,
            document.Project,
            document.AspectRatio,
            character = session.EnableCharacter,
            photo = session.Photo,
            faceOnly = session.FaceOnly,
            box = session.Box,
            person = session.SelectedPersonId,
            person_fingerprint = session.CharacterFingerprint,
            voice = session.EnableVoice,
            script = session.Script,
            voice_id = session.VoiceId,
            official = session.VoiceOfficial,
            speed = session.VoiceSpeed,
            model = session.SpeechModel,
            voice_fingerprint = session.VoiceFingerprint,
            remove_original = session.Captions?.RemoveOriginal == true,
            cleaning_fingerprint = session.Captions?.RemoveOriginal == true ? V4CaptionStages.CleaningFingerprint(session) : ""
        }, JsonStore.Options));
    }

    /// <summary>
    /// No stored result means nothing is stale. A result recorded for another user or for a
    /// different fingerprint is stale. Any failure, such as RequireReady throwing, also counts as
    /// stale.
    /// </summary>
    internal static bool HasStaleResult(V4Session session, string? username = null)
    {
        if (session.Watermark == null)
        {
            return false;
        }
        try
        {
            return session.Watermark.Username != CurrentUsername(username) ||
                session.Watermark.BaseFingerprint != BaseFingerprint(session);
        }
        catch (Exception exception)
        {
            _ = exception;
            return true;
        }
    }

    /// <summary>
    /// The opposite default to HasStaleResult: any failure while fingerprinting reports the task as
    /// not current.
    /// </summary>
    internal static bool IsCurrent(V4Session session, V4WatermarkTask task, string? username = null)
    {
        try
        {
            return task.Username == CurrentUsername(username) &&
                task.BaseFingerprint == BaseFingerprint(session);
        }
        catch (Exception exception)
        {
            _ = exception;
            return false;
        }
    }

    /// <summary>
    /// Example: fingerprint F and user U give "去水印/F_" plus the first 16 characters of the hash of
    /// U. The same edit under two accounts therefore gets separate folders.
    /// </summary>
    private static string Folder(V4Session session, string fingerprint, string username) =>
        Path.Combine(session.Folder, "去水印",
            fingerprint + "_" + DubbingProject.Hash(username)[..16]);

    private static void ValidateOwnership(V4Session session, V4WatermarkTask task, string username)
    {
        RequireAccount(username);
        task.Validate();
        // Paths are compared in full form and case-insensitively. The task must live exactly where
        // this session would place a task with its fingerprint for this user, so a record pointing
        // elsewhere is refused.
        if (task.Username != username || !Path.GetFullPath(task.Folder).Equals(
            Path.GetFullPath(Folder(session, task.BaseFingerprint, username)), StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException("这是其他账号或其他工作流的去水印任务，请登录原账号恢复。");
        }
    }

    private static async Task<Dictionary<string, string>> HashesAsync(
        CompositionDocument document, CancellationToken token)
    {
        // First requires each library item to probe identically to its stored info. Then every
        // file ProjectTransport lists is hashed, keyed case-insensitively by full path, so
        // repeated paths collapse into one entry.
        var transcoder = new Transcoder();
        foreach (var info in document.Library)
        {
            if (await transcoder.ProbeAsync(info.Path, token) != info)
            {
                throw new IOException("当前素材已经变化，请重新导入：" + Path.GetFileName(info.Path));
            }
        }
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in ProjectTransport.Files(document))
        {
            result[Path.GetFullPath(path)] = await ProjectTransport.HashAsync(path, token);
        }
        return result;
    }

    private static async Task VerifyHashesAsync(Dictionary<string, string> hashes, CancellationToken token)
    {
        // Each recorded file must still exist and rehash to the recorded value, compared
        // case-insensitively.
        foreach (var (path, hash) in hashes)
        {
            if (!File.Exists(path) || !string.Equals(await ProjectTransport.HashAsync(path, token), hash,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("去水印任务引用的素材或结果已变化：" + Path.GetFileName(path));
            }
        }
    }

    private static async Task VerifyCurrentAsync(V4Session session, CancellationToken token)
    {
        RequireReady(session);
        await V4Workflow.RequireBeforeAsync(session, 3, token);
        // Single throws unless the original project holds exactly one video clip.
        var videoPath = session.Original.Project.Clips.Single(clip => clip.Info.Kind == MediaKind.Video).Source;
        if (await ProjectTransport.HashAsync(videoPath, token) != session.OriginalHash)
        {
            throw new IOException("原视频已经变化，请找回原片或重新导入。");
        }
        if (session.EnableCharacter)
        {
            // The fingerprint is the one the workflow's character step records, so a finished
            // swap (local or cloud target) is recognised as current.
            string fingerprint = await V4Workflow.CharacterFingerprintAsync(session, token);
            if (fingerprint != session.CharacterFingerprint)
            {
                throw new IOException("人物或参考照片设置已改变，请先完成当前换人任务，再去水印。");
            }
            await VerifyHashesAsync(session.CharacterSourceHashes, token);
        }
        if (session.Captions?.RemoveOriginal == true)
        {
            await V4CaptionStages.VerifyReadyAsync(session, token);
        }
        if (session.EnableVoice)
        {
            await VerifyHashesAsync(session.VoiceSourceHashes, token);
        }
        // The hashes are discarded. The call only proves that every medium of the composed
        // document still probes unchanged.
        await HashesAsync(BaseDocument(session), token);
    }

    internal static async Task<V4WatermarkTask> PrepareAsync(V4Session session, string username,
        Action<string> progress, CancellationToken token)
    {
        // The account is checked and cancellation observed before waiting on the gate, so a
        // rejected or cancelled call never queues.
        RequireAccount(username);
        token.ThrowIfCancellationRequested();
        await PreparationGate.WaitAsync(token);
        try
        {
            await VerifyCurrentAsync(session, token);
            var document = BaseDocument(session);
            var fingerprint = BaseFingerprint(session);
            var folder = Folder(session, fingerprint, username);
            Directory.CreateDirectory(folder);
            // The snapshot is rewritten on every call, including when an existing task is reused
            // below.
            await JsonStore.SaveAsync(Path.Combine(folder, "原编辑快照.vwbproject"), document, token);
            // An existing task for this folder is reused only after its ownership and every
            // recorded hash check out again.
            var existing = session.WatermarkTasks.SingleOrDefault(
                item => item.Folder.Equals(folder, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                ValidateOwnership(session, existing, username);
                await VerifyHashesAsync(existing.SourceHashes, token);
                progress("复用同一账号、同一编辑结果的去水印任务，继续原记录。");
                return existing;
            }
            if (session.WatermarkTasks.Count >= 100)
            {
                throw new IOException("此工作流已保留 100 份去水印历史，请保留当前记录并新建工作流。");
            }
            // Hashes of the composed document's media are merged with those of the flattened
            // input. The input's value wins when both list the same path.
            var hashes = await HashesAsync(document, token);
            var input = await StandaloneTimelineInput.PrepareAsync(document, progress, token);
            ValidateFlat(input);
            foreach (var pair in await HashesAsync(input, token))
            {
                hashes[pair.Key] = pair.Value;
            }
            // Preparation can take long, so the fingerprint is recomputed. If the edit changed
            // meanwhile, the run aborts, and the prepared video is left on disk.
            if (BaseFingerprint(session) != fingerprint)
            {
                throw new IOException("准备期间编辑内容已改变，已准备视频保留，请重新打开去水印。");
            }
            await VerifyHashesAsync(hashes, token);
            var task = new V4WatermarkTask
            {
                Folder = folder,
                Input = input.Clone(),
                BaseFingerprint = fingerprint,
                Username = username,
                SourceHashes = hashes
            };
            task.Validate();
            var receiptPath = Path.Combine(folder, "制作任务.json");
            // An existing receipt is kept, so fields such as job state and output later recorded
            // in it are not overwritten. A new receipt names the flattened input as both source
            // and original source.
            if (!File.Exists(receiptPath))
            {
                var source = input.Project.Clips.Single().Source;
                var options = new WatermarkRemovalOptions
                {
                    Username = username,
                    SourcePath = source,
                    SourceHash = hashes[source],
                    OriginalSourcePath = source,
                    OriginalSourceHash = hashes[source],
                    SourceInfo = input.Project.Clips.Single().Info
                };
                await JsonStore.SaveAsync(receiptPath, new UtilityRequest
                {
                    Entry = "watermarkremove",
                    Document = input.Clone(),
                    Options = JsonSerializer.Serialize(options, JsonStore.Options)
                }, token);
            }
            RequireAccount(username);
            session.WatermarkTasks.Add(task);
            // Saved with CancellationToken.None so the added task is persisted. Cancellation is
            // honoured only afterwards, and then the caller never receives a task that the session
            // does hold.
            await session.SaveAsync(CancellationToken.None);
            token.ThrowIfCancellationRequested();
            return task;
        }
        finally
        {
            PreparationGate.Release();
        }
    }

    internal static async Task<CompositionDocument> TaskInputAsync(
        V4Session session, V4WatermarkTask task, string username, CancellationToken token)
    {
        ValidateOwnership(session, task, username);
        // Every file of the stored input must rehash to exactly the value recorded at preparation.
        // A path missing from the record also fails.
        foreach (var (path, hash) in await HashesAsync(task.Input, token))
        {
            if (!task.SourceHashes.TryGetValue(path, out var original) || original != hash)
            {
                throw new IOException("历史去水印的独立输入已变化，请恢复原输入文件。");
            }
        }
        // Returns a clone so callers cannot alter the stored input.
        return task.Input.Clone();
    }

    private static async Task ValidateReceiptAsync(V4WatermarkTask task, CompositionDocument result,
        CancellationToken token)
    {
        var path = Path.Combine(task.Folder, "制作任务.json");
        // A missing receipt, or one larger than 20,000,000 bytes, is rejected before it is read.
        if (!File.Exists(path) || new FileInfo(path).Length > 20_000_000L)
        {
            throw new IOException("去水印任务的服务记录缺失，结果尚未应用。");
        }
        var request = JsonSerializer.Deserialize<UtilityRequest>(
            await File.ReadAllTextAsync(path, token), JsonStore.Options)
            ?? throw new IOException("去水印任务记录为空。");
        var options = JsonSerializer.Deserialize<WatermarkRemovalOptions>(request.Options, JsonStore.Options)
            ?? throw new IOException("去水印处理记录为空。");
        var output = result.Project.Clips.Single().Source;
        var input = task.Input.Project.Clips.Single().Source;
        // The receipt must be the watermarkremove entry for the same user, with a succeeded job
        // whose result is available. Its output path must equal the result clip's source, and the
        // output file must still hash to the recorded value.
        if (request.Entry != "watermarkremove" || options.Username != task.Username ||
            options.Job is not { State: "succeeded", ResultAvailable: true } ||
            !V4RoleVoices.IsHash(options.OutputHash) ||
            !Path.GetFullPath(options.OutputPath).Equals(Path.GetFullPath(output), StringComparison.OrdinalIgnoreCase) ||
            await ProjectTransport.HashAsync(output, token) != options.OutputHash)
        {
            throw new IOException("去水印结果与同账号已完成任务不一致，尚未应用。");
        }
        // Empty original fields fall back to the source fields.
        var originSource = options.OriginalSourcePath.Length > 0 ? options.OriginalSourcePath : options.SourcePath;
        var originHash = options.OriginalSourceHash.Length > 0 ? options.OriginalSourceHash : options.SourceHash;
        if (!Path.GetFullPath(originSource).Equals(Path.GetFullPath(input), StringComparison.OrdinalIgnoreCase) ||
            await ProjectTransport.HashAsync(input, token) != originHash)
        {
            throw new IOException("去水印服务处理的输入与当前历史任务不一致。");
        }
        // The service's normalized input must have a recorded spec whose path matches SourcePath
        // and which still probes and hashes unchanged. The job is then checked against that spec.
        var normalized = options.SourceInfo ?? throw new IOException("去水印服务输入规格缺失，尚未应用。");
        if (!V4RoleVoices.IsHash(options.SourceHash) || !Path.GetFullPath(normalized.Path).Equals(
                Path.GetFullPath(options.SourcePath), StringComparison.OrdinalIgnoreCase) ||
            await new Transcoder().ProbeAsync(normalized.Path, token) != normalized ||
            await ProjectTransport.HashAsync(normalized.Path, token) != options.SourceHash)
        {
            throw new IOException("去水印服务的规范输入已经变化，尚未应用。");
        }
        WatermarkRemovalProduction.ValidateJobInput(options.Job, normalized, options.SourceHash);
    }

    internal static async Task<bool> AcceptAsync(
        V4Session session, V4WatermarkTask task, CompositionDocument result, string username,
        CancellationToken token)
    {
        ValidateOwnership(session, task, username);
        ValidateFlat(result);
        // Rechecks the task input's hashes. The returned clone is not needed here.
        await TaskInputAsync(session, task, username, token);
        await ValidateReceiptAsync(task, result, token);
        var output = result.Project.Clips.Single().Info;
        var source = task.Input.Project.Clips.Single().Info;
        if (await new Transcoder().ProbeAsync(output.Path, token) != output)
        {
            throw new IOException("去水印返回的视频已变化，未应用。");
        }
        WatermarkRemovalProduction.ValidateResult(source, output);
        // Track counts must match, and so must each audio stream's channels, layout and sample
        // rate, compared in stream order.
        if (source.AudioTracks != output.AudioTracks ||
            await AudioShapeAsync(source.Path, token) != await AudioShapeAsync(output.Path, token))
        {
            throw new IOException("去水印结果的原声音或声道未完整保留，未应用。");
        }
        // The result's file hashes are added to a copy of the task's hashes, so the task record
        // itself is untouched.
        var hashes = new Dictionary<string, string>(task.SourceHashes, StringComparer.OrdinalIgnoreCase);
        foreach (var pair in await HashesAsync(result, token))
        {
            hashes[pair.Key] = pair.Value;
        }
        var state = new V4WatermarkState
        {
            Result = result.Clone(),
            BaseFingerprint = task.BaseFingerprint,
            Username = username,
            SourceHashes = hashes,
            TaskFolder = task.Folder
        };
        state.Validate();
        task.Result = state;
        // The result is stored both on the given task and on the record held by the session,
        // because the two need not be the same object.
        var saved = session.WatermarkTasks.SingleOrDefault(
            item => item.Folder.Equals(task.Folder, StringComparison.OrdinalIgnoreCase))
            ?? throw new IOException("此去水印任务未保存在当前工作流中，不能应用。");
        saved.Result = state;
        // The result is applied only if the task still matches the current edit and
        // re-verification passes. An IOException downgrades it to stored but not applied, while
        // other exceptions propagate. The return value tells which happened.
        var current = IsCurrent(session, task, username);
        if (current)
        {
            try
            {
                await VerifyCurrentAsync(session, token);
            }
            catch (IOException)
            {
                current = false;
            }
        }
        RequireAccount(username);
        if (current)
        {
            session.Watermark = state;
            // Any earlier export no longer matches the new video.
            session.InvalidateExport();
        }
        await session.SaveAsync(CancellationToken.None);
        return current;
    }

    internal static async Task<CompositionDocument> ExportDocumentAsync(
        V4Session session, CancellationToken token, string? username = null)
    {
        // BaseDocument runs first, so an unready session throws before any disk checks.
        var document = BaseDocument(session);
        await VerifyCurrentAsync(session, token);
        // Without a usable result, the plain composed document is exported.
        if (session.Watermark == null || HasStaleResult(session, username))
        {
            return document;
        }
        session.Watermark.Validate();
        // The result's recorded files are rehashed before it is handed out as a clone.
        await VerifyHashesAsync(session.Watermark.SourceHashes, token);
        return session.Watermark.Result.Clone();
    }

    private static async Task<string> AudioShapeAsync(string path, CancellationToken token)
    {
        // ffprobe lists only audio streams with channels, channel_layout and sample_rate. The
        // streams array is re-serialized into a string that serves as a comparable shape key.
        using var json = JsonDocument.Parse(await ProcessRunner.RunAsync(
            ProcessRunner.Locate("ffprobe"),
            ["-v", "error", "-select_streams", "a", "-show_entries",
                "stream=channels,channel_layout,sample_rate", "-of", "json", path],
            null, token));
        return JsonSerializer.Serialize(json.RootElement.GetProperty("streams"));
    }
}
