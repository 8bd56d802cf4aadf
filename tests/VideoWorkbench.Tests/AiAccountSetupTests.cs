/*
 * Checks how stored AI service keys gate work. Each test points CredentialStore at its own
 * temporary JSON file and turns prompts off, so a missing key ends in IOException rather than a
 * prompt. A saved key is read back trimmed.
 */
using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>
/// The store is pointed at a file of the test's own, so no real key is read, replaced or removed.
/// </summary>
public sealed class AiAccountSetupTests : IDisposable
{
    private readonly string file = Path.Combine(Path.GetTempPath(), "AiAccountSetupTests_" + Guid.NewGuid().ToString("N") + ".json");

    public AiAccountSetupTests() { CredentialStore.TestFile = file; AiAccountSetup.Interactive = false; }

    public void Dispose() { CredentialStore.TestFile = null; File.Delete(file); }

    [Fact]
    public void MissingKeyIsRefusedWhenNotInteractive()
    {
        Assert.Throws<IOException>(() => AiAccountSetup.Ensure(AiService.VolcArk, CancellationToken.None));
        Assert.Throws<IOException>(() => AiAccountSetup.Key(AiService.Tornerex));
    }

    [Fact]
    public void DubbingNeedsBothAccountsAndCreativeWorkOnlyTornerex()
    {
        AiAccountSetup.Save(AiService.Tornerex, " sk-tornerex-test ");
        // Save trimmed the surrounding spaces. With only this key stored, Ensure passes for
        // AiService.Video but throws for AiService.Both.
        Assert.Equal("sk-tornerex-test", AiAccountSetup.Key(AiService.Tornerex, CancellationToken.None));
        AiAccountSetup.Ensure(AiService.Video, CancellationToken.None);
        Assert.Throws<IOException>(() => AiAccountSetup.Ensure(AiService.Both, CancellationToken.None));
    }
}
