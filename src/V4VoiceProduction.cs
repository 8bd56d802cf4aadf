/*
 * Replaces a video's voice with one chosen voice, or hands the session to role-voice generation
 * when that is enabled. The script comes from the session, then from a saved role-voice
 * transcript, then from provider recognition guarded by a persisted pending flag. The script is
 * split into sentences and fingerprinted with the project and voice settings. A matching
 * fingerprint with unchanged source files returns the stored result. Otherwise a dubbing task in a
 * fingerprint-named folder is loaded or created, each sentence is generated, and the result,
 * fingerprint and file hashes are saved on the session. Two watermark classes check that a task
 * and its stored result agree on identity.
 */
namespace VideoWorkbench
{
    internal static class V4VoiceProduction
    {
        internal static async Task<CompositionDocument> RunAsync(
            V4Session session,
            Action<string> progress,
            CancellationToken token,
            IDubbingSpeech? suppliedSpeech = null,
            IDubbingScript? suppliedScript = null
        )
        {
            // Role voices take the whole run, and the supplied script service is not passed on.
            if (session.RoleVoices?.Enabled == true)
                return await V4RoleVoices.GenerateAsync(session, progress, token, suppliedSpeech);
            var document = session.VoiceInput!;
            document.Validate();
            if (document.Project.Duration > 1800) throw new IOException("基础版换声音支持 30 分钟内的视频。");
            // Callers may inject speech and script services; null means the default
            // implementations.
            IDubbingSpeech speech = suppliedSpeech ?? new DubbingSpeech();
            IDubbingScript script = suppliedScript ?? new DubbingScript(null);
            var options = new DubbingOptions
            {
                RequireRewrite = false,
                Model = session.SpeechModel,
                Voice = new DubbingVoice(session.VoiceId, session.VoiceName, session.VoiceOfficial),
                Speed = session.VoiceSpeed,
                Reverb = false,
                Denoise = true,
                PreserveBackground = false,
                Pause = .3
            };
            options.Validate();
            // Each library video is probed again and must equal its stored entry, so changed input
            // files stop the run before any provider work.
            foreach (var video in document.Library)
            {
                if (await new Transcoder().ProbeAsync(video.Path, token) != video)
                    throw new IOException("输入素材已变化，请重新导入视频。");
            }
            string script_ = session.Script.Trim();
            // A role-voice recognition still marked pending blocks the run rather than submitting
            // the same audio again.
            if (script_.Length == 0 && session.RoleVoices != null
                && session.RoleVoices.RecognitionPending)
                throw new IOException(
                    "上次角色识别的提交结果尚未确认，请先在 MiniMax 核对或填写已确认的文案；不会再次提交同一原声识别。");
            // The transcript is saved as the session script, so later runs take the session-script
            // path directly.
            if (script_.Length == 0 && session.RoleVoices != null
                && session.RoleVoices.Transcript.Trim().Length > 0)
            {
                script_ = session.RoleVoices.Transcript.Trim();
                session.Script = script_;
                await session.SaveAsync(token);
                progress("复用已保存的原声识别文案");
            }
            if (script_.Length == 0)
            {
                var transcript = session.Captions;
                if (transcript != null && transcript.RecognitionPending && transcript.RecognitionSource == "original")
                    throw new IOException("上次原声字幕识别的提交结果尚未确认，请核对后继续，或填写已确认文案；不会重复提交同一原声识别。");
            }
            if (script_.Length == 0 && session.RecognitionPending)
                throw new IOException("上次原声识别的提交结果尚未确认。请先在 MiniMax 核对，或直接填写已确认的配音文案；不会自动重复提交识别。");
            // The account check applies only when recognition will actually run through the
            // default script service.
            if (script_.Length == 0 && script is DubbingScript)
                AiAccountSetup.Ensure(AiService.MiniMax, token);
            // Keep the recognition draft's original timing and folder owned by the
            // single v4 session folder. Reused scripts do not create or modify
            // original-recognition state.
            string recognition_audio = "";
            if (script_.Length == 0)
            {
                var recognition_draft = new DubbingProject
                {
                    Original = document.Project.Clone(),
                    Folder = Path.Combine(session.Folder, "原声识别"),
                    Options = options
                };
                progress("正在准备原声识别");
                recognition_audio = await DubbingProduction.RecognitionAudioAsync(recognition_draft, token);
            }
            // Reserve the prepared recognition action before the provider request,
            // so an unconfirmed submission is never repeated automatically.
            if (script_.Length == 0)
            {
                // The flag is persisted before the request. If the run stops mid-request, the next
                // run hits the pending check above instead of resubmitting.
                session.RecognitionPending = true;
                await session.SaveAsync(token);
                try
                {
                    progress("MiniMax 正在识别原文");
                    script_ = (await script.RecognizeAsync(recognition_audio, token)).Trim();
                    // Throwing here leaves the pending flag set, so the next run asks for a typed
                    // script.
                    if (script_.Length == 0) throw new IOException("这次没有识别到可用文字，请填写配音文案后继续；不会自动重复提交识别。");
                    session.Script = script_;
                    session.RecognitionPending = false;
                    await session.SaveAsync(token);
                }
                catch (BudgetNotSubmittedException ex)
                {
                    // A budget refusal means nothing was submitted, so the flag is cleared and the
                    // exception rethrown with its original stack.
                    session.RecognitionPending = false;
                    await session.SaveAsync();
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
                }
            }
            var rows = DubbingProject.Split(script_);
            // Accepts 1 to 150 sentences of at most 1000 characters each.
            if (rows.Count is < 1 or > 150 || rows.Any(row => row.Text.Length > 1000))
            {
                throw new IOException("请将文案分成每段不超过 1000 字、总计不超过 150 段的文字，再开始处理。");
            }
            // Only the project, script, model, voice and speed vary between runs; the other
            // options are fixed above and so are left out of the hash.
            string fingerprint = DubbingProject.Hash(System.Text.Json.JsonSerializer.Serialize(new
            {
                v = 1,
                document.Project,
                Script = script_,
                options.Model,
                options.Voice,
                options.Speed
            }, JsonStore.Options));
            if (session.VoiceResult != null && session.VoiceFingerprint == fingerprint)
            {
                // Every recorded source file must still exist and hash the same before the stored
                // result is reused.
                foreach (var record in session.VoiceSourceHashes)
                {
                    if (!File.Exists(record.Key) || await ProjectTransport.HashAsync(record.Key, token) != record.Value)
                        throw new IOException("已保存的配音素材已变化，请保留原任务并建立新任务。");
                }
                progress("复用已确认的新配音");
                // A clone is returned, so callers cannot change the stored result.
                return session.VoiceResult.Clone();
            }
            if (speech is DubbingSpeech)
                AiAccountSetup.Ensure(options.Voice.Official ? AiService.MiniMax : AiService.Tornerex, token);
            // Identical inputs map to the same folder, so an interrupted task is resumed rather
            // than started over.
            string project_folder = Path.Combine(session.Folder, "配音", fingerprint[..20]);
            string project_file = Path.Combine(project_folder, "配音任务.json");
            DubbingProject project;
            if (File.Exists(project_file))
            {
                project = await DubbingProject.LoadAsync(project_file);
                // An existing task must have the same original project and the same sentence
                // texts, compared joined by newlines.
                if (!project.Original.SameAs(document.Project)
                    || string.Join('\n', project.Sentences.Select(row => row.Text))
                    != string.Join('\n', rows.Select(row => row.Text)))
                    throw new IOException("原配音任务内容与当前设置不一致，请保留任务后重新导入。");
            }
            else
            {
                // The confirmed script is stored as already recognized, so the new
                // task does not start another original-audio recognition.
                project = new DubbingProject
                {
                    Original = document.Project.Clone(),
                    OriginalText = script_,
                    OriginalRecognized = true,
                    Options = options,
                    Sentences = rows,
                    Folder = project_folder
                };
                await project.SaveAsync();
            }
            for (int i = 0; i < project.Sentences.Count; i++)
            {
                // Cancellation is checked between sentences, in order.
                token.ThrowIfCancellationRequested();
                progress($"生成新声音 {i + 1}/{project.Sentences.Count}");
                await DubbingProduction.GenerateSentenceAsync(project, project.Sentences[i], speech, token);
            }
            progress("正在排列配音并保留原画面");
            var composition = await DubbingProduction.BuildReplacementAsync(project, "", token);
            // Captions are copied from the input project onto the new composition.
            composition.Captions = document.Project.Captions.Clone();
            composition.Validate(false);
            var document_result = StudioStorage.Document(composition, document.AspectRatio, library: document.Library);
            // Keys are paths compared case-insensitively; these hashes feed the reuse check above.
            var source_hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var video in document_result.Library)
                source_hashes[video.Path] = await ProjectTransport.HashAsync(video.Path, token);
            session.VoiceResult = document_result.Clone();
            session.VoiceFingerprint = fingerprint;
            session.VoiceSourceHashes = source_hashes;
            // The voice result changed, so any earlier export no longer matches it.
            session.InvalidateExport();
            await session.SaveAsync(token);
            return document_result;
        }
    }

    /// <summary>
    /// A finished watermark result together with the identity it belongs to; Validate checks that
    /// identity and the flat result.
    /// </summary>
    internal sealed class V4WatermarkState
    {
        public CompositionDocument Result { get; set; } = new();
        public string BaseFingerprint { get; set; } = "";
        public string Username { get; set; } = "";
        public Dictionary<string, string> SourceHashes { get; set; } = new();
        public string TaskFolder { get; set; } = "";
        public DateTimeOffset CompletedAt { get; set; } = DateTimeOffset.UtcNow;

        internal void Validate()
        {
            V4Watermark.ValidateIdentity(BaseFingerprint, Username, TaskFolder, SourceHashes);
            V4Watermark.ValidateFlat(Result);
        }
    }
    /// <summary>
    /// A watermark task with its input and optional result. Validate also requires any result to
    /// name the same folder, username and base fingerprint, so a result from another task is
    /// rejected.
    /// </summary>
    internal sealed class V4WatermarkTask
    {
        public string Folder { get; set; } = "";
        public CompositionDocument Input { get; set; } = new();
        public string BaseFingerprint { get; set; } = "";
        public string Username { get; set; } = "";
        public Dictionary<string, string> SourceHashes { get; set; } = new();
        public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
        public V4WatermarkState? Result { get; set; }

        internal void Validate()
        {
            V4Watermark.ValidateIdentity(BaseFingerprint, Username, Folder, SourceHashes);
            V4Watermark.ValidateFlat(Input);
            Result?.Validate();
            if (Result != null && (Result.TaskFolder != Folder
                || Result.Username != Username
                || Result.BaseFingerprint != BaseFingerprint))
                throw new IOException("去水印历史结果与原任务不一致。");
        }
    }
}
