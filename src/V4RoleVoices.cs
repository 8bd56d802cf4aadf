/*
 * Turns an original clip's audio into speaker roles and timed lines, cuts per-role preview clips
 * and voice-clone samples from that audio with ffmpeg, and generates multi-role dubbing from the
 * confirmed roles. Recognition records a pending state on the session before calling the
 * recognizer, so an interrupted or unclear submission is never repeated automatically. The
 * recognizer's reply is parsed into roles and lines, and a reply that cannot be stored fails with
 * its raw JSON kept. Recognition and generation both hold one shared static gate, change the
 * session, and roll it back if saving fails. Intermediate files are checked against stored SHA-256
 * sidecars and probed durations before they are reused.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
namespace VideoWorkbench;
internal static class V4RoleVoices
{
    /// <summary>
    /// A single permit shared by RecognizeAsync and GenerateAsync, so at most one of them runs at a
    /// time across all sessions. The extract methods do not take it.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1);
    /// <summary>
    /// Null fails because null?.Length yields null, which is not 64. Only a 64-character string
    /// made entirely of hex digits, in either case, passes.
    /// </summary>
    internal static bool IsHash(string value) => value?.Length == 64 && value.All(Uri.IsHexDigit);
    /// <summary>
    /// Formats with the invariant culture and at most eight decimals, dropping trailing zeros, so
    /// ffmpeg receives "12.34" rather than "12,34" on comma-decimal locales.
    /// </summary>
    private static string N(double value) => value.ToString("0.########",CultureInfo.InvariantCulture);
    /// <summary>
    /// Compares Unicode scalars after removing every whitespace rune, so "a b" and "ab\n" count as
    /// the same transcript.
    /// </summary>
    internal static bool SameTranscript(string transcript,string joined) =>
        transcript.EnumerateRunes().Where(value=>!Rune.IsWhiteSpace(value))
            .SequenceEqual(joined.EnumerateRunes().Where(value=>!Rune.IsWhiteSpace(value)));

    internal static async Task<V4RoleVoiceState> RecognizeAsync(
        V4Session session,Action<string> progress,CancellationToken token,
        ISpeakerRecognizer? recognizer=null)
    {
        // The wait happens before the try, so a wait cancelled by the token never reaches the
        // Release in the finally block.
        await Gate.WaitAsync(token);try
        {
            session.Validate();
            if (session.RoleVoices is {}existing)
            {
                existing.ValidateForStorage(session.Original.Project.Duration,session.OriginalHash);
                // A stored state that has lines or has been confirmed is returned as a clone
                // without contacting the service, so the caller cannot change the session's copy.
                if (existing.Lines.Count>0 || existing.Confirmed)
                {progress("复用已保存的角色与台词，人工校对和目标音色保持不变");return existing.Clone();}
                // A pending state with no lines means an earlier submission's outcome is unknown,
                // so the method refuses rather than submitting again.
                if (existing.RecognitionPending) throw new IOException("上次角色识别的提交结果尚未确认。请先在 MiniMax 核对，软件不会自动重复提交；可以保留本任务并手动填写角色与台词。");
            }
            // An unresolved caption recognition of the same original audio also blocks a new role
            // recognition.
            if (session.Captions is {RecognitionPending:true,RecognitionSource:"original"})
                throw new IOException("上次原声字幕识别的提交结果尚未确认，请先核对；不会另行提交同一原声的角色识别。");
            if (session.Original.Project.Duration>500)
                throw new IOException("角色声音识别单次支持 500 秒以内的视频。请先剪短，软件不会自动分块后混用角色编号。");
            // The original is verified here and again just before the pending marker is saved, so
            // media that changes while the audio is prepared is caught before any submission.
            await VerifyOriginalAsync(session,token);
            recognizer??=CreateRecognizer(token);
            // The account hash must be 64 hex characters because it is stored in the pending state
            // to identify the account used for the submission.
            if (!IsHash(recognizer.AccountHash)) throw new IOException("角色识别账号校验失败，尚未提交。");
            progress("正在准备原片声音，换人后的画面不影响声音识别");
            var audio=await OriginalAudioAsync(session,true,token);
            var probed=await new Transcoder().ProbeAsync(audio,token);
            // The prepared upload must be non-empty in duration, at most 500 seconds long, and at
            // most 50,000,000 bytes.
            if (probed.Duration<=0 || probed.Duration>500 || new FileInfo(audio).Length>50_000_000)
                throw new IOException("准备的角色识别音频超过 500 秒或 50 MB，请剪短后重试，尚未提交。");
            // The pending state stores the hash of the uploaded audio and the account hash, so an
            // unresolved submission can be matched to what was sent.
            var pending=new V4RoleVoiceState{OriginalHash=session.OriginalHash,Duration=session.Original.Project.Duration,RecognitionPending=true,
                PendingAudioHash=await ProjectTransport.HashAsync(audio,token),PendingAccountHash=recognizer.AccountHash};
            pending.Validate(session.Original.Project.Duration,session.OriginalHash);
            await VerifyOriginalAsync(session,token);
            var beforePending=session.RoleVoices;session.RoleVoices=pending;
            // The pending marker is saved before the request. If that save fails, the previous
            // state is restored and nothing is submitted.
            try{await session.SaveAsync(token);}catch{session.RoleVoices=beforePending;throw;}
            // Budget failures reset the pending marker because nothing was sent. Recognition
            // failures keep the pending marker and store the raw reply. Any other exception leaves
            // the saved pending marker in place.
            try
            {
                progress("MiniMax 正在识别说话人、原文与台词时间");
                var fresh=await recognizer.RecognizeAsync(audio,session.OriginalHash,session.Original.Project.Duration,token);
                fresh.ValidateForStorage(session.Original.Project.Duration,session.OriginalHash);
                // The fresh result takes over the pending hashes, and Enabled and Confirmed are
                // forced to false, so the user must review and confirm before generation.
                fresh.RecognitionPending=false;fresh.PendingAudioHash=pending.PendingAudioHash;fresh.PendingAccountHash=pending.PendingAccountHash;fresh.Enabled=false;fresh.Confirmed=false;
                // This save ignores cancellation so a reply that has already arrived is not lost.
                // If it fails, the session falls back to the pending state, which still blocks
                // resubmission.
                session.RoleVoices=fresh;try{await session.SaveAsync(CancellationToken.None);}catch{session.RoleVoices=pending;throw;}
                progress($"已识别 {fresh.Roles.Count} 个声音、{fresh.Lines.Count} 句台词，请试听并确认角色");
                return fresh.Clone();
            }catch(BudgetNotSubmittedException){pending.RecognitionPending=false;pending.PendingAudioHash="";pending.PendingAccountHash="";session.RoleVoices=pending;await session.SaveAsync(CancellationToken.None);throw;}
            catch(V4RoleRecognitionException failure){pending.RawRecognitionJson=failure.Response;session.RoleVoices=pending;await session.SaveAsync(CancellationToken.None);throw;}
        }
        finally{Gate.Release();}
    }
    /// <summary>
    /// Reads a MiniMax speech_to_text verbose_json reply (sentence timestamps with speaker numbers)
    /// into roles and lines. Speakers become 角色1, 角色2… in order of first appearance, each with the
    /// default voice until the user chooses one. Nothing is dropped, merged or cut: a reply that
    /// cannot be stored as it is fails with the raw reply kept, so it is never requested again.
    /// </summary>
    internal static V4RoleVoiceState ParseRecognition(JsonElement root,string originalHash,double expectedDuration)
    {
        var raw=root.GetRawText();
        // Every parse failure carries the full raw reply, so the caller can store it instead of
        // requesting recognition again.
        V4RoleRecognitionException Fail(string message)=>new(message,raw);
        // A missing or non-numeric time gives NaN, which the finiteness check below rejects.
        static double Seconds(JsonElement item,string name)=>item.TryGetProperty(name,out var value)&&value.ValueKind==JsonValueKind.Number?value.GetDouble():double.NaN;
        static string Speaker(JsonElement item)
        {
            // "speaker" is checked before "speaker_id", and the first one present wins even if it
            // is empty. A number keeps its JSON text (0 becomes "0"), a string is trimmed, and any
            // other kind yields "".
            foreach(var name in new[]{"speaker","speaker_id"})
                if(item.TryGetProperty(name,out var value))
                    return value.ValueKind switch{JsonValueKind.Number=>value.GetRawText(),JsonValueKind.String=>value.GetString()?.Trim()??"",_=>""};
            return "";
        }
        JsonElement segments=default;
        // Timed entries may arrive under either "segments" or "sentences", but they must be a JSON
        // array inside an object root.
        if(root.ValueKind!=JsonValueKind.Object || !(root.TryGetProperty("segments",out segments)||root.TryGetProperty("sentences",out segments)) || segments.ValueKind!=JsonValueKind.Array)
            throw Fail("MiniMax 答复中没有带时间的台词，已保存答复，不会自动重新识别；可以手动填写角色与台词。");
        var state=new V4RoleVoiceState{OriginalHash=originalHash,Duration=expectedDuration,RawRecognitionJson=raw,
            TraceId=root.TryGetProperty("trace_id",out var trace)&&trace.ValueKind==JsonValueKind.String?trace.GetString()??"":""};
        var speakers=new List<string>();
        foreach(var item in segments.EnumerateArray())
        {
            var text=item.TryGetProperty("text",out var value)&&value.ValueKind==JsonValueKind.String?(value.GetString()??"").Trim():"";
            // Segments without words (silence, music) carry no line.
            if(text.Length==0)continue;
            double start=Seconds(item,"start"),end=Seconds(item,"end");
            // Each line must start at or after 0, last at least 0.034 s, and end no later than
            // 0.25 s past the clip. For a 10 s clip, an end of 10.2 is accepted and clamped to 10,
            // while 10.3 fails.
            if(!double.IsFinite(start)||!double.IsFinite(end)||start<0||end-start<.034||end>expectedDuration+.25)
                throw Fail("MiniMax 返回的台词时间无效，已保存答复，不会自动重新识别；请手动填写角色与台词。");
            var speaker=Speaker(item);
            if(speaker.Length==0)throw Fail("MiniMax 答复没有区分说话人，已保存答复，不会自动重新识别；可以手动填写角色与台词。");
            // Roles are numbered in order of first appearance. If speaker "7" speaks before
            // speaker "3", then "7" becomes 角色1 and "3" becomes 角色2.
            if(!speakers.Contains(speaker))speakers.Add(speaker);
            // Probe rounding may put the last end slightly past the clip; it is kept on the clip.
            state.Lines.Add(new RoleLine{Text=text,Role="角色"+(speakers.IndexOf(speaker)+1),Start=start,End=Math.Min(end,expectedDuration)});
        }
        // Failing on an empty result stops the method from storing a state that contains no lines.
        if(state.Lines.Count==0)throw Fail("没有识别到清晰的台词，已保存答复；可以手动填写角色与台词。");
        // These limits are checked after the loop, so the message reports the full counts of
        // speakers and lines.
        if(speakers.Count>8||state.Lines.Count>150)throw Fail($"识别到 {speakers.Count} 个声音、{state.Lines.Count} 句台词，超过 8 个角色或 150 句的上限；已保存答复，请剪短视频后重新开始。");
        // New roles get names only, one per distinct speaker.
        state.Roles=speakers.Select((_,index)=>new RoleVoice{Name="角色"+(index+1)}).ToList();
        state.Transcript=root.TryGetProperty("text",out var whole)&&whole.ValueKind==JsonValueKind.String?(whole.GetString()??"").Trim():"";
        // If the top-level text is missing or blank, the transcript is the line texts joined with
        // no separator.
        if(state.Transcript.Length==0)state.Transcript=string.Join("",state.Lines.Select(line=>line.Text));
        var ordered=state.Lines.OrderBy(line=>line.Start).ThenBy(line=>line.End).ToArray();
        // Overlaps are counted only between neighbours in start order and only when they exceed 1
        // ms. For example, lines at 0–2 and 1.5–3 count as one overlap. Overlaps produce a review
        // message, not an error.
        var overlaps=ordered.Zip(ordered.Skip(1)).Count(pair=>pair.Second.Start<pair.First.End-.001);
        if(overlaps>0)state.ReviewMessage=$"有 {overlaps} 处台词时间重叠，请试听后手动校对时间。";
        // A storage validation error is rethrown through Fail, so even that failure keeps the raw
        // reply.
        try{state.ValidateForStorage(expectedDuration,originalHash);}
        catch(Exception error) when (error is IOException or ArgumentException){throw Fail(error.Message);}
        return state;
    }
    private static ISpeakerRecognizer CreateRecognizer(CancellationToken token)
    {
        // The account setup is ensured before the key is read, so a recognizer is only built once
        // an account is configured.
        AiAccountSetup.Ensure(AiService.MiniMax,token);
        return new MiniMaxRecognizer(new(AiAccountSetup.Key(AiService.MiniMax)));
    }
    /// <summary>
    /// Adapts the audio client to ISpeakerRecognizer. The account hash and the transcription call
    /// both pass straight through to the client.
    /// </summary>
    private sealed class MiniMaxRecognizer(MiniMaxAudioClient client):ISpeakerRecognizer
    {public string AccountHash=>client.AccountHash;
        public Task<V4RoleVoiceState> RecognizeAsync(string audio,string originalHash,double duration,CancellationToken token)
            =>client.TranscribeRolesAsync(audio,originalHash,duration,token);}
    private static async Task VerifyOriginalAsync(V4Session session,CancellationToken token)
    {
        var original=session.Original;var transcoder=new Transcoder();
        // Each library entry is probed again and compared with its stored probe result, so any
        // change to a source file stops the operation.
        foreach(var item in original.Library)if(await transcoder.ProbeAsync(item.Path,token)!=item) throw new IOException("原片素材已变化，请保留任务后重新导入。");
        var clip=original.Project.Clips.FirstOrDefault(item=>item.Info.Kind==MediaKind.Video)??throw new IOException("原片没有可用视频。");
        // The first video clip's source must hash, case-insensitively, to the session's 64-hex
        // original hash.
        if (!IsHash(session.OriginalHash) || !string.Equals(await ProjectTransport.HashAsync(clip.Source,token),session.OriginalHash,StringComparison.OrdinalIgnoreCase))
            throw new IOException("原片完整性检查未通过，请保留任务后重新导入。");
    }
    private static async Task<string> OriginalAudioAsync(V4Session session,bool compressed,CancellationToken token)
    {
        // The working folder is keyed by the first 20 characters of a hash of the serialized
        // project, so the same project always reuses the same folder.
        var id=DubbingProject.Hash(JsonSerializer.Serialize(session.Original.Project,JsonStore.Options));
        var project=new DubbingProject{Original=session.Original.Project.Clone(),Folder=Path.Combine(session.Folder,"角色声音","原声_"+id[..20]),Options=new(){RequireRewrite=false}};
        Directory.CreateDirectory(project.Folder);await DubbingProduction.ExtractOriginalAsync(project,token);
        var probed=await new Transcoder().ProbeAsync(project.OriginalAudio,token);
        // The extracted audio must have at least one track and be within 0.03 s of the project's
        // duration.
        if (probed.AudioTracks==0 || Math.Abs(probed.Duration-session.Original.Project.Duration)>0.03)
            throw new IOException("保留的原片音轨长度无效，请保留任务后检查声音文件。");
        var hashFile=project.OriginalAudio+".sha256";
        var hash=await ProjectTransport.HashAsync(project.OriginalAudio,token);
        // The first run writes a SHA-256 sidecar. Later runs must match it, so a cached track that
        // changed is never submitted or sampled.
        if (File.Exists(hashFile))
        {if((await File.ReadAllTextAsync(hashFile,token)).Trim()!=hash) throw new IOException("保留的原片音轨发生变化，尚未提交识别或生成声音样本。");}
        else await File.WriteAllTextAsync(hashFile,hash,token);
        // Recognition uses the compressed audio, while previews and samples use the full original
        // track.
        return compressed?await DubbingProduction.RecognitionAudioAsync(project,token):project.OriginalAudio;
    }
    internal static async Task<string> ExtractPreviewAsync(V4Session session,string roleName,string folder,CancellationToken token)
    {
        session.Validate();if(session.RoleVoices is not {} state)throw new IOException("请先识别角色声音。");
        state.ValidateForStorage(session.Original.Project.Duration,session.OriginalHash);
        // The preview uses the role's longest line, and the earliest start breaks ties.
        var line=state.Lines.Where(item=>item.Role==roleName).OrderByDescending(item=>item.End-item.Start).ThenBy(item=>item.Start).FirstOrDefault()
            ?? throw new IOException("该角色没有可试听的台词片段。");
        await VerifyOriginalAsync(session,token);var audio=await OriginalAudioAsync(session,false,token);
        // Previews are capped at 30 seconds.
        var length=Math.Min(30,line.End-line.Start);Directory.CreateDirectory(folder);
        // The file name comes from the hash, line id, start and length, so repeating the same
        // request reuses the same file.
        var id=DubbingProject.Hash(JsonSerializer.Serialize(new {session.OriginalHash,line.Id,line.Start,length}));var output=Path.Combine(Path.GetFullPath(folder),"原声片段_"+id[..20]+".wav");
        if(File.Exists(output))
        {var existing=await new Transcoder().ProbeAsync(output,token);if(existing.AudioTracks>0 && Math.Abs(existing.Duration-length)<0.03)return output;
            throw new IOException("已保存的试听片段不完整，请保留任务后换一个试听目录。");}
        var partial=output+".partial.wav";
        // Placing -ss before -i seeks the input. The output is 16 kHz mono 16-bit PCM.
        try{await ProcessRunner.RunAsync(new Transcoder().Ffmpeg,["-v","error","-nostdin","-y","-ss",N(line.Start),"-t",N(length),"-i",audio,"-map","0:a:0","-ar","16000","-ac","1","-c:a","pcm_s16le",partial],folder,token);
            var probe=await new Transcoder().ProbeAsync(partial,token);
            if (probe.AudioTracks==0 || Math.Abs(probe.Duration-length)>0.03) throw new IOException("原声试听片段时长未通过检查。");
            // Cancellation is checked before the no-overwrite move, so a cancelled run never
            // publishes a file. The finally block removes the partial file.
            token.ThrowIfCancellationRequested();File.Move(partial,output,false);return output;}
        finally{if(File.Exists(partial))File.Delete(partial);}
    }
    internal static async Task<string?> ExtractCloneSampleAsync(V4Session session,string roleName,string folder,CancellationToken token)
    {
        session.Validate();
        if(session.RoleVoices is not {} state)throw new IOException("请先识别角色声音。");
        state.ValidateForStorage(session.Original.Project.Duration,session.OriginalHash);
        if(state.Roles.All(role=>role.Name!=roleName))throw new IOException("所选声音角色不在当前任务中。");
        var otherRoles=state.Lines.Where(line=>line.Role!=roleName).ToArray();
        // Only lines of this role that overlap no other role's line by more than 1 ms are kept, so
        // the sample holds a single voice.
        var clean=state.Lines.Where(line=>line.Role==roleName
            && !otherRoles.Any(other=>Math.Min(other.End,line.End)-Math.Max(other.Start,line.Start)>0.001))
            .OrderBy(line=>line.Start).ThenBy(line=>line.End).ToArray();
        List<(double Start,double End)> merged=[];
        // Sorted lines that touch or overlap within 1 ms merge into one range.
        foreach(var line in clean){if(merged.Count>0 && line.Start<=merged[^1].End+0.001)merged[^1]=(merged[^1].Start,Math.Max(merged[^1].End,line.End));
            else merged.Add((line.Start,line.End));}
        List<(double Start,double End)> selected=[];double length=0;
        // Ranges are taken in order until 60 s is reached, and pieces shorter than 0.034 s are
        // skipped. For ranges 0–25, 30–50 and 55–80, the method takes 25 s, 20 s, then 55–70, for
        // 60 s in total.
        foreach(var range in merged){var take=Math.Min(range.End-range.Start,60-length);if(take>=0.034){selected.Add((range.Start,range.Start+take));length+=take;}if(length>=59.999)break;}
        // Less than 10 seconds of clean speech returns null instead of a sample.
        if(length<10)return null;
        await VerifyOriginalAsync(session,token);var audio=await OriginalAudioAsync(session,false,token);
        Directory.CreateDirectory(folder);
        // The name hash covers the original project, the role and the exact ranges, so any change
        // to them produces a different file.
        var id=DubbingProject.Hash(JsonSerializer.Serialize(new{version=1,session.OriginalHash,session.Original.Project,role=roleName,
            parts=selected.Select(range=>new{range.Start,range.End})},JsonStore.Options));
        var output=Path.Combine(Path.GetFullPath(folder),"角色原声样本_"+id[..20]+".wav");
        var hashPath=output+".sha256";
        if(File.Exists(output))
        {
            var storedHash=File.Exists(hashPath)?(await File.ReadAllTextAsync(hashPath,token)).Trim():"";
            // A reused sample must have a sidecar hash that exactly matches its current content.
            if(string.IsNullOrEmpty(storedHash) || !string.Equals(storedHash,await ProjectTransport.HashAsync(output,token),StringComparison.Ordinal))
                throw new IOException("已保存的角色声音样本发生变化，请保留原任务后换一个样本目录。");
            var existing=await new Transcoder().ProbeAsync(output,token);
            if(existing.AudioTracks>0 && Math.Abs(existing.Duration-length)<=0.03)return output;
            throw new IOException("角色原声样本时长未通过检查。");
        }
        var partial=output+".partial.wav";var graphPath=output+".filter.txt";
        // Each range is trimmed and its timestamps are reset, then the parts are concatenated in
        // order and resampled.
        var graph=selected.Select((range,index)=>$"[0:a]atrim=start={N(range.Start)}:end={N(range.End)},asetpts=PTS-STARTPTS[part{index}]").ToList();
        graph.Add(string.Concat(Enumerable.Range(0,selected.Count).Select(index=>$"[part{index}]"))+$"concat=n={selected.Count}:v=0:a=1,aresample=16000[out]");
        try{
            await File.WriteAllTextAsync(graphPath,string.Join(';',graph),token);
            // The "-/filter_complex" form makes ffmpeg read the graph from the file written above,
            // however many ranges there are.
            await ProcessRunner.RunAsync(new Transcoder().Ffmpeg,["-v","error","-nostdin","-y","-i",audio,"-/filter_complex",graphPath,"-map","[out]","-ar","16000","-ac","1","-c:a","pcm_s16le",partial],folder,token);
            var probed=await new Transcoder().ProbeAsync(partial,token);
            // The result must match the selected length within 0.03 s and lie between 10 and 60.03
            // seconds.
            if(probed.AudioTracks==0 || Math.Abs(probed.Duration-length)>0.03 || probed.Duration<10 || probed.Duration>60.03)
                throw new IOException("角色样本时长或音轨检查未通过，尚未用于克隆。");
            var hash=await ProjectTransport.HashAsync(partial,token);
            // The hash is taken from the partial file and written before the move, so it matches
            // the final output.
            await File.WriteAllTextAsync(hashPath,hash,token);
            token.ThrowIfCancellationRequested();File.Move(partial,output,false);return output;}
        finally{if(File.Exists(partial))File.Delete(partial);if(File.Exists(graphPath))File.Delete(graphPath);}
    }
    /// <summary>
    /// Covers the voice input project, original hash, model, speed, role names and voices, every
    /// line field and the person links. Any change to these produces a new fingerprint and stops a
    /// stored result from being reused.
    /// </summary>
    internal static string Fingerprint(V4Session session,V4RoleVoiceState state)=>DubbingProject.Hash(JsonSerializer.Serialize(new{version=1,kind="V4RoleVoices",
        session.VoiceInput.Project,session.OriginalHash,session.SpeechModel,session.VoiceSpeed,
        roles=state.Roles.Select(role=>new{role.Name,role.Voice}),lines=state.Lines.Select(line=>new{line.Id,line.Role,line.Text,line.Start,line.End}),
        state.PersonLinks},JsonStore.Options));
    internal static async Task<CompositionDocument> GenerateAsync(V4Session session,Action<string> progress,CancellationToken token,
        IDubbingSpeech? speech=null)
    {await Gate.WaitAsync(token);try{
        session.Validate();
        var liveState=session.RoleVoices??throw new IOException("请先识别和确认角色声音。");
        liveState.Validate(session.Original.Project.Duration,session.OriginalHash);
        // Generation requires a state that the user has both enabled and confirmed.
        if(!liveState.Enabled || !liveState.Confirmed)throw new IOException("请先试听并确认角色、台词和目标音色，再开始角色配音。");
        // Generation works on a clone. The live state is re-fingerprinted afterwards to detect
        // edits made during the run.
        var state=liveState.Clone();
        var input=session.VoiceInput;input.Validate();
        // The current picture length must be within 0.15 s of the duration the lines were timed
        // against.
        if(Math.Abs(input.Project.Duration-state.Duration)>0.15)throw new IOException("当前画面长度与已确认的台词时间不一致，请先校对角色台词。");
        await VerifyOriginalAsync(session,token);
        var transcoder=new Transcoder();
        foreach(var item in input.Library)
            if(await transcoder.ProbeAsync(item.Path,token)!=item)throw new IOException("当前画面或已生成素材发生变化，请重新检查任务。");
        var fingerprint=Fingerprint(session,state);
        // A stored result is reused only when the fingerprint matches and every recorded source
        // file still exists with the same hash.
        if (session.VoiceResult is not null && session.VoiceFingerprint==fingerprint)
        {
            foreach(var entry in session.VoiceSourceHashes)
                if(!File.Exists(entry.Key) || await ProjectTransport.HashAsync(entry.Key,token)!=entry.Value)
                    throw new IOException("已保存的角色声音素材发生变化，请保留原任务后重新检查。");
            progress("复用已确认的角色配音与原台词时间");
            return session.VoiceResult.Clone();
        }
        var inputHash=DubbingProject.Hash(JsonSerializer.Serialize(input.Project,JsonStore.Options));
        var folder=Path.Combine(session.Folder,"角色配音",inputHash[..20]);
        var taskPath=Path.Combine(folder,"多角色配音.json");
        // A task file already in the input-keyed folder is reloaded, so sentences finished earlier
        // can be reused.
        var task=File.Exists(taskPath)?await MultiRoleTask.LoadAsync(taskPath)
            :new MultiRoleTask{Original=input.Project.Clone(),Folder=folder,Ratio=input.AspectRatio};
        if(!task.Original.SameAs(input.Project))throw new IOException("保存的角色配音任务与当前画面不一致，未替换原任务。");
        // The first role's voice becomes the default voice in the options.
        task.Options=new DubbingOptions{RequireRewrite=false,Model=session.SpeechModel,Speed=session.VoiceSpeed,Voice=state.Roles[0].Voice,
            Reverb=false,Denoise=true,PreserveBackground=false,Pause=.3};
        task.Roles=state.Roles;
        task.Lines=state.Lines;task.SeparateSpeakers=false;task.Validate();
        var expectedHashes=Path.Combine(folder,"已确认声音哈希.json");
        var known=File.Exists(expectedHashes)
            ?await StudioStorage.ReadAsync<Dictionary<string,string>>(expectedHashes,()=>new(StringComparer.OrdinalIgnoreCase))
            :new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        // Every sentence file recorded by earlier runs must still exist and match its hash,
        // otherwise nothing is generated over it.
        foreach(var entry in known)if(!File.Exists(entry.Key) || await ProjectTransport.HashAsync(entry.Key,token)!=entry.Value)
            throw new IOException("保留的角色声音缓存已变化，未使用或覆盖原声音，请保留本任务后检查文件。");
        progress("按原台词时间逐角色生成声音，已完成的句子会继续复用");
        var generated=await MultiRoleProduction.GenerateAsync(task,speech??new DubbingSpeech(),progress,token);
        generated.Captions=input.Project.Captions.Clone();generated.Validate(false);
        // If the live roles, voices or lines changed during generation, the result is discarded,
        // but the generated sentences stay on disk.
        if(session.RoleVoices is not {Enabled:true,Confirmed:true} || Fingerprint(session,session.RoleVoices)!=fingerprint)
            throw new IOException("处理期间角色、声音或画面设置发生变化。已生成的句子保留，请检查后重新开始。");
        var document=StudioStorage.Document(generated,input.AspectRatio,input.Cursor,input.Library);
        var hashes=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        foreach(var item in document.Library)hashes[item.Path]=await ProjectTransport.HashAsync(item.Path,token);
        // The raw and processed audio of each sentence are added to the known-hash cache for the
        // next run.
        foreach(var sentence in task.Dubbing?.Sentences??[])foreach(var sourcePath in new[]{sentence.RawFile,sentence.AudioFile}
            .Where(path=>path.Length>0 && File.Exists(path)))known[sourcePath]=await ProjectTransport.HashAsync(sourcePath,token);
        // The cache is saved before the session, so the files it lists stay protected even if the
        // session save fails.
        await JsonStore.SaveAsync(expectedHashes,known,token);token.ThrowIfCancellationRequested();
        var previousResult=session.VoiceResult;var previousFingerprint=session.VoiceFingerprint;var previousHashes=session.VoiceSourceHashes;
        var previousExport=(session.ExportPath,session.ExportFingerprint,session.ExportHash);
        // The session commit is atomic from the caller's view: if saving fails, the roles, result,
        // fingerprint, source hashes and export fields are all restored.
        session.RoleVoices=state;
        session.VoiceResult=document.Clone();session.VoiceFingerprint=fingerprint;
        session.VoiceSourceHashes=hashes;session.InvalidateExport();
        try{await session.SaveAsync(CancellationToken.None);}
        catch{session.RoleVoices=liveState;session.VoiceResult=previousResult;session.VoiceFingerprint=previousFingerprint;session.VoiceSourceHashes=previousHashes;
            (session.ExportPath,session.ExportFingerprint,session.ExportHash)=previousExport;throw;}
        return document;
    }
    finally{Gate.Release();}}
}
