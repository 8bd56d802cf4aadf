/*
 * Checks that fetching the auto-mix recipe returns the v5.4 recipe from a locally started recipe
 * server and writes a verified cache copy. The module initializer starts that server once and
 * points the config base variable at it. Each test instance then swaps the production root for its
 * own temporary folder and restores it on dispose.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using VideoWorkbench.Stubs;
using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>The production recipe as the one-click run fetches it, from the workflow recipe stand-in.</summary>
public sealed class WorkflowRecipesTests : IDisposable
{
    private static StandIn recipes = null!;
    /// <summary>
    /// Keeps the original root so Dispose can put it back for later tests.
    /// </summary>
    private readonly string root = V4ShortDramaProduction.Root;
    private readonly string folder = Directory.CreateTempSubdirectory("WorkflowRecipesTests_").FullName;

    /// <summary>V4AutoMixRecipes reads its addresses once, so the stand-in starts when the test assembly loads.</summary>
    [ModuleInitializer]
    internal static void StartRecipes()
    {
        recipes = WorkflowRecipes.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("VIDEOWORKBENCH_CONFIG_BASE", recipes.Address.ToString());
    }

    public WorkflowRecipesTests() => V4ShortDramaProduction.Root = folder;

    public void Dispose()
    {
        V4ShortDramaProduction.Root = root;
        // A recursive delete also removes the cached recipe written during the test.
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task TheNewestRecipeIsTakenFromTheServerAndCachedVerified()
    {
        // The progress callback is ignored here.
        var snapshot = await V4AutoMixRecipes.FetchAsync(_ => { }, CancellationToken.None);
        Assert.Equal(new Uri(recipes.Address, "assets/workflow-v5.4.json").ToString(), snapshot.Url);
        Assert.False(snapshot.FromCache);
        Assert.Equal("segmented-v1", snapshot.Recipe.DurationStrategy);
        Assert.StartsWith("5.4.0.", snapshot.Recipe.Revision);
        // The cache path sits under the swapped root, so finding it there shows the fetch wrote
        // into this test's folder.
        var cache = Path.Combine(folder, "服务器方案", "已验证方案-v5.4.json");
        var cached = JsonSerializer.Deserialize<V4AutoMixRecipeSnapshot>(await File.ReadAllTextAsync(cache), JsonStore.Options)!;
        // Validate must accept the reloaded copy, and the matching hash ties it to the fetched
        // snapshot.
        V4AutoMixRecipes.Validate(cached);
        Assert.Equal(snapshot.Hash, cached.Hash);
    }
}
