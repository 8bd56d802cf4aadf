using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>
/// Each test gets its own instance, so the constructor and Dispose bracket every test: storage is
/// pointed at a private folder before the test and released and deleted after it.
/// </summary>
public sealed class MainWindowTests : IDisposable
{
    private readonly string folder = TestMedia.Folder("main-window");

    /// <summary>
    /// Redirecting StudioStorage here is what lets the preference tests below read and write inside
    /// this folder, and lets the empty-folder check mean that nothing was saved.
    /// </summary>
    public MainWindowTests() => StudioStorage.TestRoot = folder;

    public void Dispose()
    {
        StudioStorage.TestRoot = null;
        // An IOException on delete is swallowed, so a locked or already-removed folder cannot fail
        // a test that otherwise passed.
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    private static readonly VideoInfo Source = new("a.mp4", 1280, 720, 16 / 9d, 25, 4_000_000, false, "h264", 20, 1, 1000, 0, false, false);

    /// <summary>
    /// Builds an engaged project whose first track holds one clip placed at `at` on the timeline
    /// and covering `start` to `end` of the source.
    /// </summary>
    private static CompositionProject Project(double at, double start, double end)
    {
        var project = new CompositionProject { Engaged = true };
        project.Tracks[0].Clips.Add(new CompositionClip(Guid.NewGuid(), Source.Path, Source, at, start, end));
        return project;
    }

    [Fact]
    public void SliceStartsTheCutAtZeroAndKeepsItsSourceRange()
    {
        // The clip sits at 0 and covers source 5–15, so timeline 2–6 maps to source 5+2=7 to
        // 5+6=11; the slice moves it to 0.
        var slice = ProjectSlices.Slice(Project(0, 5, 15), 2, 6);
        var clip = Assert.Single(slice.Clips);
        Assert.Equal((0d, 7d, 11d), (clip.At, clip.Start, clip.End));
    }

    [Fact]
    public void SliceRejectsASelectionShorterThanAFrame()
    {
        // The selection 3 to 3.01 lasts 0.01 s, which must be refused rather than yield an empty
        // cut.
        Assert.Throws<ArgumentException>(() => ProjectSlices.Slice(Project(0, 0, 10), 3, 3.01));
    }

    [Fact]
    public void JoinPlacesEachProjectAfterThePreviousOnes()
    {
        var first = Project(0, 0, 4);
        // The second project is a clone, so the check for two distinct ids shows the joined clips
        // do not share one; the clone starts at 4, where the first ends.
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

    [Fact]
    public void FillingATallCanvasCropsBothSidesEquallyToTheCanvasRatio()
    {
        var fitted = CanvasFit.Apply(new FrameAdjustment(1.5, false, 0, .1, 0, 0, 0), 16 / 9d, 9 / 16d, true);

        Assert.Equal(9 / 16d, fitted.Aspect(16 / 9d), 9);
        // The original left crop of 0.1 survives as the difference between left and right, so the
        // extra crop is split equally across both sides.
        Assert.Equal(fitted.Left - .1, fitted.Right, 9);
        Assert.Equal((0d, 0d, 1d), (fitted.Top, fitted.Bottom, fitted.Scale));
    }

    [Fact]
    public void AQuarterTurnedPictureIsCroppedAlongItsSourceHeight()
    {
        // After a quarter turn the 9/16 source shows sideways, so matching a 9/16 canvas trims the
        // source's top and bottom instead of its sides.
        var fitted = CanvasFit.Apply(new FrameAdjustment(1, false, 90, 0, 0, 0, 0), 9 / 16d, 9 / 16d, true);

        Assert.Equal(9 / 16d, fitted.Aspect(9 / 16d), 9);
        Assert.Equal((0d, 0d), (fitted.Left, fitted.Right));
        Assert.Equal(fitted.Top, fitted.Bottom, 9);
    }

    [Fact]
    public void FittingWithoutFillKeepsTheCropAndResetsTheScale()
    {
        var frame = new FrameAdjustment(2, true, 180, .1, .2, .1, 0);

        // Without fill, only Scale changes; flip, rotation and every crop pass through untouched.
        Assert.Equal(frame with { Scale = 1 }, CanvasFit.Apply(frame, 16 / 9d, 1, false));
    }

    [Fact]
    public void AnUnknownCanvasRatioIsRefused()
    {
        Assert.Throws<ArgumentException>(() => CanvasFit.Apply(new FrameAdjustment(), 16 / 9d, double.NaN, true));
    }

    [Fact]
    public void EveryMenuEntryHasItsGuideUnderItsExactKey()
    {
        foreach (var entry in new[] { "dramamix", "smartmix", "effects", "videomix", "categorymix", "soundpack", "character", "angle", "drama", "editor" })
            Assert.Equal(entry, FeatureEntryGuideCatalog.For(entry).Entry);
        // Keys are matched exactly, so a different letter case is unknown.
        Assert.Throws<ArgumentOutOfRangeException>(() => FeatureEntryGuideCatalog.For("Editor"));
    }

    [Fact]
    public async Task AHiddenIntroductionIsRememberedForItsEntryAlone()
    {
        await EntryGuidePreferences.SetSuppressedAsync("smartmix", true);

        Assert.True(EntryGuidePreferences.IsSuppressed("smartmix"));
        Assert.False(EntryGuidePreferences.IsSuppressed("editor"));
    }

    [Fact]
    public async Task AnEntryWithoutAGuideIsRefusedBeforeAnythingIsSaved()
    {
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => EntryGuidePreferences.SetSuppressedAsync("transcode", true));

        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public void ADamagedPreferenceFileShowsTheIntroduction()
    {
        // The file is written straight into the storage root; content the reader does not accept
        // leaves the entry unsuppressed.
        File.WriteAllText(Path.Combine(folder, "入口介绍偏好.json"), """{"Schema":2,"SuppressedEntries":["smartmix"]}""");

        Assert.False(EntryGuidePreferences.IsSuppressed("smartmix"));
    }
}
