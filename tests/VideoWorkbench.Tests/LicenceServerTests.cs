using System.Runtime.CompilerServices;
using VideoWorkbench.Stubs;
using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>
/// Login, the licence check and the relay as the program calls them, against the licence server stand-in, which
/// refuses every call. Credentials go to a file of the test's own.
/// </summary>
public sealed class LicenceServerTests : IDisposable
{
    private const string SessionTarget = "DramaCutAssistant/Account/Session";
    private static StandIn server = null!;
    private static StandIn portal = null!;
    private readonly string credentials = Path.Combine(Path.GetTempPath(), "LicenceServerTests_" + Guid.NewGuid().ToString("N") + ".json");

    /// <summary>
    /// AccountClient reads its address once, so the stand-in starts when the test assembly loads, before any test
    /// touches AccountClient, and every test of the run is behind it.
    /// </summary>
    [ModuleInitializer]
    internal static void StartServer()
    {
        server = LicenceServer.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("VIDEOWORKBENCH_ACCOUNT_SERVER", server.Address.ToString());
        portal = BillingPortal.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("VIDEOWORKBENCH_PORTAL_BASE", portal.Address.ToString());
    }

    public LicenceServerTests()
    {
        CredentialStore.TestFile = credentials;
        AiAccountSetup.Interactive = false;
        Assert.Equal(server.Address.ToString(), AccountClient.Server);
    }

    public void Dispose() { CredentialStore.TestFile = null; File.Delete(credentials); }

    [Fact]
    public async Task LoginIsRefusedWithTheServersMessageAndNothingIsStored()
    {
        var error = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => AccountClient.LoginAsync("tester", "secret-1", true, CancellationToken.None));
        Assert.Equal("该账号未获得授权，请联系管理员开通。", error.Message);
        Assert.Null(AccountClient.User);
        Assert.Equal("", CredentialStore.Load(SessionTarget));
    }

    [Fact]
    public async Task TheLicenceCheckDiscardsAStoredSessionTheServerRefuses()
    {
        CredentialStore.Save("stored-session-token", SessionTarget);
        Assert.False(await AccountClient.RestoreAsync(CancellationToken.None));
        Assert.Null(AccountClient.User);
        Assert.Equal("", CredentialStore.Load(SessionTarget));
    }

    [Fact]
    public async Task TheAccountCentresRefreshIsTheLicenceCheckAndGrantsNothingWithoutALogin()
    {
        // 刷新授权 in the account centre, as after a purchase on the website: no login passes here.
        var error = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new V4AccountServices().RefreshAuthorizationAsync(CancellationToken.None));
        Assert.Equal("请先登录账号。", error.Message);
        Assert.Null(AccountClient.User);
    }

    [Fact]
    public async Task TheAccountCentreShowsTheLicencePlansCheapestFirstWithPaymentNotOpen()
    {
        // 购买授权 in the account centre reads the website catalogue; while it says payment is not open, no checkout starts.
        var catalog = await new V4AccountServices().PlansAsync("license", CancellationToken.None);

        Assert.Equal(("license", false), (catalog.Purpose, catalog.Ready));
        Assert.Equal([("月付授权", "¥30.00", 0), ("年付授权", "¥288.00", 20)], catalog.Plans.Select(plan => (plan.Title, plan.Price, plan.DiscountPercent)));
    }

    [Fact]
    public async Task CloudSubtitleRemovalStopsAtTheRefusedSessionBeforeAnyWork()
    {
        // 清除字幕 on a 4 s clip of the timeline with the cloud chosen: the licence check comes before the clip is cut or relayed.
        AiAccountSetup.Save(AiService.Tornerex, "sk-standin-licence-0123456789");
        CredentialStore.Save("stored-session-token", SessionTarget);
        var folder = TestMedia.Folder("LicenceServerTests");
        try
        {
            var info = await TestMedia.VideoAsync(folder, "原片.mp4", 4);
            var root = Path.Combine(folder, "任务");

            var error = await Assert.ThrowsAsync<IOException>(() => CloudSubtitleRemoval.CleanAsync(TestMedia.Clip(info, 0, 0, 4), [0, .8, 1, .15], root, _ => { }, CancellationToken.None));

            Assert.Equal("请先登录软件，再使用云端处理。", error.Message);
            Assert.Equal("", CredentialStore.Load(SessionTarget));
            Assert.False(Directory.Exists(root));
        }
        finally { Directory.Delete(folder, true); }
    }
}
