namespace VideoWorkbench;

/// <summary>
/// The packaging applied to a project: how far the intro moved the content, and the tracks it
/// added, so that the packaging can be removed again.
/// </summary>
public sealed record PackagingState(double IntroSeconds, List<Guid> Tracks);
