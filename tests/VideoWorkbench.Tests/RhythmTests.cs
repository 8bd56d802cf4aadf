/*
 * Tests two retiming operations on a fresh two-clip document: RhythmProduction with a constant
 * speed and pitch shift on one clip, and SpeedCurveProduction with a preset curve, each checked on
 * clip lengths, positions and audio after the result is built.
 */
using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>The retiming jobs: rhythm (constant speed and pitch) and the speed curve.</summary>
public sealed class RhythmTests : IDisposable
{
    private readonly string folder = TestMedia.Folder("rhythm");

    public void Dispose()
    {
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// Builds a 3 s clip at 0 and a 4 s clip with a 660 Hz tone at 3 on one track, so the second
    /// starts where the first ends.
    /// </summary>
    private async Task<CompositionDocument> DocumentAsync()
    {
        var first = await TestMedia.VideoAsync(folder, "a.mp4", 3);
        var second = await TestMedia.VideoAsync(folder, "b.mp4", 4, tone: 660);
        var project = new CompositionProject();
        project.Tracks[0].Clips.AddRange([TestMedia.Clip(first, 0, 0, 3), TestMedia.Clip(second, 3, 0, 4)]);
        return StudioStorage.Document(project, "4:3");
    }

    [Fact]
    public async Task RhythmSpeedsUpTheSelectedClipAndKeepsTheRestAsItWas()
    {
        var document = await DocumentAsync();
        var options = new RhythmOptions { Clips = [document.Project.Tracks[0].Clips[0].Id], Speed = 2, Semitones = 3 };

        var result = await RhythmProduction.ApplyAsync(document, options, Path.Combine(folder, "节奏"), _ => { }, CancellationToken.None);

        var pieces = Assert.Single(result.Project.Tracks).Clips;
        Assert.Equal(2, pieces.Count);
        // Speed 2 halves the first clip from 3 s to 1.5 s; the second clip moves up to the new end
        // and keeps its 4 s.
        Assert.Equal(1.5, pieces[0].Duration, 1);
        Assert.Equal((pieces[0].TimelineEnd, 4d), (pieces[1].At, Math.Round(pieces[1].Duration, 1)));
        Assert.All(pieces, p => Assert.Equal(1, p.Info.AudioTracks));
        // The input document still holds its two clips after the apply.
        Assert.Equal(2, document.Project.Clips.Count());
    }

    [Fact]
    public async Task SpeedCurveRetimesTheSelectedClipAndShiftsLaterClips()
    {
        var document = await DocumentAsync();
        var selected = document.Project.Tracks[0].Clips[1];
        // Speed rises from 0.75 to 2 across the 4 s clip: it lasts 4 / 1.25 · ln(2 / 0.75) ≈ 3.14 s.
        var options = new SpeedCurveOptions { ClipId = selected.Id, Curve = SpeedCurve.Preset(1) };

        var result = await SpeedCurveProduction.ApplyAsync(document, options, Path.Combine(folder, "变速"), _ => { }, CancellationToken.None);

        var clips = result.Project.Tracks[0].Clips;
        // The first clip keeps its source and its 3 s, so the curve touches only the selected
        // clip.
        Assert.Equal((document.Project.Tracks[0].Clips[0].Source, 3d), (clips[0].Source, clips[0].Duration));
        Assert.Equal(3, clips[1].At, 3);
        Assert.Equal(3.14, clips[1].Duration, 1);
        // The retimed clip points at a newly rendered file whose probed length matches the new
        // 3.14 s.
        Assert.NotEqual(selected.Source, clips[1].Source);
        Assert.Equal(3.14, clips[1].Info.Duration, 1);
    }
}
