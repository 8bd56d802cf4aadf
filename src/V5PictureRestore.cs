namespace VideoWorkbench;

/// <summary>Cloud repair of weak shots (火山弱画质片段修复 · 极速1080p30).</summary>
internal static class V5PictureRestore
{
    /// <summary>At most 3 shots and together at most 20 seconds or 30% of the film, whichever is less.</summary>
    internal const int MaximumShots = 3;

    internal static double MaximumSeconds(double filmSeconds) =>
        double.IsFinite(filmSeconds) && filmSeconds > 0 ? Math.Min(20, filmSeconds * .3) : 0;
}
