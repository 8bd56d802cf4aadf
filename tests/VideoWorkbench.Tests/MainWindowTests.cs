using Xunit;

namespace VideoWorkbench.Tests;

public sealed class MainWindowTests
{
    private static readonly VideoInfo Source = new("a.mp4", 1280, 720, 16 / 9d, 25, 4_000_000, false, "h264", 20, 1, 1000, 0, false, false);

    private static CompositionProject Project(double at, double start, double end)
    {
        var project = new CompositionProject { Engaged = true };
        project.Tracks[0].Clips.Add(new CompositionClip(Guid.NewGuid(), Source.Path, Source, at, start, end));
        return project;
    }

    [Fact]
    public void SliceStartsTheCutAtZeroAndKeepsItsSourceRange()
    {
        var slice = ProjectSlices.Slice(Project(0, 5, 15), 2, 6);
        var clip = Assert.Single(slice.Clips);
        Assert.Equal((0d, 7d, 11d), (clip.At, clip.Start, clip.End));
    }

    [Fact]
    public void SliceRejectsASelectionShorterThanAFrame()
    {
        Assert.Throws<ArgumentException>(() => ProjectSlices.Slice(Project(0, 0, 10), 3, 3.01));
    }

    [Fact]
    public void JoinPlacesEachProjectAfterThePreviousOnes()
    {
        var first = Project(0, 0, 4);
        var second = first.Clone();
        var joined = ProjectSlices.Join([first, second]);
        Assert.Equal([0d, 4d], joined.Clips.Select(c => c.At).OrderBy(a => a));
        Assert.Equal(2, joined.Clips.Select(c => c.Id).Distinct().Count());
    }

    [Fact]
    public void GroupingNeedsAtLeastTwoClips()
    {
        var project = Project(0, 0, 4);
        Assert.Throws<IOException>(() => SelectionGroups.Group(project, new HashSet<Guid> { project.Clips.Single().Id }, false));
    }
}
