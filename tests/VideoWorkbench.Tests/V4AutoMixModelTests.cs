/*
 * Tests that V4AutoMixRecipes.FetchAsync uses the cached recipe when the recipe server cannot be
 * reached, and accepts it only while the stored hash still matches the recipe. Each test points
 * V4ShortDramaProduction.Root at its own temporary folder. Dispose puts the old root back and
 * resets Unreachable.
 */
using VideoWorkbench.Stubs;
using Xunit;

namespace VideoWorkbench.Tests;

public sealed class V4AutoMixModelTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "V4AutoMixModelTests_" + Guid.NewGuid().ToString("N"));
    private readonly string root = V4ShortDramaProduction.Root;

    public V4AutoMixModelTests() => V4ShortDramaProduction.Root = folder;

    public void Dispose()
    {
        V4ShortDramaProduction.Root = root;
        WorkflowRecipes.Unreachable = false;
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    [Fact]
    public async Task UnreachableRecipeServerUsesOnlyTheVerifiedCache()
    {
        var recipe = new V4AutoMixRecipe { Revision = "5.4.2", UpdatedAt = DateTimeOffset.UtcNow.AddDays(-1) };
        // The hash is taken from the recipe itself, so the cache is consistent when it is written.
        var stored = new V4AutoMixRecipeSnapshot { FetchedAt = DateTimeOffset.UtcNow.AddHours(-2), Hash = V4AutoMixRecipes.Hash(recipe), Recipe = recipe };
        // FetchAsync is expected to find the cache at this path under Root, since the assertions
        // below require FromCache.
        var cache = Path.Combine(folder, "服务器方案", "已验证方案-v5.4.json");
        await JsonStore.SaveAsync(cache, stored);
        var messages = new List<string>();

        // The recipe stand-in drops every connection, so the cache is the only source.
        WorkflowRecipes.Unreachable = true;
        var snapshot = await V4AutoMixRecipes.FetchAsync(messages.Add, CancellationToken.None);
        Assert.True(snapshot.FromCache);
        Assert.Equal(stored.Hash, snapshot.Hash);
        Assert.Equal("5.4.2", snapshot.Recipe.Revision);

        // An edited cache no longer matches its hash and is refused.
        await File.WriteAllTextAsync(cache, (await File.ReadAllTextAsync(cache)).Replace("\"MaxSources\":10", "\"MaxSources\":9"));
        // This relies on the saved JSON holding "MaxSources":10 exactly as written. If Replace
        // finds nothing, the cache stays valid and this assertion fails.
        await Assert.ThrowsAsync<IOException>(() => V4AutoMixRecipes.FetchAsync(messages.Add, CancellationToken.None));
    }
}
