namespace VideoWorkbench.Tests;

/// <summary>Media made by ffmpeg's test sources, probed as the program imports it.</summary>
internal static class TestMedia
{
    /// <summary>A 320×240 25 fps clip in the given codec; the tone is a sine at the given frequency, 0 for silence, or none.</summary>
    internal static async Task<VideoInfo> VideoAsync(string folder, string name, double seconds, int tone = 440, bool audio = true, string codec = "libx264")
    {
        var path = Path.Combine(folder, name);
        List<string> args = ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", $"testsrc2=size=320x240:rate=25:duration={seconds}"];
        if (audio) args.AddRange(["-f", "lavfi", "-i", tone > 0 ? $"sine=frequency={tone}:sample_rate=48000:duration={seconds}" : $"anullsrc=r=48000:cl=stereo:d={seconds}",
            "-map", "0:v", "-map", "1:a", "-c:a", "aac", "-shortest"]);
        args.AddRange(["-c:v", codec, "-pix_fmt", "yuv420p", path]);
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, args);
        return await new Transcoder().ProbeAsync(path, CancellationToken.None);
    }

    /// <summary>A mono 48 kHz tone as a wav file.</summary>
    internal static async Task<VideoInfo> ToneAsync(string folder, string name, double seconds, int tone = 300)
    {
        var path = Path.Combine(folder, name);
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", $"sine=frequency={tone}:sample_rate=48000:duration={seconds}", "-c:a", "pcm_s16le", path]);
        return await new Transcoder().ProbeAsync(path, CancellationToken.None);
    }

    internal static CompositionClip Clip(VideoInfo info, double at, double start, double end) => new(Guid.NewGuid(), info.Path, info, at, start, end);

    internal static string Folder(string prefix) => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), prefix + "-" + Guid.NewGuid().ToString("N"))).FullName;
}
