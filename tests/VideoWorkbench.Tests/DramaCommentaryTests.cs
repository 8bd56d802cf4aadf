/*
 * Runs DramaCommentary.RunAsync over a twelve-second clip with two captions and checks the result
 * from the script down to the rendered file. The script may cite only moment ids that Windows
 * produces for the same span. Track 1 must hold one voice clip per script line, each starting
 * where its picture on track 0 starts. The rendered video must have sound and last as long as the
 * pictures, and its captions must spell out the script. The constructor and Dispose manage the
 * credentials file the same way as in the dialogue tests.
 */
using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>Drama commentary as its dialog runs it: the understanding and the voice asked of the 典名 stand-in.</summary>
[Collection("StudioStorage")]
public sealed class DramaCommentaryTests : IClassFixture<TornerexStandInFixture>, IDisposable
{
    private readonly string folder = TestMedia.Folder("drama-commentary");

    public DramaCommentaryTests()
    {
        // The key is saved into this class's own credentials file before any test calls the
        // service.
        CredentialStore.TestFile = Path.Combine(folder, "credentials.json");
        AiAccountSetup.Interactive = false;
        AiAccountSetup.Save(AiService.Tornerex, "sk-standin-commentary");
    }

    public void Dispose()
    {
        // An IOException from the recursive delete is swallowed, so cleanup never fails the test.
        CredentialStore.TestFile = null;
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    [Fact]
    public async Task CommentaryLinesAreVoicedOverTheMomentsTheyCite()
    {
        var video = await TestMedia.VideoAsync(folder, "短剧.mp4", 12);
        var project = new CompositionProject();
        project.Tracks[0].Clips.Add(TestMedia.Clip(video, 0, 0, 12));
        // Two captions, at 1–3 s and 7–9 s, give the commentary dialogue at two separate moments
        // of the 12-second clip.
        project.Captions.Cues = [new CaptionCue { Text = "你为什么骗我？", Start = 1, End = 3 }, new CaptionCue { Text = "那这封信是谁写的？", Start = 7, End = 9 }];
        var document = StudioStorage.Document(project, "source", 0, [video]);
        // The options cover the whole clip with a 10-second target, and music and cover are
        // switched off.
        var options = new DramaCommentaryOptions { ClipId = project.Clips.Single().Id, Start = 0, End = 12, TargetSeconds = 10, Music = false, Cover = false };

        // DramaUnderstanding and DubbingSpeech are handed to RunAsync as its understanding and
        // speech services.
        var result = await DramaCommentary.RunAsync(document, options, folder, _ => { }, CancellationToken.None, new DramaUnderstanding(), new DubbingSpeech());

        // The whole 12-second span is analysed as a single chunk.
        Assert.Equal(1, result.AnalyzedChunks);
        // Windows(0, 12, 0) lists the moment windows for the same span; every id a script line
        // cites must be one of them.
        var moments = DramaCommentary.Windows(0, 12, 0).Select(window => window.Id);
        Assert.All(result.Script.Lines, line => Assert.All(line.MomentIds, id => Assert.Contains(id, moments)));
        Assert.Equal(result.Script.Lines.Count, result.Document.Project.Tracks[1].Clips.Count);
        // Each line's picture runs as long as its voice plus the pause, and the voice starts with its picture.
        var pictures = result.Document.Project.Tracks[0].Clips;
        var voices = result.Document.Project.Tracks[1].Clips;
        // Starts are compared in track order, so the nth voice clip must start with the nth
        // picture clip.
        Assert.Equal(voices.Select(clip => clip.At), pictures.Select(clip => clip.At));
        var final = await new Transcoder().ProbeAsync(result.Video, CancellationToken.None);
        Assert.True(final.AudioTracks > 0);
        // The file's length must match the summed picture durations to within 0.15 s.
        Assert.Equal(pictures.Sum(clip => clip.Duration), final.Duration, .15);
        // The concatenated cue texts must equal the concatenated script lines, however the text is
        // split into cues.
        Assert.Equal(string.Concat(result.Script.Lines.Select(line => line.Text)), string.Concat(result.Document.Project.Captions.Cues.Select(cue => cue.Text)));
    }
}
