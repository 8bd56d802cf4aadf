/*
 * Produces dubbing audio with ffmpeg and assembles it into a replacement composition. Each
 * sentence's speech or recording is rendered and post-processed into WAV files named after a hash
 * of their inputs, so an unchanged sentence reuses its files. Layout checks that every sentence is
 * current and places them in order, and BuildReplacementAsync clones the original composition,
 * mutes or lowers its audio, and adds voice, quote, label, music and effect tracks.
 * ExtractOriginalAsync mixes the original's audible clips into one mono file used for quotes and,
 * through RecognitionAudioAsync, as speech recognition input. The shared DubbingProject is saved
 * at several steps, and GenerateSentenceAsync must have succeeded for each sentence before Layout
 * accepts the project.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

internal static class DubbingProduction
{
    /// <summary>
    /// Formats with the invariant culture, up to eight decimals and no trailing zeros, so ffmpeg
    /// arguments always use a dot separator; for example 1.5 gives "1.5" and 2.0 gives "2".
    /// </summary>
    private static string N(double value) => value.ToString("0.########", CultureInfo.InvariantCulture);

    /// <summary>
    /// The JSON round trip deep-copies the project options, so applying a sentence's voice override
    /// does not alter the shared project options; the merged copy is validated before use.
    /// </summary>
    internal static DubbingOptions OptionsFor(DubbingProject project, DubbingSentence sentence)
    {
        DubbingOptions options = System.Text.Json.JsonSerializer.Deserialize<DubbingOptions>(
            System.Text.Json.JsonSerializer.Serialize(project.Options, JsonStore.Options), JsonStore.Options)!;
        options.Voice = sentence.VoiceOverride ?? options.Voice;
        options.Validate();
        return options;
    }

    /// <summary>
    /// Hashes exactly the inputs that decide the raw audio: text, revision, recording path and
    /// stamp, plus model, voice and speed from the merged options. Denoise and reverb are excluded
    /// because they only affect the processed file, which GenerateSentenceAsync keys separately.
    /// </summary>
    internal static string Fingerprint(DubbingProject project, DubbingSentence sentence)
    {
        DubbingOptions options = OptionsFor(project, sentence);
        return DubbingProject.Hash(System.Text.Json.JsonSerializer.Serialize(new
        {
            sentence.Text,
            sentence.Revision,
            sentence.Recording,
            sentence.RecordingStamp,
            options.Model,
            options.Voice,
            options.Speed
        }));
    }

    /// <summary>
    /// Works in two cached stages: raw audio keyed by the fingerprint, then processed audio keyed
    /// by the fingerprint plus the denoise and reverb flags. A stage is skipped when its file
    /// already exists, so toggling reverb re-runs only the filtering and never resubmits speech.
    /// </summary>
    internal static async Task GenerateSentenceAsync(DubbingProject project, DubbingSentence sentence, IDubbingSpeech speech, CancellationToken token)
    {
        project.Validate();
        if (string.IsNullOrWhiteSpace(sentence.Text))
            throw new ArgumentException("请填写配音文字。");
        string hash = Fingerprint(project, sentence);
        DubbingOptions options = OptionsFor(project, sentence);
        // The first twelve characters of the fingerprint go into the file name, so changing any
        // hashed input produces a new path instead of reusing an older file.
        string raw = Path.Combine(project.Folder, "句_" + sentence.Id.ToString("N") + "_" + hash[..12] + ".wav");
        if (!File.Exists(raw))
        {
            // A matching fingerprint still in the unconfirmed state means an earlier submission
            // for these exact inputs was recorded but never produced its file; stopping here
            // prevents a second automatic, possibly billed, submission.
            if (sentence.Fingerprint == hash && sentence.State == "提交未确认")
                throw new IOException("该句上次提交结果未确认。请在服务平台核对计费，再点击单句重新生成；软件不会自动重复提交。");
            // Account setup runs only for synthesis through the concrete DubbingSpeech; recordings
            // and other IDubbingSpeech implementations skip it, and the voice's Official flag
            // selects the service.
            if (sentence.Recording.Length == 0 && speech is DubbingSpeech)
                AiAccountSetup.Ensure(options.Voice.Official ? AiService.MiniMax : AiService.Tornerex, token);
            // The unconfirmed state and raw path are saved before any audio work, so a crash or
            // failure after submission leaves exactly the record the check above looks for.
            sentence.Fingerprint = hash;
            sentence.State = "提交未确认";
            sentence.RawFile = raw;
            await project.SaveAsync();
            if (sentence.Recording.Length > 0)
            {
                // The recording is probed again and must still match the stamp captured at import
                // and contain audio; speed is then applied locally with atempo rather than by a
                // speech service.
                VideoInfo recording = await new Transcoder().ProbeAsync(sentence.Recording, token);
                if (recording.Stamp != sentence.RecordingStamp || recording.AudioTracks == 0)
                    throw new IOException("录音发生变化或没有声音，请重新导入录音。");
                await FilterAsync(sentence.Recording, raw, "atempo=" + N(project.Options.Speed), token);
            }
            else
                try
                {
                    await speech.SpeakAsync(options, sentence.Text, raw, token);
                }
                catch (BudgetNotSubmittedException)
                {
                    sentence.State = "未生成";
                    await project.SaveAsync();
                    throw;
                }
        }
        string processedHash = DubbingProject.Hash(hash + "|" + project.Options.Denoise + "|" + project.Options.Reverb);
        string processed = Path.Combine(project.Folder, "配音_" + sentence.Id.ToString("N") + "_" + processedHash[..12] + ".wav");
        if (!File.Exists(processed))
        {
            // Trims leading silence, reverses, trims again (which removes the original trailing
            // silence) and reverses back; a stretch counts as silence below -50 dB.
            string filter = "silenceremove=start_periods=1:start_duration=0.02:start_threshold=-50dB,areverse,silenceremove=start_periods=1:start_duration=0.02:start_threshold=-50dB,areverse";
            if (project.Options.Denoise) filter += ",afftdn=nr=6:nf=-50";
            if (project.Options.Reverb) filter += ",aecho=0.8:0.9:35|55:0.06|0.04";
            // Loudness normalization comes after denoise and reverb so their effect is included in
            // the measurement, and resampling to 48 kHz follows because loudnorm can change the
            // sample rate.
            filter += ",loudnorm=I=-16:TP=-2:LRA=7,aresample=48000";
            await FilterAsync(raw, processed, filter, token);
        }
        // Duration is read from the processed file because silence trimming shortens it relative
        // to the raw audio.
        VideoInfo info = await new Transcoder().ProbeAsync(processed, token);
        sentence.RawFile = raw;
        sentence.Fingerprint = hash;
        sentence.AudioFile = processed;
        sentence.Duration = info.Duration;
        sentence.GeneratedText = sentence.Text;
        sentence.State = "已生成";
        await project.SaveAsync();
    }

    /// <summary>
    /// Rejects the whole layout if any sentence is stale: not generated, text edited since
    /// generation, fingerprint outdated, file missing, or duration not finite or under 34 ms.
    /// Sentences are placed in list order, PlaceAfterQuotes may push a start later, and the pause
    /// follows each one. Example with no quote shift: durations 2.0 and 3.0 with pause 0.5 give
    /// starts 0 and 2.5.
    /// </summary>
    internal static void Layout(DubbingProject project)
    {
        project.Validate();
        double at = 0;
        foreach (DubbingSentence sentence in project.Sentences)
        {
            if (sentence.State != "已生成"
                || sentence.GeneratedText != sentence.Text
                || sentence.Fingerprint != Fingerprint(project, sentence)
                || !File.Exists(sentence.AudioFile)
                || !double.IsFinite(sentence.Duration)
                || sentence.Duration < .034)
                throw new IOException("请先生成当前文字和声音设置下的每句配音。");
            at = DubbingPreflight.PlaceAfterQuotes(project, at, sentence.Duration);
            sentence.At = at;
            at += sentence.Duration + project.Options.Pause;
        }
        // Checked after the loop because an empty list simply skips it and leaves the position at
        // zero.
        if (project.Sentences.Count == 0)
            throw new ArgumentException("请先填写配音文案。");
        // Removes the pause added after the last sentence; in the example above the loop ends at
        // 6.0 and the output ends at 5.5, with 1 ms tolerance against the original duration.
        double outputEnd = at - project.Options.Pause;
        if (outputEnd > project.Original.Duration + .001)
            throw new ArgumentException($"配音需 {outputEnd:0.##} 秒，画面只有 {project.Original.Duration:0.##} 秒。请缩短文案、提高语速或延长画面；不会截掉配音。");
    }

    /// <summary>
    /// Renders to a temporary file, probes it so unreadable output fails, then replaces the target,
    /// so the output path only ever receives a completed file. Only the first audio stream is used
    /// and the result is 48 kHz stereo 16-bit PCM. With loop the input repeats indefinitely, so
    /// callers pair it with seconds to end the output.
    /// </summary>
    internal static async Task FilterAsync(string input, string output, string filter, CancellationToken token,
        double? seconds = null, bool loop = false)
    {
        string temp = output + ".partial.wav";
        List<string> args = ["-v", "error", "-y", "-nostdin"];
        if (loop) args.AddRange(["-stream_loop", "-1"]);
        args.AddRange(["-i", input, "-map", "0:a:0", "-af", filter]);
        if (seconds is not null) args.AddRange(["-t", N(seconds.Value)]);
        args.AddRange(["-ar", "48000", "-ac", "2", "-c:a", "pcm_s16le", temp]);
        try
        {
            await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, args, token: token);
            await new Transcoder().ProbeAsync(temp, token);
            // Checked before the move so a cancelled run does not publish its output; the finally
            // block removes the temporary file whenever the move did not happen.
            token.ThrowIfCancellationRequested();
            File.Move(temp, output, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Caches the mix under a hash of the serialized composition, so any edit to the original
    /// yields a new file. Audible clips are cut into segments as mono 16 kHz pieces, mixed in
    /// groups of 40 inputs, and the groups are then mixed and limited into one file. All
    /// intermediate files live in a unique working folder deleted at the end.
    /// </summary>
    internal static async Task ExtractOriginalAsync(DubbingProject project, CancellationToken token)
    {
        project.Validate();
        string path = Path.Combine(project.Folder, "原音轨_" + DubbingProject.Hash(System.Text.Json.JsonSerializer.Serialize(project.Original, JsonStore.Options))[..12] + ".wav");
        if (File.Exists(path)) { project.OriginalAudio = path; return; }
        // A clip qualifies only if its track and the clip are unmuted, it has audio, and the
        // product of track and clip volume is positive.
        var sources = project.Original.Tracks.Where(t => !t.Muted)
            .SelectMany(t => t.Clips.Where(c => !c.Muted && c.Info.AudioTracks > 0 && t.Volume * c.Volume > 0).Select(c => (Track: t, Clip: c))).ToArray();
        string working = Path.Combine(project.Folder, ".音频提取_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(working);
        List<(string File, double At, double Gain)> parts = [];
        try
        {
            foreach (var item in sources)
            {
                CompositionTrack track = item.Track; CompositionClip clip = item.Clip;
                FileInfo file = new(clip.Source);
                // Size and modification time must equal the values recorded at import; otherwise
                // cut points could refer to different content.
                if (!file.Exists || file.Length != clip.Info.Bytes || file.LastWriteTimeUtc.Ticks != clip.Info.ModifiedTicks)
                    throw new IOException("原素材发生变化，请重新导入。");
                // Forward clips are one segment; reversed clips are cut into 2 s pieces taken from
                // the end backwards and each piece is reversed. Example: Start 10, End 16,
                // Duration 6 gives sources 14, 12 and 10 placed at offsets 0, 2 and 4. The 1 ms
                // margin avoids a sliver piece from rounding.
                double step = clip.Reversed ? 2 : clip.Duration;
                for (double at = 0; at < clip.Duration - .001; at += step)
                {
                    double length = Math.Min(step, clip.Duration - at);
                    double source = clip.Reversed ? clip.End - at - length : clip.Start + at;
                    string name = "source-" + parts.Count + ".wav";
                    // Within a piece t restarts at zero, so the offset is added back to get clip
                    // time; fade-in gain is (t+offset)/FadeIn capped at 1, fade-out is the
                    // remaining time over FadeOut clamped to 0..1, evaluated per frame. Example:
                    // FadeIn 1, offset 0, t 0.5 gives 0.5.
                    string fade = clip.FadeIn > 0 || clip.FadeOut > 0
                        ? $",volume='min(1,{(clip.FadeIn > 0 ? "(t+" + N(at) + ")/" + N(clip.FadeIn) : "1")})*min(1,{(clip.FadeOut > 0 ? $"max(0,({N(clip.Duration)}-t-{N(at)})/{N(clip.FadeOut)})" : "1")})':eval=frame"
                        : "";
                    await ProcessRunner.RunAsync(new Transcoder().Ffmpeg,
                        ["-v", "error", "-y", "-ss", N(source), "-t", N(length), "-i", clip.Source, "-map", "0:a:0", "-af",
                        "aresample=16000,aformat=channel_layouts=mono" + (clip.Reversed ? ",areverse" : "") + fade, "-c:a", "pcm_s16le", Path.Combine(working, name)],
                        workingDirectory: working, token: token);
                    parts.Add((name, clip.At + at, track.Volume * clip.Volume));
                }
            }
            if (parts.Count == 0)
                throw new IOException("项目没有可识别或引用的声音，可直接粘贴文案生成新配音。");
            List<string> groupFiles = [];
            // Groups of 40 keep the number of inputs per ffmpeg command bounded, however many
            // segments the composition produces.
            foreach (var part in parts.Chunk(40))
            {
                List<string> args = ["-v", "error", "-y", "-filter_complex_threads", "2"];
                List<string> filters = [];
                for (int index = 0; index < part.Length; index++)
                {
                    args.AddRange(["-i", part[index].File]);
                    // adelay takes milliseconds, so a start at 2.3456 s becomes 2346; all=1 delays
                    // every channel.
                    filters.Add($"[{index}:a]volume={N(part[index].Gain)},adelay={Math.Round(part[index].At * 1000)}:all=1[s{index}]");
                }
                // normalize=0 keeps each input at its own gain instead of dividing by the input
                // count, and apad followed by atrim makes every group exactly the original
                // duration.
                filters.Add(string.Concat(Enumerable.Range(0, part.Length).Select(i => $"[s{i}]")) +
                    $"amix=inputs={part.Length}:normalize=0:duration=longest,apad,atrim=duration={N(project.Original.Duration)}[out]");
                string group = "group-" + groupFiles.Count + ".wav";
                string graph = "group-" + groupFiles.Count + ".txt";
                // The graph is written to a file and passed with the "-/" option prefix, which
                // makes ffmpeg read the option value from that file and keeps long graphs off the
                // command line.
                await File.WriteAllTextAsync(Path.Combine(working, graph), string.Join(';', filters), token);
                args.AddRange(["-/filter_complex", graph, "-map", "[out]", "-ar", "16000", "-ac", "1", "-c:a", "pcm_s16le", group]);
                await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, args, workingDirectory: working, token: token);
                groupFiles.Add(group);
            }
            List<string> mixArgs = ["-v", "error", "-y"];
            foreach (string group in groupFiles) mixArgs.AddRange(["-i", group]);
            // Groups are summed without normalization, so the limiter caps peaks at 0.95 that
            // overlapping groups could push past full scale.
            string mix = string.Concat(Enumerable.Range(0, groupFiles.Count).Select(i => $"[{i}:a]")) +
                $"amix=inputs={groupFiles.Count}:normalize=0:duration=longest,alimiter=limit=0.95:level=0:latency=1[out]";
            string mixFile = Path.Combine(working, "mix.txt");
            await File.WriteAllTextAsync(mixFile, mix, token);
            string result = Path.Combine(working, "result.wav");
            mixArgs.AddRange(["-/filter_complex", mixFile, "-map", "[out]", "-ar", "16000", "-ac", "1", "-c:a", "pcm_s16le", result]);
            await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, mixArgs, workingDirectory: working, token: token);
            token.ThrowIfCancellationRequested();
            File.Move(result, path);
            project.OriginalAudio = path;
            await project.SaveAsync();
        }
        finally
        {
            if (Directory.Exists(working)) Directory.Delete(working, true);
        }
    }

    internal static async Task<string> RecognitionAudioAsync(DubbingProject project, CancellationToken token)
    {
        DubbingProject source = project;
        // Background-role tracks are muted on a clone so music stays out of recognition input; if
        // that leaves nothing audible, the other non-dubbing tracks and their clips with audio are
        // unmuted instead.
        if (project.Original.Tracks.Any(t => t.AudioRole == "background"))
        {
            CompositionProject silent = project.Original.Clone();
            foreach (CompositionTrack track in silent.Tracks.Where(t => t.AudioRole == "background")) track.Muted = true;
            if (!silent.Tracks.Any(t => !t.Muted && t.Volume > 0 && t.Clips.Any(c => !c.Muted && c.Volume > 0 && c.Info.AudioTracks > 0)))
                foreach (CompositionTrack track in silent.Tracks.Where(t => t.AudioRole != "background" && !silent.DubbingTracks.Contains(t.Id)))
                {
                    track.Muted = false;
                    for (int index = 0; index < track.Clips.Count; index++)
                        if (track.Clips[index].Info.AudioTracks > 0) track.Clips[index] = track.Clips[index] with { Muted = false };
                }
            // The temporary project shares the folder, so its extraction is cached there under its
            // own composition hash.
            source = new DubbingProject { Original = silent, Folder = project.Folder };
        }
        await ExtractOriginalAsync(source, token);
        string output = Path.Combine(project.Folder, "识别输入.mp3");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg,
            ["-v", "error", "-y", "-i", source.OriginalAudio, "-ar", "16000", "-ac", "1", "-c:a", "libmp3lame", "-b:a", "32k", output], token: token);
        return output;
    }

    /// <summary>
    /// Accepts only a finite range of 10 to 300 seconds that starts at or after zero and ends
    /// within the source plus 1 ms; the sample is denoised and saved under a unique name as 16 kHz
    /// mono PCM.
    /// </summary>
    internal static async Task<string> CloneSampleAsync(string source, double from, double duration, string folder, CancellationToken token)
    {
        var info = await new Transcoder().ProbeAsync(source, token);
        if (info.AudioTracks < 1 || !double.IsFinite(from) || !double.IsFinite(duration) || from < 0 || duration is < 10 or > 300
            || from + duration > info.Duration + .001)
            throw new ArgumentException("请选择有清晰单人讲话的10秒至5分钟片段。");
        Directory.CreateDirectory(folder);
        string output = Path.Combine(folder, "克隆样本_" + Guid.NewGuid().ToString("N") + ".wav");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg,
            ["-v", "error", "-y", "-ss", N(from), "-t", N(duration), "-i", source, "-map", "0:a:0",
             "-af", "afftdn=nr=6:nf=-50", "-ar", "16000", "-ac", "1", "-c:a", "pcm_s16le", output], token: token);
        return output;
    }

    internal static async Task<string> BuiltInMusicAsync(string folder, CancellationToken token)
    {
        string output = Path.Combine(folder, "本地合成轻音乐.wav");
        if (File.Exists(output)) return output;
        // The first tone changes every 4 s over a 16 s cycle, two fixed tones are added, and the
        // sum is modulated between 0.5 and 1.0 of its level with a 4 s period.
        string expression = "0.11*(sin(2*PI*if(lt(mod(t,16),4),261.63,if(lt(mod(t,16),8),220,if(lt(mod(t,16),12),174.61,196)))*t)+0.5*sin(2*PI*329.63*t)+0.3*sin(2*PI*392*t))*(0.75+0.25*sin(2*PI*t/4))";
        // Commas in the expression are escaped because an unescaped comma would end the filter
        // argument; the output is 16 s with 0.2 s fades so loop seams meet at silence.
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg,
            ["-v", "error", "-y", "-f", "lavfi", "-i", "aevalsrc=" + expression.Replace(",", "\\,") + ":s=48000:d=16",
             "-af", "afade=t=in:d=0.2,afade=t=out:st=15.8:d=0.2", "-c:a", "pcm_s16le", output], token: token);
        return output;
    }

    /// <summary>
    /// Calls Layout first, so it fails before any rendering if a sentence is stale or the dub is
    /// longer than the picture. Tracks listed as dubbing tracks are removed before new ones are
    /// added, so rebuilding does not stack copies. With PreserveBackground, background tracks keep
    /// at most 0.15 volume; every other track and all its clips are muted.
    /// </summary>
    internal static async Task<CompositionProject> BuildReplacementAsync(DubbingProject project, string labelImage, CancellationToken token)
    {
        Layout(project);
        CompositionProject result = project.Original.Clone();
        result.Engaged = true;
        result.Tracks.RemoveAll(t => result.DubbingTracks.Contains(t.Id));
        result.DubbingTracks.Clear();
        foreach (CompositionTrack track in result.Tracks)
        {
            if (track.AudioRole == "background" && project.Options.PreserveBackground) track.Volume = Math.Min(track.Volume, .15);
            else
            {
                track.Muted = true;
                for (int index = 0; index < track.Clips.Count; index++) track.Clips[index] = track.Clips[index] with { Muted = true };
            }
        }
        CompositionTrack AddDubbingTrack(string name, bool audio)
        {
            var track = new CompositionTrack { Name = name, AudioOnly = audio };
            // Audio tracks are appended while the label track is inserted first; each id is
            // registered so the next rebuild removes it.
            if (audio) result.Tracks.Add(track); else result.Tracks.Insert(0, track);
            result.DubbingTracks.Add(track.Id);
            return track;
        }

        CompositionTrack voice = AddDubbingTrack("配音", true);
        foreach (DubbingSentence sentence in project.Sentences)
        {
            VideoInfo info = await new Transcoder().ProbeAsync(sentence.AudioFile, token);
            voice.Clips.Add(new CompositionClip(sentence.Id, info.Path, info, sentence.At, 0, info.Duration, Volume: 0.8));
        }
        if (project.Quotes.Count > 0)
        {
            await ExtractOriginalAsync(project, token);
            CompositionTrack quoteTrack = AddDubbingTrack("引用原声", true);
            CompositionTrack labels = AddDubbingTrack("引用标注", false);
            var image = await new Transcoder().ProbeAsync(labelImage, token);
            foreach (DubbingQuote quote in project.Quotes)
            {
                // Quote files are named from start and end only and are re-rendered on each build;
                // the clip is limited to the shorter of the rendered and quoted durations.
                string clip = Path.Combine(project.Folder, "引用_" + DubbingProject.Hash(N(quote.At) + "|" + N(quote.End))[..12] + ".wav");
                await ProcessRunner.RunAsync(new Transcoder().Ffmpeg,
                    ["-v", "error", "-y", "-ss", N(quote.At), "-t", N(quote.Duration), "-i", project.OriginalAudio,
                     "-af", "loudnorm=I=-16:TP=-2:LRA=7", "-ar", "48000", "-c:a", "pcm_s16le", clip], token: token);
                var info = await new Transcoder().ProbeAsync(clip, token);
                quoteTrack.Clips.Add(new CompositionClip(Guid.NewGuid(), clip, info, quote.At, 0, Math.Min(info.Duration, quote.Duration), Volume: 0.8));
                labels.Clips.Add(new CompositionClip(Guid.NewGuid(), image.Path, image, quote.At, 0, quote.Duration, Volume: 1));
            }
        }
        // The built-in music takes precedence over a chosen file when both are set.
        string? music = project.Options.BuiltInBgm ? await BuiltInMusicAsync(project.Folder, token) : project.Options.Bgm;
        if (!string.IsNullOrWhiteSpace(music))
        {
            if (project.Original.Clips.Any(c => string.Equals(c.Source, music, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("BGM请选择另一份音乐，不能直接使用原素材。");
            string path = Path.Combine(project.Folder, "背景音乐_" + Guid.NewGuid().ToString("N") + ".wav");
            // The music loops and is cut to the picture length, with the fade-out ending at the
            // end, starting no earlier than zero. Volume is 0.8 scaled by the dB setting: 20 dB
            // gives 0.8 × 0.1 = 0.08.
            await FilterAsync(music, path, "loudnorm=I=-16:TP=-2:LRA=7,afade=t=in:d=0.3,afade=t=out:st=" + N(Math.Max(0, project.Original.Duration - .5)) + ":d=0.5", token, project.Original.Duration, true);
            var info = await new Transcoder().ProbeAsync(path, token);
            AddDubbingTrack("背景音乐", true).Clips.Add(new CompositionClip(Guid.NewGuid(), path, info, 0, 0, Math.Min(info.Duration, project.Original.Duration),
                Volume: 0.8 * Math.Pow(10, -project.Options.BgmBelowDb / 20)));
        }
        string? effect = project.Options.Effect;
        if (project.Options.BuiltInEffect)
        {
            effect = Path.Combine(project.Folder, "提示音.wav");
            // Regenerates the 0.2 s tone at a fixed path on every build, overwriting the previous
            // file.
            await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-y", "-f", "lavfi", "-i", "sine=frequency=1046:sample_rate=48000:duration=0.2", "-af", "afade=t=out:st=0.02:d=0.18,loudnorm=I=-16:TP=-2:LRA=7", "-ar", "48000", "-c:a", "pcm_s16le", effect], token: token);
        }
        if (!string.IsNullOrWhiteSpace(effect))
        {
            string path = Path.Combine(project.Folder, "音效_" + Guid.NewGuid().ToString("N") + ".wav");
            await FilterAsync(effect, path, "loudnorm=I=-16:TP=-2:LRA=7", token);
            var info = await new Transcoder().ProbeAsync(path, token);
            CompositionTrack track = AddDubbingTrack("音效", true);
            double nextAt = 0;
            // Only sentences at indices 0, 3, 6 and so on get the effect, skipped when it would
            // overlap the previous effect or run past the picture's end.
            foreach (DubbingSentence sentence in project.Sentences.Where((_, index) => index % 3 == 0))
            {
                if (sentence.At < nextAt || sentence.At + info.Duration > project.Original.Duration) continue;
                track.Clips.Add(new CompositionClip(Guid.NewGuid(), path, info, sentence.At, 0, info.Duration,
                    Volume: .05));
                nextAt = sentence.At + info.Duration;
            }
        }
        // Caption events are cleared and cues rebuilt from the laid-out sentences before bindings
        // are resolved and the result is validated.
        result.Captions.Events.Clear();
        result.Captions.Cues = WorkflowProduction.FromSentences(result, project.Sentences);
        CaptionBindings.Resolve(result);
        result.DubbingTask = project.FileName;
        result.Validate(false);
        await project.SaveAsync();
        return result;
    }
}
