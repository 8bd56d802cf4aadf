/*
 * Checks JsonStore against a temporary folder of each test's own, which Dispose deletes. A save
 * creates the missing folders and writes exactly the serialized text. A failed save keeps the
 * earlier file and leaves nothing else in the folder. CreateNew writes only when the file is
 * absent. Versioned records load only under the revision they were saved with.
 */
using System.Text.Json;
using Xunit;

namespace VideoWorkbench.Tests;

public sealed class JsonStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own fresh folder name.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "JsonStoreTests_" + Guid.NewGuid().ToString("N"));

    public sealed record Record(string Name, double Seconds);
    /// <summary>
    /// Revision starts at 1, the revision the later loads accept or refuse.
    /// </summary>
    public sealed class Receipt { public int Revision { get; set; } = 1; public string TaskId { get; set; } = ""; }

    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    [Fact]
    public async Task SavedFileReadsBackAndMatchesTheSerializedForm()
    {
        // Neither folder exists yet, so the save itself must create both.
        var path = Path.Combine(folder, "记录", "任务.json");
        var value = new Record("第一集", 12.5);
        await JsonStore.SaveAsync(path, value);
        Assert.Equal(value, JsonSerializer.Deserialize<Record>(await File.ReadAllTextAsync(path), JsonStore.Options));
        // Fingerprints are hashes of the serialized form, so the file holds exactly that text.
        Assert.Equal(JsonSerializer.Serialize(value, JsonStore.Options), await File.ReadAllTextAsync(path));
    }

    [Fact]
    public async Task FailedSaveLeavesTheGoodFileAndNoTemporaryFile()
    {
        var path = Path.Combine(folder, "任务.json");
        await JsonStore.SaveAsync(path, new Record("好", 1), CancellationToken.None);
        var good = await File.ReadAllTextAsync(path);
        // A NaN value makes serialization throw after the first save has left a good file.
        await Assert.ThrowsAnyAsync<ArgumentException>(() => JsonStore.SaveAsync(path, new Record("坏", double.NaN), CancellationToken.None));
        Assert.Equal(good, await File.ReadAllTextAsync(path));
        // Only the target remains, so no temporary file from the failed save is left.
        Assert.Equal([path], Directory.GetFiles(folder));
    }

    [Fact]
    public void CreateNewNeverOverwrites()
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "request.json");
        Assert.True(JsonStore.CreateNew(path, "{\"a\":1}"));
        Assert.False(JsonStore.CreateNew(path, "{\"a\":2}"));
        Assert.Equal("{\"a\":1}", File.ReadAllText(path));
    }

    [Fact]
    public async Task VersionedRecordIsRefusedUnderAnotherRevision()
    {
        var path = Path.Combine(folder, "下载记录.json");
        // With no file yet, the load returns the factory's value, whose TaskId is "".
        Assert.Equal("", (await JsonStore.LoadVersionedAsync(path, 1, () => new Receipt(), CancellationToken.None)).TaskId);
        Assert.True(await JsonStore.SaveVersionedAsync(path, new Receipt { TaskId = "t-1" }, CancellationToken.None));
        Assert.Equal("t-1", (await JsonStore.LoadVersionedAsync(path, 1, () => new Receipt(), CancellationToken.None)).TaskId);
        // The record saved under Revision 1 is refused as an IOException when revision 2 is asked
        // for.
        await Assert.ThrowsAsync<IOException>(() => JsonStore.LoadVersionedAsync(path, 2, () => new Receipt(), CancellationToken.None));
    }
}
