/*
 * Checks FrameAdjustment's range checks, its aspect after crop and rotation, and the ffmpeg filter
 * text it builds to run before fitting. From the filter test, the arguments run scale, mirror,
 * rotation, then the left, top, right and bottom crop fractions.
 */
using Xunit;

namespace VideoWorkbench.Tests;

public sealed class FrameAdjustmentTests
{
    [Fact]
    public void ValidateRejectsScaleRotationAndCropsOutsideTheirRanges()
    {
        // Accepted: scale 3, mirrored, 270°, with crops that leave 0.1 of the width (1 − 0.4 −
        // 0.5) and 0.1 of the height (1 − 0.2 − 0.7).
        new FrameAdjustment(3, true, 270, .4, .2, .5, .7).Validate();
        // Rejected with IOException: scale 0.05, rotation −1, a negative crop, left plus right
        // crop of 1 leaving no width, and a NaN scale.
        Assert.Throws<IOException>(() => new FrameAdjustment(.05, false, 0, 0, 0, 0, 0).Validate());
        Assert.Throws<IOException>(() => new FrameAdjustment { Rotation = -1 }.Validate());
        Assert.Throws<IOException>(() => new FrameAdjustment(1, false, 0, -.1, 0, 0, 0).Validate());
        Assert.Throws<IOException>(() => new FrameAdjustment(1, false, 0, .5, 0, .5, 0).Validate());
        Assert.Throws<IOException>(() => new FrameAdjustment(double.NaN, false, 0, 0, 0, 0, 0).Validate());
    }

    [Fact]
    public void AspectFollowsTheCropAndTurnsOverAtNinetyDegrees()
    {
        var frame = new FrameAdjustment(1, false, 0, .1, 0, .1, 0);
        // Crops of 0.1 on the left and right keep 0.8 of the width, so 16/9 becomes about 1.42; at
        // 90° the value is inverted.
        Assert.Equal(16 / 9d * .8, frame.Aspect(16 / 9d), 9);
        Assert.Equal(1 / (16 / 9d * .8), (frame with { Rotation = 90 }).Aspect(16 / 9d), 9);
    }

    [Fact]
    public void FilterCropsThenMirrorsThenTurnsAndIsEmptyForTheIdentity()
    {
        Assert.Equal("", new FrameAdjustment().FilterBeforeFit());
        // The crop keeps 0.8 of the width (1 − 0.1 − 0.1) and 0.8 of the height (1 − 0.05 − 0.15),
        // offset by the left and top crops; mirror adds hflip and 90° adds transpose=clock, scale
        // adds no filter, and the text ends with a comma.
        Assert.Equal("crop=iw*0.8:ih*0.8:iw*0.1:ih*0.05,hflip,transpose=clock,",
            new FrameAdjustment(2, true, 90, .1, .05, .1, .15).FilterBeforeFit());
    }
}
