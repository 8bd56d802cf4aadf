/*
 * Builds a background-music track that is ducked under chosen voice tracks and adds it to a copy
 * of the project. `SmartMusicOptions` holds and checks the settings. `BuildAsync` mixes only the
 * chosen voices into one audio file, then runs ffmpeg with the music looped and
 * sidechain-compressed by that voice. The rendered wav is cached in the given folder under a hash
 * of its inputs. The result replaces any earlier track of the same name on a cloned project; the
 * original project is never modified.
 */
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

internal sealed class SmartMusicOptions
{
    public string Music { get; set; } = "";

    // “停顿时音乐应该降到多大”，不是整体音量。
    public double Volume { get; set; } = .3;
    public double FadeIn { get; set; } = .5;
    public double FadeOut { get; set; } = 1;
    public List<Guid> VoiceTracks { get; set; } = [];

    internal void Validate(CompositionProject project)
    {
        // Rejects a missing music file, non-finite numbers, volume outside 0.01–1, negative fades,
        // an empty voice list, or any chosen id that lacks an unmuted track with positive volume
        // and an audible unmuted clip. Fades may not together exceed the project: a 10 s project
        // with FadeIn 6 and FadeOut 5 fails because 11 > 10.
        if (!File.Exists(Music) || new[] { Volume, FadeIn, FadeOut }.Any(n => !double.IsFinite(n)) ||
            Volume < .01 || Volume > 1 || FadeIn < 0 || FadeOut < 0 ||
            FadeIn + FadeOut > project.Duration || VoiceTracks.Count == 0 ||
            VoiceTracks.Any(id => !project.Tracks.Any(t => t.Id == id && !t.Muted && t.Volume > 0 &&
                t.Clips.Any(c => !c.Muted && c.Info.AudioTracks > 0))))
            throw new IOException("请选择可用的人声轨道和音乐，淡入淡出时长不能超过画面。");
    }
}

internal static class SmartMusic
{
    internal static async Task<CompositionProject> BuildAsync(
        CompositionProject original, SmartMusicOptions options, string folder,
        Action<string> progress, CancellationToken token)
    {
        original.Validate(false); options.Validate(original); Directory.CreateDirectory(folder);

        // 只分析作为语音参考的人声。其他解说/音乐轨完全不参与。
        var voice = original.Clone(); voice.Cover = null;
        // Unchosen tracks are muted rather than removed, so the extracted audio holds only the
        // chosen voices.
        foreach (var track in voice.Tracks) if (!options.VoiceTracks.Contains(track.Id)) track.Muted = true;
        var project = new DubbingProject { Original = voice, Folder = folder };

        progress("准备人声与背景音乐");
        await DubbingProduction.ExtractOriginalAsync(project, token);
        var engine = new Transcoder(); var bgm = await engine.ProbeAsync(options.Music, token);
        if (bgm.AudioTracks < 1) throw new IOException("所选音乐没有声音。");
        // The hash covers the voice project, the music probe and Volume, but not the fades. Fades
        // are applied later on the clip, so changing only the fades reuses the cached wav.
        var hash = DubbingProject.Hash(JsonSerializer.Serialize(new { voice, bgm, options.Volume }, JsonStore.Options));
        var output = Path.Combine(folder, $"智能音乐_{hash[..16]}.wav");
        if (!File.Exists(output))
        {
            progress("根据讲话调整音乐，停顿时自然恢复");
            // Rendering goes to a side file and is moved into place only after it probes cleanly.
            // An interrupted run therefore never leaves a file that the `File.Exists` check above
            // would reuse.
            var partial = output + ".partial.wav";
            try
            {
                // Invariant culture keeps a dot as the decimal separator inside ffmpeg arguments,
                // so 12.5 becomes "12.5" and never "12,5".
                var d = original.Duration.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);
                var v = options.Volume.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);

                // loudnorm 让人声和 -16 dB 音乐处于同一响度，不需要凭空猜测固定 dB。
                // 背景先按设定值（默认 30%）缩放，检测到人声时再由侧链压低，
                // 无人声时自然回升。
                var filter = $"[0:a]aresample=48000,aformat=channel_layouts=stereo,loudnorm=I=-16:TP=-2:LRA=7,apad,atrim=duration={d}[voice];" +
                    $"[1:a]aresample=48000,aformat=channel_layouts=stereo,loudnorm=I=-16:TP=-2:LRA=7,volume={v},atrim=duration={d}[music];" +
                    "[music][voice]sidechaincompress=threshold=0.025:ratio=12:attack=20:release=450:makeup=1:link=maximum:detection=rms,atrim=duration=" +
                    $"{d}[out]";
                // `-stream_loop -1` repeats the music without end, and `apad` extends the voice.
                // Both are then cut to the project length by `atrim` and `-t`, so 3 minutes of
                // music under a 5-minute project plays again from its start.
                await ProcessRunner.RunAsync(engine.Ffmpeg, new[] {
                    "-v", "error", "-nostdin", "-y", "-i", project.OriginalAudio,
                    "-stream_loop", "-1", "-i", bgm.Path,
                    "-filter_complex", filter, "-map", "[out]", "-t", d,
                    "-ar", "48000", "-ac", "2", "-c:a", "pcm_s16le", partial }, null, token);
                // A successful probe confirms the render is readable before it becomes the cached
                // output.
                await engine.ProbeAsync(partial, token); token.ThrowIfCancellationRequested();
                File.Move(partial, output);
            }
            finally
            {
                if (File.Exists(partial)) File.Delete(partial);
            }
        }

        var probe = await engine.ProbeAsync(output, token);
        var final = original.Clone();
        // The generated track is found by its fixed name. A locked one stops the build; otherwise
        // it is replaced, so repeated runs keep a single such track.
        var existing = final.Tracks.FirstOrDefault(t => t.Name == "智能背景音乐");
        if (existing?.Locked == true)
            throw new IOException("请先解锁已有的智能背景音乐轨道。");
        if (existing != null)
            final.Tracks.Remove(existing);
        // The 32-track limit is checked after the old track is removed, so replacing it never hits
        // the limit.
        if (final.Tracks.Count >= 32)
            throw new IOException("轨道数量已满，请先移除空轨道。");
        // One clip starting at 0, no longer than the project even if the render probes slightly
        // longer.
        final.Tracks.Add(new CompositionTrack
        {
            Name = "智能背景音乐",
            AudioOnly = true,
            Clips = [new CompositionClip(
                Guid.NewGuid(), probe.Path, probe, 0, 0, Math.Min(probe.Duration, original.Duration),
                FadeIn: options.FadeIn, FadeOut: options.FadeOut)]
        });
        final.Validate(false);
        progress("音乐已准备好，试听后可应用；时间轴可拖动淡入淡出。");
        return final;
    }
}
