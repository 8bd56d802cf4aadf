using System.Runtime.CompilerServices;
using VideoWorkbench.Stubs;
using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>The update check as the start-up path runs it, against the update feed stand-in.</summary>
public sealed class UpdateTests
{
    private static readonly Version Current = typeof(UpdateService).Assembly.GetName().Version!;
    private static StandIn feed = null!;

    /// <summary>UpdateService reads its address once, so the stand-in starts when the test assembly loads.</summary>
    [ModuleInitializer]
    internal static void StartFeed()
    {
        feed = UpdateFeed.StartAsync(Current).GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("VIDEOWORKBENCH_DOWNLOADS_BASE", feed.Address.ToString());
    }

    [Fact]
    public async Task AFeedSignedWithAnotherKeyIsRefusedAndNothingIsOffered()
    {
        Assert.Equal(new Uri(feed.Address, "latest.json").ToString(), UpdateService.Feed);
        var check = new StartupUpdateCheck();
        var error = await Assert.ThrowsAsync<IOException>(() => check.CheckOnceAsync(Current, UpdateService.CheckAsync, CancellationToken.None));
        Assert.Equal("更新清单签名无效，拒绝下载安装。", error.Message);
        Assert.Null(check.TakeWhenReady(true));
    }
}
