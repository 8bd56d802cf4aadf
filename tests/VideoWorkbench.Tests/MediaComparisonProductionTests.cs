using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>The two-clip comparison as its dialog runs it, through the local helper's media_compare stand-in.</summary>
public sealed class MediaComparisonProductionTests : IDisposable
{
    private readonly string folder = TestMedia.Folder("media-compare");

    static MediaComparisonProductionTests() =>
        // The helper's runtime as LocalHelperTests prepares it (this machine's Python under a test data folder).
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(LocalHelperTests).TypeHandle);

    public MediaComparisonProductionTests() => MediaComparisonProduction.TestCacheRoot = Path.Combine(folder, "cache");

    public void Dispose()
    {
        MediaComparisonProduction.TestCacheRoot = null;
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    [Fact]
    public async Task ComparisonFindsTheStretchTheSecondClipTookFromTheFirst()
    {
        // A picture whose colours turn and that slides sideways, so no two moments look alike.
        var original = Path.Combine(folder, "原片.mp4");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=25:duration=8",
            "-vf", "scroll=h=0.01,hue=h=t*40", "-c:v", "libx264", "-pix_fmt", "yuv420p", original]);
        var first = await new Transcoder().ProbeAsync(original, CancellationToken.None);
        // The second clip is seconds 2 to 6 of the first, encoded again.
        var second = Path.Combine(folder, "搬运.mp4");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-ss", "2", "-t", "4", "-i", first.Path, "-c:v", "libx264", "-crf", "28", "-an", second]);
        var task = Path.Combine(folder, "任务");
        var session = new MediaComparisonSession();
        await MediaComparisonProduction.ImportAsync(session, first.Path, second, task, _ => { }, CancellationToken.None);

        var job = await MediaComparisonProduction.CompareAsync(session, task, _ => { }, CancellationToken.None);

        Assert.Equal("已完成", job.State);
        // The longest run of matching frames is the stretch taken; short chance likenesses may come beside it.
        var common = job.Result!.CommonRanges.MaxBy(range => range.MatchedSamples)!;
        Assert.InRange(common.FirstStart, 1.8, 2.5);
        Assert.InRange(common.FirstEnd, 5.5, 6.2);
        Assert.InRange(common.SecondStart, 0, .5);
        Assert.Equal(1, common.SpeedRatio, 1);
        Assert.False(job.Result.Exact);
        Assert.Equal(job.ResultFile, (await MediaComparisonSession.LoadAsync(task)).Jobs.Single().ResultFile);
    }

    [Fact]
    public async Task AReportExportsWhileAnotherJobOfTheSessionHasNoResultYet()
    {
        var original = Path.Combine(folder, "原片.mp4");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=25:duration=4",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", original]);
        var copy = Path.Combine(folder, "副本.mp4");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-i", original, "-c:v", "libx264", "-crf", "28", "-an", copy]);
        var task = Path.Combine(folder, "任务");
        var session = new MediaComparisonSession();
        await MediaComparisonProduction.ImportAsync(session, original, copy, task, _ => { }, CancellationToken.None);
        var job = await MediaComparisonProduction.CompareAsync(session, task, _ => { }, CancellationToken.None);
        // A second check of the same pair, paused before it saved a result.
        session.Jobs.Add(new MediaComparisonJob { First = job.First, Second = job.Second, State = "已暂停" });

        var report = await MediaComparisonProduction.ExportReportAsync(session, job, Path.Combine(folder, "报告.html"), CancellationToken.None);

        Assert.Contains("两片对比报告", await File.ReadAllTextAsync(report));
    }
}
