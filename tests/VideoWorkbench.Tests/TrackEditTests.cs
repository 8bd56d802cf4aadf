using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>The main-track jobs: basic crop of the track's segments and the track export.</summary>
public sealed class TrackEditTests : IDisposable
{
    private readonly string folder = TestMedia.Folder("track-edit");

    public void Dispose()
    {
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    [Fact]
    public async Task BasicCropCutsHeadTailAndAGapEveryMinute()
    {
        var info = await TestMedia.VideoAsync(folder, "长片.mp4", 70);

        var cropped = BasicCropping.ApplyTrack([new TrackSegment(info.Path, info, 0, info.Duration)], new BasicCropOptions(3, 3, 1.5));

        // At 25 fps the 1.5 s gap rounds to 38 frames: 3–63 s is kept, 63–64.52 s cut, then up to 3 s before the end.
        Assert.Equal([(3, 63), (64.52, Math.Round(info.Duration - 3, 2))], cropped.Select(s => (Math.Round(s.Start, 2), Math.Round(s.End, 2))));
    }

    [Fact]
    public async Task TrackExportJoinsSegmentsReversedPiecesIncludedAtThePlannedSize()
    {
        var first = await TestMedia.VideoAsync(folder, "a.mp4", 3);
        var second = await TestMedia.VideoAsync(folder, "b.mp4", 2, audio: false);
        var segments = new List<TrackSegment> { new(first.Path, first, .5, 1.5), new(second.Path, second, 0, 1.2, Reversed: true) };
        var job = new TranscodeJob { Source = first.Path, Info = first, Segments = segments, Plan = new TranscodePlan(480, 360, "30", 2, 2), Output = Path.Combine(folder, "成品", "轨道.mp4") };

        var report = await TrackExporter.ExportAsync(job, (_, _) => { }, CancellationToken.None);

        var output = await new Transcoder().ProbeAsync(job.Output);
        Assert.Equal((480, 360, 1), (output.Width, output.Height, output.AudioTracks));
        Assert.Equal(30, output.Fps, 2);
        Assert.Equal(2.2, output.Duration, 1);
        Assert.Equal(await Transcoder.Md5Async(job.Output, default), report.OutputMd5);
        Assert.True(File.Exists(job.Output + ".校验.json"));
        await Assert.ThrowsAsync<IOException>(() => TrackExporter.ExportAsync(job, (_, _) => { }, CancellationToken.None));
    }
}
