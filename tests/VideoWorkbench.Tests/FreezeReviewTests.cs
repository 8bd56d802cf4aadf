/*
 * Builds a freeze-frame review from a 4 s clip and checks the resulting timeline. The frame at 2 s
 * is held as a still for as long as the narration runs, and everything after it moves later by
 * that length. Each test gets its own folder, with StudioStorage.TestRoot pointed inside it and
 * reset on dispose.
 */
using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel, which keeps tests that set the shared
/// static StudioStorage.TestRoot apart.
/// </summary>
[Collection("StudioStorage")]
public sealed class FreezeReviewTests : IDisposable
{
    private readonly string folder = TestMedia.Folder("freeze-review");

    public FreezeReviewTests() => StudioStorage.TestRoot = Path.Combine(folder, "studio");

    public void Dispose()
    {
        StudioStorage.TestRoot = null;
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    /// <summary>Speaks every sentence as a 1 s tone.</summary>
    internal sealed class ToneSpeech : IDubbingSpeech
    {
        /// <summary>
        /// The text is ignored, so every narration lasts exactly 1 s and the timings asserted below
        /// are exact.
        /// </summary>
        public Task SpeakAsync(DubbingOptions options, string text, string output, CancellationToken token)
            => ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", "sine=frequency=500:sample_rate=48000:duration=1", "-c:a", "pcm_s16le", output], token: token);
    }

    [Fact]
    public async Task BuildFreezesTheFrameForTheNarrationAndMovesLaterContent()
    {
        var video = await TestMedia.VideoAsync(folder, "原片.mp4", 4);
        var original = new CompositionProject();
        original.Tracks[0].Clips.Add(TestMedia.Clip(video, 0, 0, 4));
        var session = new FreezeReviewSession { Original = StudioStorage.Document(original, "4:3"), At = 2, Text = "这一帧是关键。", Confirmed = true };

        var result = await FreezeReview.BuildAsync(session, Path.Combine(folder, "工作"), _ => { }, CancellationToken.None, new ToneSpeech());

        var still = Assert.Single(result.Project.Tracks[0].Clips);
        Assert.Equal(("定格拆评", 2d, MediaKind.Image), (result.Project.Tracks[0].Name, still.At, still.Info.Kind));
        Assert.Equal(1, still.Duration, 2);
        var pieces = result.Project.Tracks[1].Clips;
        // The freeze is at 2 s and the narration lasts 1 s. Source 0–2 plays at 0, the still fills
        // 2–3, and source 2–4 resumes at 3, so the project lasts 5 s.
        Assert.Equal([(0d, 0d, 2d), (3d, 2d, 4d)], pieces.Select(c => (Math.Round(c.At, 2), c.Start, c.End)));
        var narration = Assert.Single(result.Project.Tracks.Single(t => t.Name == "定格解读").Clips);
        Assert.Equal(2, narration.At);
        Assert.Equal(5, result.Project.Duration, 2);
        Assert.Equal(2, Assert.Single(result.Project.Captions.Cues).Start, 2);
        Assert.True(File.Exists(session.ProjectFile));
    }
}
