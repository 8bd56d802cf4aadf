using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>
/// The batch creation runner as the batch window starts it. The creation pipeline it hands each item to
/// (CreationPipeline.RunAsync, the same as one-click creation's) cannot finish on this machine, even with captions,
/// dubbing, rewrite and cover off: with re-encoding on, its 重新转码 stage stops at CreationNormalization.RunAsync's
/// JsonStore.SaveAsync of the TranscodeBatch, since TranscodeJob's Thumbnail and Filmstrip are WPF ImageSource
/// properties and serialising the type loads PresentationCore although they are ignored; with re-encoding off, it
/// stops at QualityReview.CheckAsync, whose body builds WPF FormattedText and so throws FileNotFoundException
/// (PresentationCore) on its first call, before any check runs. The test covers the runner's own source check, which
/// comes before the pipeline.
/// </summary>
[Collection("StudioStorage")]
public sealed class BatchCreationTests : IDisposable
{
    private readonly string folder = TestMedia.Folder("batch-creation");

    public BatchCreationTests() => StudioStorage.TestRoot = Path.Combine(folder, "studio");

    public void Dispose()
    {
        StudioStorage.TestRoot = null;
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    [Fact]
    public async Task ASourceUnderOneSecondLeavesItsItemUnfinishedAndTheRecordSaysWhy()
    {
        var source = await TestMedia.VideoAsync(folder, "素材.mp4", .6);
        // No dubbing, captions, cover or transcoding: the smallest recipe, with no cloud service.
        var recipe = new CreationRecipe { Name = "本机导出", Dubbing = false, Rewrite = false, Captions = false, Cover = false };
        var item = new BatchCreationItem { Source = source.Path, Title = "第一条" };
        var job = new BatchCreationJob { Recipe = recipe, OutputFolder = Path.Combine(folder, "成品"), Items = [item] };
        var messages = new List<string>();

        await new BatchCreationRunner().RunAsync(job, messages.Add, CancellationToken.None);

        Assert.Equal(("未完成", "每个视频支持1秒至10分钟；长素材请先剪短。"), (item.State, item.Error));
        Assert.Equal("已完成 0/1 · 素材.mp4 · 未完成", messages[^1]);
        // No request was written, so a later run probes the source again instead of resuming.
        Assert.False(File.Exists(Path.Combine(job.Folder, item.Id.ToString("N"), "制作任务.json")));
        var saved = Assert.Single((await BatchCreationJob.LoadAsync(job.FileName)).Items);
        Assert.Equal((item.State, item.Error), (saved.State, saved.Error));
    }
}
