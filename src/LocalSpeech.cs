/*
 * Downloads, verifies and runs a local speech recognizer that turns a project's mixed audio into
 * timed caption cues. PrepareCoreAsync holds a single-entry lock while it installs the runtime
 * from a hash-checked archive into a versioned folder, records a SHA-256 for each extracted file
 * in verified.json, and then fetches the chosen model. DownloadAsync supplies the resumable
 * download and MatchesAsync the size-plus-hash check that both steps rely on. ReadyAsync repeats
 * those checks without changing anything. RecognizeAsync converts the audio to a WAV, runs the
 * recognizer, caches its JSON and hands it to Parse, which merges segments into cues and splits
 * them into timed words through TokenWords.
 */
using System.Globalization;
using System.Net.Http;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
namespace VideoWorkbench;
/// <summary>
/// 内置固定版本的whisper.cpp本机字幕，模型和运行时均校验。
/// </summary>
internal static class LocalSpeech
{
    /// <summary>
    /// Each entry carries an id, a display label, an exact byte size and a SHA-256 hex digest.
    /// PrepareAsync and PrepareCoreAsync reject any model that this array does not contain.
    /// </summary>
    internal static readonly LocalSpeechModel[] Models=
    [
        new("base","本机 Base · 148MB（推荐）",147951465L,"60ed5bc3dd14eea856493d334349b405782ddcaf0028d4b5df4088345fba2efe"),
        new("tiny","本机 Tiny · 78MB（较快）",77691713L,"be07e048e1e599ad46341c8d2a135645097a538221678b7acdd1b1919c6e1b21")
    ];
    /// <summary>
    /// Version names the install folder and appears in archive and cache file names, so changing it
    /// forces a new install and new recognition results. RuntimeHash both checks the runtime
    /// archive and forms its download URL.
    /// </summary>
    private const string Version="v1.7.6",RuntimeHash="0d2eca299c248f965bd0341bcb219db4b433c7f0c0ce2200d4df85765e8156a9";
    /// <summary>
    /// When set, replaces the normal runtime folder as Root.
    /// </summary>
    internal static string? TestRoot{get;set;}
    internal static string Root=>TestRoot??V2Migration.RuntimeRoot("local-speech");
    /// <summary>
    /// Lets only one caller at a time write the install folder, the archive and the model files.
    /// </summary>
    private static readonly SemaphoreSlim InstallGate=new(1);
    /// <summary>
    /// The URL contains the content hash, so different content gets a different address.
    /// </summary>
    private static string ComponentUrl(string hash,string filename)=>UpdateService.Downloads+"components/"+hash+"/"+filename;
    /// <summary>
    /// The length check runs first when a size is given, so a partial or oversized file is rejected
    /// without being hashed. Passing null skips the size check. A missing file returns false.
    /// </summary>
    internal static async Task<bool> MatchesAsync(string path,string hash,long? bytes,CancellationToken token)
    {
        if(File.Exists(path)&&(!bytes.HasValue||new FileInfo(path).Length==bytes.Value))
        {
            await using var s=File.OpenRead(path);
            var actual=await SHA256.HashDataAsync(s,token);
            return Convert.ToHexString(actual).Equals(hash,StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }
    internal static async Task DownloadAsync(string url,string path,string hash,long bytes,Action<string>progress,CancellationToken token)
    {
        var sources=new[]{url};
        Exception? previous=null;
        // Attempts are numbered source*3+attempt. With one source this gives attempts 0, 1 and 2.
        for(int source=0;source<sources.Length;source++) for(int attempt=0;attempt<3;attempt++)
        {
            if(source>0||attempt>0)progress("本机组件下载重试 "+(source*3+attempt));
            try
            {
                // An existing partial file is resumed from its length. If that file is longer than
                // expected, the transfer starts over from zero.
                long done=File.Exists(path)?new FileInfo(path).Length:0;
                if(done>bytes)done=0;
                using var client=new HttpClient{Timeout=TimeSpan.FromMinutes(180)};
                using var request=new HttpRequestMessage(HttpMethod.Get,sources[source]);
                if(done>0)request.Headers.Range=new(done,null);
                // The linked source cancels on the caller's token or after 90 seconds without
                // progress: the timer is set again before every read, so it limits stall time
                // rather than the whole transfer.
                var exit=new CancellationTokenSource(); token.Register(exit.Cancel); exit.CancelAfter(TimeSpan.FromSeconds(90));
                var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,exit.Token);
                // If the server ignores the Range header and answers 200, the full body follows,
                // so the offset is reset. The file is then opened with Create rather than Append.
                if(done>0&&response.StatusCode!=System.Net.HttpStatusCode.PartialContent)done=0;
                if(response.StatusCode!=System.Net.HttpStatusCode.OK&&response.StatusCode!=System.Net.HttpStatusCode.PartialContent)throw new IOException("本机组件下载失败："+(int)response.StatusCode);
                using var input=await response.Content.ReadAsStreamAsync(exit.Token);
                using var output=new FileStream(path,done>0?FileMode.Append:FileMode.Create,FileAccess.Write,FileShare.None,256*1024,useAsync:true);
                var buffer=new byte[1024*1024];
                // Progress counts the resumed bytes too. For example, 40 bytes already on disk
                // plus 10 read, out of 100, reports 50%.
                while(true){exit.CancelAfter(TimeSpan.FromSeconds(90));int size=await input.ReadAsync(buffer.AsMemory(0,buffer.Length),exit.Token);if(size==0)break;await output.WriteAsync(buffer.AsMemory(0,size),exit.Token);if(progress is not null)progress("下载本机组件 "+(done+=size)*100/bytes+"%");}
                // The file is closed before its check: until then the last bytes may sit in the
                // stream's buffer, and the open file refuses to be read.
                await output.DisposeAsync();
                // Hashing uses the caller's token rather than the stall timer, so a long hash of a
                // large model cannot hit the 90-second limit.
                if(!await MatchesAsync(path,hash,bytes,token))throw new IOException("本机组件校验未通过，请检查网络或围墙。");
                return;
            }
            catch(Exception ex) when(source*3+attempt<sources.Length*3-1)
            {
                previous=ex;
                // Deleting the partial file makes the next attempt start from zero.
                File.Delete(path);
                // The back-off is 10 seconds after attempt 0 and 20 seconds after attempt 1. The
                // 30-second cap is never reached with one source.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(30,(source*3+attempt+1)*10)),token);
            }
        }
        throw previous??new IOException("无法下载本机组件。");
    }
    internal static async Task<(string Exe,string Model)> PrepareAsync(LocalSpeechModel model,Action<string> progress,CancellationToken token)
    {
        // The model must be one of the built-in entries, so its id, size and hash come from
        // Models.
        if(!Models.Contains(model))throw new ArgumentException("请选择内置本机语音模型。");
        await ComponentPreparation.EnsureAsync(new FeaturePreparation("本机字幕","",Array.Empty<string>(),Speech:model),progress,token);
        // The returned paths follow the same layout that PrepareCoreAsync installs into.
        return (Path.Combine(Root,Version,"whisper-cli.exe"),Path.Combine(Root,"ggml-"+model.Id+".bin"));
    }
    /// <summary>
    /// A read-only readiness check: it returns false for a missing marker, exe or model, a bad
    /// marker or any hash mismatch, and it never downloads or extracts.
    /// </summary>
    internal static async Task<bool> ReadyAsync(LocalSpeechModel model,CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var folder=Path.Combine(Root,Version);
        var marker=Path.Combine(folder,"verified.json");
        if(!File.Exists(marker)||!File.Exists(Path.Combine(folder,"whisper-cli.exe")))return false;
        try
        {
            var files=JsonSerializer.Deserialize<Dictionary<string,string>>(await File.ReadAllTextAsync(marker,token));
            if(files is null||!files.ContainsKey("whisper-cli.exe")||files.Count is <1 or>40)return false;
            // Every marker key must be a bare file name, so a key cannot point outside the version
            // folder. Each file is hashed again against its recorded digest.
            foreach(var file in files)if(file.Key!=Path.GetFileName(file.Key)||!await MatchesAsync(Path.Combine(folder,file.Key),file.Value,null,token))return false;
            return await MatchesAsync(Path.Combine(Root,"ggml-"+model.Id+".bin"),model.Sha256,model.Bytes,token);
        }catch(JsonException){return false;}
    }
    internal static async Task<(string Exe,string Model)> PrepareCoreAsync(LocalSpeechModel model,Action<string> progress,CancellationToken token)
    {
        if(!Models.Contains(model))throw new ArgumentException("请选择内置本机语音模型。");
        await InstallGate.WaitAsync(token);
        try
        {
            Directory.CreateDirectory(Root);
            var folder=Path.Combine(Root,Version);
            var marker=Path.Combine(folder,"verified.json");
            bool ready=false;
            if(File.Exists(marker))
            {
                // Here the marker is read under the install lock. Every listed file must still
                // match its hash before the install counts as ready.
                var files=JsonSerializer.Deserialize<Dictionary<string,string>>(await File.ReadAllTextAsync(marker,token));
                if(files is not null&&files.Count is >0 and<40)
                {
                    ready=true;
                    foreach(var file in files)if(file.Key!=Path.GetFileName(file.Key)||!await MatchesAsync(Path.Combine(folder,file.Key),file.Value,null,token)){ready=false;break;}
                }
            }
            if(!ready||!File.Exists(Path.Combine(folder,"whisper-cli.exe")))
            {
                var archive=Path.Combine(Root,"whisper-"+Version+".zip");
                // A verified archive left from an earlier run is reused. Otherwise it is
                // downloaded with its fixed expected size of 3,675,974 bytes.
                if(!await MatchesAsync(archive,RuntimeHash,3675974,token))await DownloadAsync(ComponentUrl(RuntimeHash,"whisper-bin-x64.zip"),archive,RuntimeHash,3675974,progress,token);
                Directory.CreateDirectory(folder);
                var files=new Dictionary<string,string>();
                using var zip=ZipFile.OpenRead(archive);
                // Limits the archive before extraction to 50,000,000 uncompressed bytes in total
                // and to 100 entries.
                if(zip.Entries.Sum(static e=>e.Length)>50_000_000L||zip.Entries.Count>100)throw new IOException("本机组件压缩包大小异常。");
                foreach(var entry in zip.Entries)
                {
                    // Directory entries have an empty Name and are skipped.
                    token.ThrowIfCancellationRequested();if(entry.Name.Length==0)continue;
                    // Rejects any "." or ".." path segment and any name that still holds a
                    // separator, so extraction always writes directly into the version folder.
                    if(entry.FullName.Split('/','\\').Any(static p=>p is ".." or ".")||entry.Name!=Path.GetFileName(entry.Name))throw new IOException("本机组件压缩包路径无效。");
                    // Only the exe and DLLs are extracted and recorded. Every other entry is
                    // ignored.
                    if(entry.Name!="whisper-cli.exe"&&Path.GetExtension(entry.Name).ToLowerInvariant()!=".dll")continue;
                    // Files from different archive folders would flatten to the same name, so a
                    // repeated name aborts the install instead of overwriting a file.
                    if(files.ContainsKey(entry.Name))throw new IOException("本机组件包含重复文件。");
                    var output=Path.Combine(folder,entry.Name);
                    entry.ExtractToFile(output,true);
                    await using var f=File.OpenRead(output);files[entry.Name]=Convert.ToHexString(await SHA256.HashDataAsync(f,token));
                }
                if(!files.ContainsKey("whisper-cli.exe"))throw new IOException("官方压缩包缺少whisper-cli.exe。");
                var license=Path.Combine(AppContext.BaseDirectory,"Advanced","licenses","whisper.cpp-MIT.txt");
                if(!File.Exists(license))throw new IOException("功能文件不完整，请通过检查更新修复。");File.Copy(license,Path.Combine(folder,"whisper-LICENSE.txt"),true);
                // The marker is written only after every file is extracted and hashed. An
                // interrupted install therefore leaves no new marker, and the next call installs
                // again.
                await JsonStore.SaveAsync(marker,files,token);
            }
            var modelPath=Path.Combine(Root,"ggml-"+model.Id+".bin");
            // The model is checked after the runtime on every call, so a damaged or missing model
            // is downloaded again even when the runtime is ready.
            if(!await MatchesAsync(modelPath,model.Sha256,model.Bytes,token))await DownloadAsync(ComponentUrl(model.Sha256,"ggml-"+model.Id+".bin"),modelPath,model.Sha256,model.Bytes,progress,token);
            return (Path.Combine(folder,"whisper-cli.exe"),modelPath);
        }
        finally{InstallGate.Release();}
    }
    /// <summary>
    /// Offsets arrive in milliseconds. For example, from=1500 and to=3200 give a segment from 1.5 s
    /// to 3.2 s, and the end is clipped to the media duration.
    /// </summary>
    internal static List<CaptionCue> Parse(string json,double duration)
    {
        if(json.Length>16_000_000)throw new IOException("本机识别结果超过16MB。");
        using var document=JsonDocument.Parse(json);
        if(!document.RootElement.TryGetProperty("transcription",out var items)||items.ValueKind!=JsonValueKind.Array)throw new IOException("本机识别没有有效时间戳。");
        var cues=new List<CaptionCue>();
        foreach(var item in items.EnumerateArray())
        {
            var text=item.GetProperty("text").GetString()?.Trim()??"";
            var offsets=item.GetProperty("offsets");
            double start=offsets.GetProperty("from").GetDouble()/1000,end=Math.Min(duration,offsets.GetProperty("to").GetDouble()/1000);if(!double.IsFinite(start)||!double.IsFinite(end)||start<0||text.Contains('\uFFFD'))throw new IOException("本机识别返回无法解码的文字或时间，请换模型重试。");
            // Skips blank segments, segments whose text starts with "[_" and segments shorter than
            // 0.01 s.
            if(string.IsNullOrWhiteSpace(text)||text.StartsWith("[_",StringComparison.Ordinal)||end-start<.01)continue;
            if(text.Length>80)throw new IOException("本机识别分句过长，请重试。");
            // A segment's confidence is the mean of its tokens' "p" values clamped to 0..1. It
            // stays 1 when no token has one.
            double confidence=1;if(item.TryGetProperty("tokens",out var tokens))
            {
                var probabilities=tokens.EnumerateArray().Where(static t=>t.TryGetProperty("p",out _)).Select(static t=>t.GetProperty("p").GetDouble()).ToArray();
                if(probabilities.Length>0)confidence=Math.Clamp(probabilities.Average(),0,1);
            }
            var words=TokenWords(item,text,start,end,confidence);
            CaptionWord segmentWord=new(text,start,end,confidence);
            // A new cue starts for the first segment, after a gap over 0.5 s, when the joined text
            // would exceed 28 characters, or after a full-width 。？！. Otherwise the segment joins
            // the last cue: a 10-character segment starting 0.3 s after an 8-character cue merges,
            // while one starting 0.6 s after it does not.
            if(cues.Count==0||start-cues[^1].End>.5||cues[^1].Text.Length+text.Length>28||cues[^1].Text.EndsWith('。')||cues[^1].Text.EndsWith('？')||cues[^1].Text.EndsWith('！'))cues.Add(new(){Start=start,End=end,Text=text,TimingSource="whisper",Words=[segmentWord]});
            else
            {
                var current=cues[^1];var raw=item.GetProperty("text").GetString()??"";
                // A space is inserted only when the raw text began with one and both joining
                // characters are ASCII letters or digits, so "hello" plus " world" gives "hello
                // world" while Chinese text joins with no space. The first word takes the same
                // prefix so that the words still spell the cue text.
                string separator=raw.StartsWith(' ')&&char.IsAsciiLetterOrDigit(current.Text[^1])&&char.IsAsciiLetterOrDigit(text[0])?" ":"";
                text=separator+text;words[0]=words[0] with{Text=separator+words[0].Text};current.Text+=text;current.End=Math.Max(current.End,end);
            }
            // A freshly created cue holds only this segment's placeholder word, which is dropped
            // so that the token words replace it.
            var target=cues[^1];if(target.Words.Count==1&&target.Words[0]==segmentWord)target.Words.Clear();
            foreach(var candidate in words)
            {
                // Words stay in time order. A word ending at or before the previous end is
                // appended to the last word, and any other word has its start pushed up to the
                // previous end.
                double previous=target.Words.Count==0?target.Start:target.Words[^1].End;
                if(candidate.End<=previous&&target.Words.Count>0){var last=target.Words[^1];target.Words[^1]=last with{Text=last.Text+candidate.Text};}
                else target.Words.Add(candidate with{Start=Math.Max(candidate.Start,previous)});
            }
        }
        // Cues shorter than 0.034 s are dropped before the count limit of 1 to 1500 is checked.
        cues.RemoveAll(static c=>c.End-c.Start<.034);
        if(cues.Count is < 1 or >1500)throw new IOException("没有可用语音时间戳，或字幕超过1500句。请检查人声或换模型。");
        // Each cue passes through CaptionEvidence.Validate before the list is returned.
        foreach(var cue in cues)CaptionEvidence.Validate(cue);
        return cues;
    }
    /// <summary>
    /// Maps tokens onto the trimmed segment text by position. Any mismatch, gap or bad time returns
    /// a single word spanning the whole segment.
    /// </summary>
    private static List<CaptionWord> TokenWords(JsonElement segment,string text,double start,double end,double confidence)
    {
        List<CaptionWord> single=[new(text,start,end,confidence)];
        if(!segment.TryGetProperty("tokens",out var tokensElement)||tokensElement.ValueKind!=JsonValueKind.Array)return single;
        var tokens=tokensElement.EnumerateArray().Where(static t=>t.TryGetProperty("text",out var v)&&!string.IsNullOrWhiteSpace(v.GetString())&&!v.GetString()!.StartsWith("[_",StringComparison.Ordinal)).ToArray();
        var result=new List<CaptionWord>();int position=0,consume=0;
        for(int index=0;index<tokens.Length&&position<text.Length;index=consume+1)
        {
            var item=tokens[index];string part=item.GetProperty("text").GetString()!;consume=index;
            // A token holding U+FFFD is only part of a character split across tokens, so the whole
            // run is merged and its text is taken up to the next token's text. For "你好吗" with
            // tokens U+FFFD, U+FFFD and "好吗", the boundary is 1, so the part is "你", timed from
            // the first token's start to the second token's end.
            if(part.Contains('\uFFFD')){while(consume+1<tokens.Length&&tokens[consume+1].GetProperty("text").GetString()!.Contains('\uFFFD'))consume++;string next=consume+1<tokens.Length?tokens[consume+1].GetProperty("text").GetString()!:"";int boundary=next.Length==0?text.Length:text.IndexOf(next,position,StringComparison.Ordinal);if(boundary<=position)return single;part=text[position..boundary];}
            else{if(position==0)part=part.TrimStart();if(!text.AsSpan(position).StartsWith(part,StringComparison.Ordinal)||part.Length>text.Length-position)return single;}
            if(!item.TryGetProperty("offsets",out var startOffsets)||!tokens[consume].TryGetProperty("offsets",out var endOffsets))return single;
            double tokenStart=Math.Max(start,startOffsets.GetProperty("from").GetDouble()/1000);
            double tokenEnd=Math.Min(end,endOffsets.GetProperty("to").GetDouble()/1000);
            if(!double.IsFinite(tokenStart)||!double.IsFinite(tokenEnd)||tokenEnd<=tokenStart)return single;
            double value=item.TryGetProperty("p",out var p)?Math.Clamp(p.GetDouble(),0,1):confidence;
            // Token times are clamped to the segment bounds and to the previous word's end. A word
            // left with no length aborts to the single-word result.
            if(result.Count>0&&tokenStart<result[^1].End)tokenStart=result[^1].End;
            if(tokenEnd<=tokenStart)return single;
            result.Add(new(part,tokenStart,tokenEnd,value));position+=part.Length;
        }
        // The token result is used only when it covers the whole text.
        return position==text.Length&&result.Count>0?result:single;
    }
    internal static async Task<List<CaptionCue>> RecognizeAsync(CompositionProject project,string folder,LocalSpeechModel model,string language,Action<string> progress,CancellationToken token)
    {
        // Only sources of 600 seconds or less and the listed language codes are accepted.
        if(project.Duration>600||language is not("auto" or "zh" or "en" or "ja" or "es" or"fr" or"de"))throw new ArgumentException("本机字幕支持10分钟内素材，请选择有效语言。");
        var input=new DubbingProject{Original=project.Clone(),Folder=folder};await DubbingPreflight.CheckMaterialAsync(input,true,token);Directory.CreateDirectory(folder);progress("准备实际混合音轨，素材不会上传");
        string audio=await DubbingProduction.RecognitionAudioAsync(input,token);
        // The cache name combines version, model, language and the MD5 of the audio, so a change
        // in any of them triggers a new recognition.
        string key=await Transcoder.Md5Async(audio,token);string output=Path.Combine(folder,"whisper-"+Version+"-"+model.Id+"-"+language+"-"+key+".json");
        if(!File.Exists(output)){(string exe,string modelPath)=await PrepareAsync(model,progress,token);string tempRoot=Path.Combine(LocalSpeech.Root,"recognition_"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(tempRoot);string prefix=Path.Combine(tempRoot,"recognized"),wav=Path.Combine(tempRoot,"input.wav");
            // The recognizer is given 16 kHz mono 16-bit PCM, converted into a fresh temporary
            // folder.
            await ProcessRunner.RunAsync(new Transcoder().Ffmpeg,["-v","error","-nostdin","-y","-i",audio,"-ar","16000","-ac","1","-c:a","pcm_s16le",wav],folder,token);
            try
            {
                progress("正在识别人声，首次处理可能较慢");
                // The thread count is half the processor count clamped to 2..8: 12 cores give 6, 4
                // cores give 2 and 32 cores give 8. The JSON output is written as
                // "recognized.json" under the temporary folder, which is the working directory.
                await ProcessRunner.RunAsync(exe,["-m",Path.GetRelativePath(tempRoot,modelPath),"-f","input.wav","-l",language,"-t",Math.Clamp(Environment.ProcessorCount/2,2,8).ToString(CultureInfo.InvariantCulture),"-ng","-ml","1","-sow","-ojf","-of","recognized","-pp"],tempRoot,token,line=>{if(line.Contains("progress",StringComparison.OrdinalIgnoreCase))progress(StudioUserText.Stage(line));});
                // The output is parsed before it is saved, so JSON that fails Parse is never
                // cached.
                string json=await File.ReadAllTextAsync(prefix+".json",token);Parse(json,project.Duration);await File.WriteAllTextAsync(output,json,token);
            }finally{File.Delete(wav);}}
        token.ThrowIfCancellationRequested();
        // Cached and fresh results take the same route: they are parsed again and each cue is
        // passed through WorkflowProduction.Anchor with the project.
        return Parse(await File.ReadAllTextAsync(output,token),project.Duration).Select(c=>WorkflowProduction.Anchor(project,c)).ToList();
    }
}
