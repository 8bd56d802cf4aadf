/*
 * Checks DubbingProduction's timeline work on sentences that already have their audio.
 * ProjectAsync builds the task: it puts a clip of the given length into the original, then adds
 * one sentence per spoken length, each with a tone file and marked 已生成. Layout places the
 * sentences one after another and refuses voice that runs past the footage. BuildReplacementAsync
 * mutes the original tracks, adds a voice track with captions and saves the task file.
 */
using Xunit;

namespace VideoWorkbench.Tests;

public sealed class DubbingProductionTests : IDisposable
{
    /// <summary>
    /// Holds the original video, the tone files and the 配音 task folder, all removed in Dispose.
    /// </summary>
    private readonly string folder = TestMedia.Folder("dubbing-production");

    public void Dispose()
    {
        // An IOException from the delete is swallowed, so cleanup cannot fail a test.
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    /// <summary>A dubbing task over a clip, with each sentence already spoken as a tone of the given length.</summary>
    private async Task<DubbingProject> ProjectAsync(double footage, params double[] spoken)
    {
        var video = await TestMedia.VideoAsync(folder, "原片.mp4", footage);
        var original = new CompositionProject();
        original.Tracks[0].Clips.Add(TestMedia.Clip(video, 0, 0, footage));
        var project = new DubbingProject { Original = original, Folder = Path.Combine(folder, "配音") };
        for (int index = 0; index < spoken.Length; index++)
        {
            var sentence = new DubbingSentence { Text = $"第{index + 1}句配音。" };
            var audio = await TestMedia.ToneAsync(folder, $"句{index + 1}.wav", spoken[index]);
            sentence.AudioFile = audio.Path; sentence.Duration = audio.Duration; sentence.GeneratedText = sentence.Text;
            // The fingerprint is taken only after audio, duration and generated text are set, then
            // the sentence is marked 已生成.
            sentence.Fingerprint = DubbingProduction.Fingerprint(project, sentence); sentence.State = "已生成";
            project.Sentences.Add(sentence);
        }
        return project;
    }

    [Fact]
    public async Task LayoutPlacesSentencesAfterEachOtherAndRefusesVoiceLongerThanTheFootage()
    {
        var project = await ProjectAsync(3, 1, 1.5);

        DubbingProduction.Layout(project);

        // Sentences of 1 s and 1.5 s in 3 s of footage: the first starts at 0 and the second at
        // 1.3, which is 1 s of voice plus a 0.3 s gap.
        Assert.Equal([0, 1.3], project.Sentences.Select(s => Math.Round(s.At, 3)));
        var longer = await ProjectAsync(2, 1, 1.5);
        // With 2 s of footage, 1 + 0.3 + 1.5 = 2.8 s of voice cannot fit, so Layout throws
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => DubbingProduction.Layout(longer));
    }

    [Fact]
    public async Task ReplacementMutesTheOriginalAndAddsTheVoiceWithCaptions()
    {
        var project = await ProjectAsync(4, 1, 1);

        var result = await DubbingProduction.BuildReplacementAsync(project, "", CancellationToken.None);

        // Every track outside DubbingTracks is muted, and so is each of its clips.
        Assert.All(result.Tracks.Where(t => !result.DubbingTracks.Contains(t.Id)), t => Assert.True(t.Muted && t.Clips.All(c => c.Muted)));
        var voice = Assert.Single(result.Tracks, t => result.DubbingTracks.Contains(t.Id));
        // The single voice track repeats Layout's positions, 0 and 1.3, and uses each sentence's
        // audio file in order.
        Assert.Equal([0, 1.3], voice.Clips.Select(c => Math.Round(c.At, 3)));
        Assert.Equal(project.Sentences.Select(s => s.AudioFile), voice.Clips.Select(c => c.Source));
        Assert.Equal(["第1句配音。", "第2句配音。"], result.Captions.Cues.Select(c => c.Text));
        Assert.Equal(project.FileName, result.DubbingTask);
        // The result records the task file name, and that file exists on disk.
        Assert.True(File.Exists(project.FileName));
    }
}
