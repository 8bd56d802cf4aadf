/*
 * Runs the per-clip production steps of a composition editor: extracting a clip's audio, running
 * sound processing, repair and pause detection in an external runtime, searching the media library
 * by a visual query, and writing results back into a project. Each heavy step works in a folder
 * named by Key over its inputs, checks that the source still probes as it did at import, writes
 * ffmpeg output to a partial file before moving it into place, and checks output durations before
 * returning. The processing methods return file paths or JSON, and the matching apply methods take
 * those outputs, change a cloned project and validate it. The original project is never changed.
 */
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

internal sealed class MediaMatch
{
    public string Source { get; set; } = "";
    public string Name => Path.GetFileName(Source);
    public string Picture { get; set; } = "";
    public double Start { get; set; }
    public double End { get; set; }
    public double Score { get; set; }
    public double? SampleAt { get; set; }
    /// <summary>
    /// Two decimals at most with trailing zeros dropped, for example Start 1.5, End 3, SampleAt 2
    /// gives "1.5—3 秒 · 代表帧 2秒"; without SampleAt the suffix is empty.
    /// </summary>
    public string Time => $"{Start:0.##}—{End:0.##} 秒" +
        (SampleAt is { } e ? $" · 代表帧 {e:0.##}秒" : "");
}

internal static class CreatorProduction
{
    /// <summary>
    /// Wraps the options with a version field before passing them to DubbingProject.Hash, so a
    /// repeated call with identical options reaches the same work folder and its cached files.
    /// </summary>
    internal static string Key(object options) => DubbingProject.Hash(JsonSerializer.Serialize(new { version = 1, options }, JsonStore.Options));
    internal static async Task CheckSourceAsync(CompositionClip clip, CancellationToken token)
    {
        // Throws when a fresh probe of the file is unequal to the Info stored on the clip, by that
        // type's inequality operator, so cached or new results never come from a changed file.
        if (await new Transcoder().ProbeAsync(clip.Source, token) != clip.Info) throw new IOException("素材已经改变，请重新导入后再处理。");
    }
    internal static async Task<string> AudioAsync(CompositionClip clip, string folder, int rate, int channels, CancellationToken token, double? seconds = null)
    {
        if (clip.Info.AudioTracks == 0 || clip.Duration > 600) throw new IOException("请选择有声音、十分钟以内的片段；长素材可以先分段。");
        await CheckSourceAsync(clip, token);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"原声_{rate}_{channels}.wav");
        // The file name holds only rate and channels, so callers must pass a folder that is
        // already specific to the clip.
        if (File.Exists(path)) return path;
        var arguments = new List<string>{"-v","error","-nostdin","-y","-ss",AdvancedProduction.N(clip.Start),"-t",AdvancedProduction.N(clip.Duration),"-i",clip.Source,"-map","0:a:0","-vn"};
        // apad followed by atrim pads short audio with silence and cuts it to exactly the
        // requested seconds, for example 12 s for a 30 s clip in preview.
        arguments.AddRange(["-af", (clip.Reversed ? "areverse," : "") + $"aresample={rate},apad,atrim=duration={AdvancedProduction.N(seconds ?? clip.Duration)},asetpts=PTS-STARTPTS"]);
        arguments.AddRange(["-t",AdvancedProduction.N(seconds ?? clip.Duration),"-ac",channels.ToString(),"-ar",rate.ToString(),"-c:a","pcm_s16le",path+".partial.wav"]);
        // Writing to the partial name and moving afterwards means a failed or cancelled run never
        // leaves a file that the existence check above would reuse; the finally clears any
        // leftover partial file.
        try { await ProcessRunner.RunAsync(new Transcoder().Ffmpeg,arguments,folder,token); token.ThrowIfCancellationRequested(); File.Move(path+".partial.wav",path,true); return path; }
        finally { File.Delete(path+".partial.wav"); }
    }
    internal static async Task<JsonElement> AudioProcessAsync(string action, CompositionClip clip, string folder, Action<string> progress, CancellationToken token, int strength = 24, bool preview = false)
    {
        // The whole clip is part of the key, so any change to its range, volume or source gives a
        // new work folder.
        var work = Path.Combine(folder, Key(new { action, clip, strength, preview })); Directory.CreateDirectory(work);
        var cachePath = Path.Combine(work, "prepared.json");
        await CheckSourceAsync(clip, token);
        if (File.Exists(cachePath))
        {
            using var cached = JsonDocument.Parse(await File.ReadAllTextAsync(cachePath, token));
            // The cache counts only if every output file it names still exists: voice and
            // background for "separate", audio for other actions.
            if ((action == "separate" ? new[] { "voice", "background" } : new[] { "audio" }).All(k =>
                File.Exists(cached.RootElement.GetProperty(k).GetString()))) return cached.RootElement.Clone();
        }
        // Separation works on 44.1 kHz stereo and other actions on 48 kHz mono; preview limits the
        // length to 12 seconds or the clip length if shorter.
        var audio = await AudioAsync(clip,work,action == "separate" ? 44100 : 48000,action == "separate" ? 2 : 1,token,preview ? Math.Min(12,clip.Duration) : null);
        var stage = Path.Combine(work, "process"); Directory.CreateDirectory(stage);
        var result = await AdvancedRuntime.ExecuteAsync(new Dictionary<string,object?> { ["action"]=action,["audio"]=audio,["strength"]=strength,["folder"]=Path.Combine(stage,"声音结果") },stage,progress,token);
        var expected = preview ? Math.Min(12,clip.Duration) : clip.Duration;
        foreach (var key in action=="separate"?new[]{"voice","background"}:new[]{"audio"})
        {
            var info = await new Transcoder().ProbeAsync(result.GetProperty(key).GetString()!,token);
            // Each output must be audio within 0.08 s of the expected length, or nothing is cached
            // or returned.
            if (info.Kind!=MediaKind.Audio || Math.Abs(info.Duration-expected)>0.08) throw new IOException("处理前后的声音长度不一致，尚未应用，请重试。");
        }
        // Saved only after all checks pass, so a failed run is retried rather than read back from
        // cache.
        await JsonStore.SaveAsync(cachePath,result,token);
        return result;
    }
    internal static async Task<CompositionProject> ApplyAudioAsync(CompositionProject original, Guid clipId, string voice, string? background, bool keepVoice, bool keepBackground, CancellationToken token)
    {
        var result = original.Clone();
        // Single throws unless exactly one track holds the clip.
        var track = result.Tracks.Single(t => t.Clips.Any(c => c.Id == clipId));
        var clip = track.Clips.Single(c => c.Id == clipId);
        if (track.Locked) throw new IOException("请先解锁所选片段所在的轨道。");
        if (!keepVoice && !keepBackground) throw new IOException("请至少保留一种声音。");
        var outputs = new List<(string Name,VideoInfo Info)>();
        if (keepVoice) outputs.Add((background is null ? "净化人声" : "分离人声",await new Transcoder().ProbeAsync(voice,token)));
        if (keepBackground && background is not null) outputs.Add(("分离背景",await new Transcoder().ProbeAsync(background,token)));
        // Keeps the project at 32 tracks or fewer after adding one track for each kept output.
        if (result.Tracks.Count+outputs.Count>32) throw new IOException("轨道数量已满，请先删除不需要的空轨道。");
        foreach (var output in outputs)
            if (output.Info.Kind!=MediaKind.Audio || Math.Abs(output.Info.Duration-clip.Duration)>0.08) throw new IOException("声音长度没有通过检查，尚未替换原声。");
        // The original clip stays in place but muted, so the new tracks replace its sound without
        // changing its picture.
        track.Clips[track.Clips.IndexOf(clip)]=clip with { Muted=true };
        // Each new track copies the source track's volume and mute and the clip's position,
        // volume, group and fades, and is marked as background or voice by its output name.
        foreach (var output in outputs) result.Tracks.Add(new CompositionTrack { Name=output.Name, AudioOnly=true, AudioRole=output.Name=="分离背景" ? "background" : "voice", Volume=track.Volume, Muted=track.Muted, Clips=[new(Guid.NewGuid(),output.Info.Path,output.Info,clip.At,0,Math.Min(clip.Duration,output.Info.Duration),false,null,false,clip.Volume,0,0,1,"none",null,clip.GroupId,clip.FadeIn,clip.FadeOut)] });
        result.Validate(); return result;
    }
    internal static async Task<List<PauseWindow>> PausesAsync(CompositionProject original, Guid referenceTrack, double retain, double minimum, string folder, Action<string> progress, CancellationToken token)
    {
        original.Validate();
        if (original.Duration>600) throw new IOException("单次可检查十分钟，请先将长项目分段。");
        var reference=original.Tracks.SingleOrDefault(t=>t.Id==referenceTrack)??throw new IOException("请选择人声参考轨道。");
        // Needs an unmuted track with at least one unmuted clip that has audio, or the mix would
        // be silent.
        if (reference.Muted || !reference.Clips.Any(c=>!c.Muted && c.Info.AudioTracks>0)) throw new IOException("所选轨道没有可听见的声音，请更换人声轨道。");
        var work = Path.Combine(folder, Key(new { project=original, reference=referenceTrack, retain, minimum })); Directory.CreateDirectory(work);
        var mixed = original.Clone();
        // Mutes every other track in the clone so the mix-down holds only the reference voice.
        foreach(var track in mixed.Tracks)
        {
            if(track.Id==referenceTrack) continue;
            track.Muted=true;
        }
        var audio=await AdvancedProduction.AudioAsync(mixed,work,token);
        var result=await AdvancedRuntime.ExecuteAsync(new Dictionary<string,object?>{["action"]="pauses",["audio"]=audio,["retain"]=retain,["minimum"]=minimum},work,progress,token);
        return JsonSerializer.Deserialize<List<PauseWindow>>(result.GetProperty("windows"),AdvancedRuntime.Json)??[];
    }
    internal static CompositionProject RemovePauses(CompositionProject original,IEnumerable<PauseWindow> windows)
    {
        // Snaps each selected window inward to 1/30 s frames: 1.01–1.5 becomes 31/30–45/30, and
        // windows shorter than one frame after snapping are dropped.
        var ranges=windows.Where(w=>w.Selected)
            .Select(w=>new CaptionCut.Window(Math.Ceiling(w.Start*30)/30,Math.Floor(w.End*30)/30))
            .Where(w=>w.End-w.Start>=1d/30).ToArray();
        return CaptionCut.Remove(original,ranges).Project;
    }
    internal static async Task<List<MediaMatch>> SearchAsync(CompositionDocument document,string query,int interval,string folder,Action<string> progress,CancellationToken token, TornerexSettings? settings=null, IVisualSearchAnalysis? analysis=null)
    {
        var clips=document.Library.Where(i=>i.Kind is MediaKind.Video or MediaKind.Image).ToArray();
        if(clips.Length==0) throw new IOException("请先导入要查找的视频或图片。");
        var request=new SmartMixQuery("search",query);
        // Sends one query and keeps at most its first 30 candidates.
        return (await SmartMixMatching.SearchAsync(clips,[request],interval,folder,progress,token,settings,analysis)).Queries[0].Candidates.Take(30).Select(candidate=>new MediaMatch{ Source=candidate.Source,Start=candidate.Start,End=candidate.End,Picture=candidate.Picture,Score=candidate.Score,SampleAt=candidate.SampleAt }).ToList();
    }
    internal static CompositionDocument AddMatch(CompositionDocument document,MediaMatch match,bool append)
    {
        var info=document.Library.SingleOrDefault(i=>i.Path==match.Source)??throw new IOException("查找结果不属于当前素材库，请重新查找。");
        // Needs finite bounds, a start of zero or more, at least one frame of length, and an end
        // no later than the media duration plus 0.001 s; images allow up to 7200 s.
        if(!double.IsFinite(match.Start) || !double.IsFinite(match.End) || match.Start<0 || match.End-match.Start<1d/30 || match.End>(info.Kind==MediaKind.Image?7200:info.Duration)+.001) throw new IOException("片段范围无效，请重新查找。");
        var project=document.Project.Clone(); var at=append ? project.Duration : document.Cursor;
        // Appending reuses the last unlocked track that is not audio-only; inserting at the cursor
        // always gets a new track at index 0.
        var track=append ? project.Tracks.LastOrDefault(t=>!t.AudioOnly && !t.Locked) : null;
        if(track is null){if(project.Tracks.Count>=32) throw new IOException("轨道数量已满，请先移除空轨道。");track=new CompositionTrack{Name="补充画面"};project.Tracks.Insert(0,track);}
        track.Clips.Add(new(Guid.NewGuid(),info.Path,info,at,match.Start,match.End,false,null,false,1,0,0,1,"none",null));
        project.Engaged=true;
        // The returned document's cursor moves to the start of the added clip.
        return StudioStorage.Document(project,document.AspectRatio,at,document.Library);
    }
    internal static CompositionProject MatchPreview(CompositionDocument document,MediaMatch match)
    {
        // Builds the cursor insertion and finds the new clip by source, position and range, so the
        // preview matches what AddMatch would add.
        var added=AddMatch(document,match,false).Project.Clips.Last(c=>c.Source==match.Source && c.At==document.Cursor && c.Start==match.Start && c.End==match.End);
        var project=new CompositionProject{Engaged=true};
        // Moved to time 0 on the first track of an empty project so the preview shows only that
        // match.
        project.Tracks[0].Clips.Add(added with { At=0 }); project.Validate(); return project;
    }
    internal static async Task<(string Input,string Output)> RepairAsync(CompositionClip clip,int scale,double previewAt,bool preview,string folder,Action<string> progress,CancellationToken token)
    {
        if (clip.Info.Kind==MediaKind.Audio) throw new IOException("请选择视频或图片片段。");
        await CheckSourceAsync(clip,token);
        // previewAt counts in the key only for previews, so full repairs share one folder whatever
        // preview position was chosen.
        var work=Path.Combine(folder,Key(new{clip,scale,previewAt=preview?previewAt:0,preview})); Directory.CreateDirectory(work);
        bool image=clip.Info.Kind==MediaKind.Image;
        string input=image ? clip.Source : Path.Combine(work,"修复前.mp4");
        var output=Path.Combine(work,image?"修复后.png":"修复后.mp4");
        // A preview covers at most 2 s from previewAt: with a 5 s clip and previewAt 4 it covers 1
        // s.
        var duration=preview?Math.Min(2,clip.Duration-previewAt):clip.Duration;
        if(duration<1d/30 || previewAt<0 || previewAt>=clip.Duration || scale is not (1 or 2 or 4)) throw new IOException("请在片段内选择预览位置与修复大小。");
        if(!image && !File.Exists(input))
        {
            // For reversed clips the source range is measured back from End: End 10, previewAt 3,
            // duration 2 reads 5–7 s, which reversed plays as timeline 3–5 s.
            var start=clip.Reversed ? clip.End-(preview?previewAt:0)-duration : clip.Start+(preview?previewAt:0);
            var filters=new List<string>(); if(clip.Info.Interlaced)filters.Add("bwdif=mode=send_frame");
            // Deinterlaces when needed, converts to square pixels with an even width, shrinks
            // previews to fit 240×240, then reverses reversed clips.
            filters.Add("scale=trunc(iw*sar/2)*2:ih,setsar=1"); if(preview)filters.Add("scale=240:240:force_original_aspect_ratio=decrease:force_divisible_by=2"); if(clip.Reversed)filters.Add("reverse");
            var arguments=new List<string>{"-v","error","-nostdin","-y","-ss",AdvancedProduction.N(start),"-t",AdvancedProduction.N(duration),"-i",clip.Source,"-map","0:v:0","-map","0:a?","-vf",string.Join(',',filters),"-r",AdvancedProduction.N(clip.Info.Fps),"-c:v","libx264","-preset","veryfast","-crf","18","-c:a","aac"};
            if(clip.Reversed && clip.Info.AudioTracks>0)arguments.AddRange(["-af","areverse"]); arguments.Add(input+".partial.mp4");
            try { await ProcessRunner.RunAsync(new Transcoder().Ffmpeg,arguments,work,token); token.ThrowIfCancellationRequested(); File.Move(input+".partial.mp4",input,true); }
            finally { File.Delete(input+".partial.mp4"); }
        }
        if(!File.Exists(output))
            await AdvancedRuntime.ExecuteAsync(new Dictionary<string,object?>{["action"]="repair",["source"]=input,["output"]=output,["image"]=image,["scale"]=scale,["ffmpeg"]=new Transcoder().Ffmpeg},Path.Combine(work,"处理"),progress,token);
        var info=await new Transcoder().ProbeAsync(output,token);
        // Video output must stay within 0.1 s of the input length and keep the same number of
        // audio tracks.
        if(!image && (Math.Abs(info.Duration-duration)>.1 || info.AudioTracks!=clip.Info.AudioTracks)) throw new IOException("修复前后的时长或声音不一致，尚未应用，请重试。");
        return (input,output);
    }
    internal static async Task<CompositionProject> ApplyRepairAsync(CompositionProject project,Guid clipId,string output,CancellationToken token)
    {
        var clip=project.Clips.Single(c=>c.Id==clipId);
        // Video clips go through ReplaceVideoAsync; only images are swapped here by pointing the
        // clip at the repaired file.
        if(clip.Info.Kind!=MediaKind.Image) return await AdvancedProduction.ReplaceVideoAsync(project,clipId,output,false,token);
        var result=project.Clone();var track=result.Tracks.Single(t=>t.Clips.Any(c=>c.Id==clipId));
        if(track.Locked)throw new IOException("请先解锁所选片段所在的轨道。");
        var info=await new Transcoder().ProbeAsync(output,token);
        if(info.Kind!=MediaKind.Image)throw new IOException("修复后的图片不完整，请重试。");
        track.Clips[track.Clips.FindIndex(c=>c.Id==clipId)]=clip with{Source=output,Info=info};result.Validate();return result;
    }
}
