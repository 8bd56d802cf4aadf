/*
 * Checks that loudness normalisation re-encodes a quiet source toward a target level. ffmpeg
 * writes a clip whose tone is at 2% volume, and two timeline clips share it. ApplyAsync returns a
 * new document whose clips point at one normalised file that is also added to the library.
 * MeasureAsync then compares the integrated loudness of the file before and after.
 */
using Xunit;

namespace VideoWorkbench.Tests;

public sealed class AudioNormalizationTests : IDisposable
{
    private readonly string folder = TestMedia.Folder("loudness");

    public void Dispose()
    {
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    [Fact]
    public async Task QuietClipIsBroughtToTheTargetLoudnessAndSharedSourcesEncodeOnce()
    {
        var path = Path.Combine(folder, "小声.mp4");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=25:duration=4",
            "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=48000:duration=4", "-map", "0:v", "-map", "1:a", "-af", "volume=0.02",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", path]);
        var quiet = await new Transcoder().ProbeAsync(path);
        var project = new CompositionProject();
        // Two clips cut from the same file, 0–2 s and 2–4 s, so a single distinct source in the
        // result shows the shared file was encoded once, not once per clip.
        project.Tracks[0].Clips.AddRange([TestMedia.Clip(quiet, 0, 0, 2), TestMedia.Clip(quiet, 2, 2, 4)]);
        var document = StudioStorage.Document(project, "4:3");

        var result = await AudioNormalization.ApplyAsync(document, Guid.Empty, true, -16, Path.Combine(folder, "统一"), _ => { }, CancellationToken.None);

        var sources = result.Project.Clips.Select(c => c.Source).Distinct().ToArray();
        var normalized = Assert.Single(sources);
        Assert.NotEqual(quiet.Path, normalized);
        Assert.Contains(result.Library, i => i.Path == normalized);
        var before = await AudioNormalization.MeasureAsync(quiet.Path, 0, -16, CancellationToken.None);
        var after = await AudioNormalization.MeasureAsync(normalized, 0, -16, CancellationToken.None);
        Assert.True(before!.Integrated < -30);
        Assert.InRange(after!.Integrated, -17.5, -14.5);
        // ApplyAsync leaves the input document untouched; only the returned result points at the
        // new file.
        Assert.Equal(quiet.Path, document.Project.Clips.First().Source);
    }
}
