/*
 * Exercises StartupUpdateCheck's one-shot offer. CheckOnceAsync fetches at most once per instance
 * and keeps a newer release in Pending. TakeWhenReady hands that release out only when passed
 * true, and only once. An equal version, or a call to Dismiss, leaves nothing to offer.
 */
using Xunit;

namespace VideoWorkbench.Tests;

public sealed class StartupUpdateCheckTests
{
    private static UpdateRelease Release(string version) =>
        new("VideoWorkbenchV2", version, "https://downloads.example/downloads/v2/setup.exe", 1, new string('0', 64), "修复问题", "2026-01-01");

    [Fact]
    public async Task NewerReleaseWaitsForAnIdleWorkspaceAndIsOfferedOnce()
    {
        var check = new StartupUpdateCheck();
        var calls = 0;
        Task<UpdateRelease> Fetch(CancellationToken token) { calls++; return Task.FromResult(Release("5.2.0")); }
        await check.CheckOnceAsync(new Version(5, 1, 0), Fetch, default);
        await check.CheckOnceAsync(new Version(5, 1, 0), Fetch, default);
        // The second CheckOnceAsync does not call Fetch again.
        Assert.Equal(1, calls);
        // A false argument hands nothing out but keeps the release for the next call with true.
        Assert.Null(check.TakeWhenReady(false));
        Assert.Equal("5.2.0", check.TakeWhenReady(true)?.Version);
        Assert.Null(check.TakeWhenReady(true));
    }

    [Fact]
    public async Task SameVersionOrManualCheckOffersNothing()
    {
        var same = new StartupUpdateCheck();
        await same.CheckOnceAsync(new Version(5, 2, 0), _ => Task.FromResult(Release("5.2.0")), default);
        Assert.Null(same.Pending);
        var dismissed = new StartupUpdateCheck();
        await dismissed.CheckOnceAsync(new Version(5, 1, 0), _ => Task.FromResult(Release("5.2.0")), default);
        dismissed.Dismiss();
        Assert.Null(dismissed.TakeWhenReady(true));
    }
}
