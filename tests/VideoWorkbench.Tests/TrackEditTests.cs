/*
 * Tests the main-track editing code. BasicCropping trims the head, the tail and a gap each minute
 * from a segment. TrackExporter joins segments, reversed ones included, at a planned size, writes
 * an MD5 report and a .校验.json file, and refuses to overwrite any existing output or one of its
 * own sources. TrackEditing and ClipEditing check jobs, map a track time to a source time and
 * round segment lengths to whole frames. The export and crop tests use real clips made with
 * ffmpeg; the other tests use the fixed Source metadata.
 */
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
        // At 70 s the clip passes the one-minute mark once but not twice, so exactly one gap is
        // cut.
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
        // The second clip has no audio, yet the output is asserted to have one audio track. The
        // segment keeps 0–1.2 s and plays it backwards.
        var segments = new List<TrackSegment> { new(first.Path, first, .5, 1.5), new(second.Path, second, 0, 1.2, Reversed: true) };
        var job = new TranscodeJob { Source = first.Path, Info = first, Segments = segments, Plan = new TranscodePlan(480, 360, "30", 2, 2), Output = Path.Combine(folder, "成品", "轨道.mp4") };

        var report = await TrackExporter.ExportAsync(job, (_, _) => { }, CancellationToken.None);

        var output = await new Transcoder().ProbeAsync(job.Output);
        Assert.Equal((480, 360, 1), (output.Width, output.Height, output.AudioTracks));
        Assert.Equal(30, output.Fps, 2);
        // The 0.5–1.5 s piece gives 1.0 s and the reversed piece gives 1.2 s, for 2.2 s in all.
        Assert.Equal(2.2, output.Duration, 1);
        Assert.Equal(await Transcoder.Md5Async(job.Output, default), report.OutputMd5);
        Assert.True(File.Exists(job.Output + ".校验.json"));
        // Running the same job again, now that the output exists, is refused with IOException.
        await Assert.ThrowsAsync<IOException>(() => TrackExporter.ExportAsync(job, (_, _) => { }, CancellationToken.None));
    }

    /// <summary>
    /// Fixed metadata for tests that need no real file. One test below changes only Bytes, through
    /// a with expression.
    /// </summary>
    private static readonly VideoInfo Source = new("a.mp4", 1280, 720, 16 / 9d, 25, 4_000_000, false, "h264", 20, 1, 1000, 0, false, false);

    [Fact]
    public async Task TrackExportRefusesAnOutputOverOneOfItsSourcesWhateverTheCase()
    {
        var info = await TestMedia.VideoAsync(folder, "a.mp4", 1);
        // The output name differs from the source a.mp4 only in letter case, and the export still
        // refuses it.
        var job = new TranscodeJob { Source = info.Path, Info = info, Segments = [new(info.Path, info, 0, .5)], Plan = new TranscodePlan(320, 240, "25", 2, 2), Output = Path.Combine(folder, "A.MP4") };

        var error = await Assert.ThrowsAsync<IOException>(() => TrackExporter.ExportAsync(job, (_, _) => { }, CancellationToken.None));

        Assert.Equal("成品不能覆盖轨道原素材。", error.Message);
    }

    [Fact]
    public void OneSourceReadTwiceWithDifferentInfoIsRefused()
    {
        // Both segments name the same path but disagree on Bytes, which is the conflict Validate
        // rejects.
        var job = new TranscodeJob { Source = Source.Path, Info = Source, Segments = [new(Source.Path, Source, 0, 1), new(Source.Path, Source with { Bytes = 2000 }, 1, 2)] };

        Assert.Throws<IOException>(() => TrackEditing.Validate(job));
    }

    [Fact]
    public void APlayheadOnABoundaryIsInTheNextSegmentAndAReversedOneCountsBackFromItsEnd()
    {
        List<TrackSegment> track = [new(Source.Path, Source, 1, 3), new(Source.Path, Source, 2, 5, Reversed: true)];

        // The first segment lasts 2 s, so track time 2 falls at offset 0 of the reversed 2–5
        // segment, which starts at 5 s. Track time 3 is 1 s in, which gives 5 − 1 = 4 s.
        Assert.Equal((1, 5d), TrackEditing.At(track, 2));
        Assert.Equal((1, 4d), TrackEditing.At(track, 3));
    }

    [Fact]
    public void TheRenderedLengthGivesEachSegmentWholeFramesAndAtLeastOne()
    {
        // 1.01 s is 25 frames at 25 fps; 0.001 s still takes one frame.
        Assert.Equal(1.04, TrackEditing.RenderDuration([new(Source.Path, Source, 0, 1.01), new(Source.Path, Source, 2, 2.001)], 25), 9);
    }

    [Fact]
    public void RangesKeptFromOneSourceMustFollowItsOrder()
    {
        // The kept ranges run 2–3 s and then 0–1 s, going backwards through one source.
        var job = new TranscodeJob { Source = Source.Path, Info = Source, Clips = [new(2, 3), new(0, 1)] };

        Assert.Throws<IOException>(() => ClipEditing.Validate(job));
    }
}
