namespace VideoWorkbench;

/// <summary>
/// The automatic update check of one session: the feed is asked at most once, a newer release is
/// held until the workspace is idle, and it is offered once. A manual check dismisses it.
/// </summary>
internal sealed class StartupUpdateCheck
{
    private Task? check;
    private bool dismissed;

    internal UpdateRelease? Pending { get; private set; }

    internal Task CheckOnceAsync(Version current, Func<CancellationToken, Task<UpdateRelease>> fetch, CancellationToken token)
    {
        // A failed or cancelled check may be tried again; a completed one is not repeated.
        if (check is null || check.IsFaulted || check.IsCanceled) check = RunAsync(current, fetch, token);
        return check;
    }

    private async Task RunAsync(Version current, Func<CancellationToken, Task<UpdateRelease>> fetch, CancellationToken token)
    {
        var release = await fetch(token);
        if (!dismissed && Version.TryParse(release.Version, out var version) && version > current) Pending = release;
    }

    /// <summary>
    /// Hands out the pending release only when the caller is ready for it, and only once.
    /// </summary>
    internal UpdateRelease? TakeWhenReady(bool ready)
    {
        if (!ready || dismissed || Pending is null) return null;
        var release = Pending;
        Pending = null;
        return release;
    }

    internal void Dismiss()
    {
        dismissed = true;
        Pending = null;
    }
}
