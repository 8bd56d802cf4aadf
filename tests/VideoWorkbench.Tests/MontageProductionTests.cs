using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>The rule montage as the montage dialog runs it: beat-synced cuts found in the music the test makes.</summary>
public sealed class MontageProductionTests : IDisposable
{
    private readonly string folder = TestMedia.Folder("montage");

    public void Dispose()
    {
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    [Fact]
    public async Task BeatMontageCutsOnEverySecondDetectedBeat()
    {
        var first = await TestMedia.VideoAsync(folder, "甲.mp4", 5);
        var second = await TestMedia.VideoAsync(folder, "乙.mp4", 5, 660);
        // 10 s of clicks 0.5 s apart: 120 beats a minute.
        var music = Path.Combine(folder, "节拍.wav");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i",
            @"aevalsrc=if(lt(mod(t\,0.5)\,0.05)\,0.8*sin(2*PI*880*t)\,0):s=48000:d=10", "-c:a", "pcm_s16le", music]);
        var project = new CompositionProject();
        project.Tracks[0].Clips.AddRange([TestMedia.Clip(first, 0, 0, 5), TestMedia.Clip(second, 5, 0, 5)]);
        var document = StudioStorage.Document(project, "source", 0, [first, second]);
        var options = new MontageOptions { Mode = "节奏卡点", Clips = project.Clips.Select(c => c.Id).ToList(), TargetSeconds = 6, Music = music, BeatsPerShot = 2 };

        var run = await MontageProduction.RunAsync(document, options, folder, _ => { }, CancellationToken.None);

        var result = Assert.Single(run.Results);
        // Beats every 0.5 s, a cut every second beat: six shots of one second, taken in turn from the two clips.
        Assert.Equal(6, result.Shots.Count);
        Assert.All(result.Shots, shot => Assert.Equal(1, shot.End - shot.Start, 2));
        Assert.Equal(Enumerable.Repeat(project.Clips.Select(c => c.Id), 3).SelectMany(ids => ids), result.Shots.Select(s => s.ClipId));
        var beats = await StudioStorage.ReadAsync<MusicBeats>(Path.Combine(run.Folder, "音乐节拍.json"), () => new MusicBeats());
        Assert.Equal("音乐节拍", beats.Method);
        Assert.Equal(120, beats.Bpm, 0);
        var video = await new Transcoder().ProbeAsync(result.Video, CancellationToken.None);
        Assert.Equal(6, video.Duration, 1);
        Assert.Equal(30, video.Fps, 1);
    }
}
