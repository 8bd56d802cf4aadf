/*
 * Checks that StandaloneTimelineInput renders a whole timeline into one clip under
 * StudioStorage.Root's tool-inputs folder, and hands back that same file on a second call. The
 * constructor points StudioStorage at a per-test root and Dispose clears it.
 */
using Xunit;

namespace VideoWorkbench.Tests;

[Collection("StudioStorage")]
public sealed class StandaloneTimelineInputTests : IDisposable
{
    private readonly string folder = TestMedia.Folder("standalone-input");

    public StandaloneTimelineInputTests() => StudioStorage.TestRoot = Path.Combine(folder, "studio");

    public void Dispose()
    {
        StudioStorage.TestRoot = null;
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    [Fact]
    public async Task TimelineIsRenderedOnceIntoOneClipForTheTools()
    {
        var first = await TestMedia.VideoAsync(folder, "a.mp4", 2);
        var second = await TestMedia.VideoAsync(folder, "b.mp4", 2, tone: 660);
        var project = new CompositionProject();
        // Two clips: 0–2 s of a.mp4 at 0, then 0.5–2 s of b.mp4 at 2. The rendered clip should
        // therefore last 2 + 1.5 = 3 s.
        project.Tracks[0].Clips.AddRange([TestMedia.Clip(first, 0, 0, 2), TestMedia.Clip(second, 2, .5, 1.5)]);
        var document = StudioStorage.Document(project, "4:3");

        var prepared = await StandaloneTimelineInput.PrepareAsync(document, _ => { }, CancellationToken.None);

        var clip = Assert.Single(prepared.Project.Clips);
        Assert.StartsWith(Path.Combine(StudioStorage.Root, "tool-inputs"), clip.Source);
        Assert.Equal(3, clip.Info.Duration, 1);
        Assert.Equal((1, "4:3"), (clip.Info.AudioTracks, prepared.AspectRatio));
        var messages = new List<string>();
        // The same document again must yield the same source path, with a 复用当前编辑视频 progress
        // message instead of a second render.
        var again = await StandaloneTimelineInput.PrepareAsync(document, messages.Add, CancellationToken.None);
        Assert.Equal(clip.Source, Assert.Single(again.Project.Clips).Source);
        Assert.Contains(messages, m => m.StartsWith("复用当前编辑视频"));
    }
}
