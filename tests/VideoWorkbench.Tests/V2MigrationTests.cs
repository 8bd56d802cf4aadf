/*
 * Checks that V2Migration.RunAsync moves an old data root into a new one. Preferences are copied
 * as they are, a running task becomes paused, history version paths are pointed into the new root
 * and a stored key moves to its new credential name. A marker from the first run stops a second
 * run from copying anything again. CredentialStore is pointed at a file in the test folder, so
 * keys stay inside it.
 */
using System.Text.Json;
using Xunit;

namespace VideoWorkbench.Tests;

public sealed class V2MigrationTests : IDisposable
{
    private readonly string folder = TestMedia.Folder("v2-migration");

    public V2MigrationTests() => CredentialStore.TestFile = Path.Combine(folder, "credentials.json");

    public void Dispose()
    {
        CredentialStore.TestFile = null;
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    [Fact]
    public async Task OldSettingsTasksHistoryAndKeysMoveOnceToTheNewFolder()
    {
        string oldRoot = Path.Combine(folder, "VideoWorkbench", "V2"), newRoot = Path.Combine(folder, "DramaCutAssistant", "v1");
        var history = Directory.CreateDirectory(Path.Combine(oldRoot, "studio", "history", "会话1")).FullName;
        File.WriteAllText(Path.Combine(oldRoot, "preferences.json"), "{\"theme\":\"dark\"}");
        var running = new StudioTask { Name = "旧任务", State = "进行中", Request = "剪辑第一集" };
        await JsonStore.SaveAsync(Path.Combine(oldRoot, "studio", "tasks.json"), new List<StudioTask> { running });
        File.WriteAllText(Path.Combine(history, "v1.vwbproject"), "{}");
        // The version path points into the old root. The later check that it points into the new
        // root proves the migration rewrote it.
        await JsonStore.SaveAsync(Path.Combine(history, "history.json"), new HistorySession { Versions = [new HistoryVersion { File = Path.Combine(history, "v1.vwbproject") }] });
        // Saved under the old target name, so loading it under the new name shows the key was
        // moved.
        CredentialStore.Save("sk-old", "VideoWorkbench/Tornerex/ApiKey");

        await V2Migration.RunAsync(oldRoot, newRoot, true);

        Assert.Equal("{\"theme\":\"dark\"}", File.ReadAllText(Path.Combine(newRoot, "preferences.json")));
        var task = Assert.Single(JsonSerializer.Deserialize<List<StudioTask>>(File.ReadAllText(Path.Combine(newRoot, "studio", "tasks.json")), JsonStore.Options)!);
        // The Id survives the move, while the state changes from 进行中 to 已暂停.
        Assert.Equal((running.Id, "已暂停"), (task.Id, task.State));
        var session = JsonSerializer.Deserialize<HistorySession>(File.ReadAllText(Path.Combine(newRoot, "studio", "history", "会话1", "history.json")), JsonStore.Options)!;
        Assert.Equal(Path.Combine(newRoot, "studio", "history", "会话1", "v1.vwbproject"), session.Versions[0].File);
        Assert.True(File.Exists(session.Versions[0].File));
        Assert.Equal("sk-old", CredentialStore.Load("DramaCutAssistant/Tornerex/ApiKey"));

        // The marker keeps a second start from bringing back what the user has since changed.
        File.WriteAllText(Path.Combine(newRoot, "preferences.json"), "{}");
        // Both a change and a deletion are made, so the rerun would show up either as overwritten
        // preferences or as a recreated tasks file.
        File.Delete(Path.Combine(newRoot, "studio", "tasks.json"));
        await V2Migration.RunAsync(oldRoot, newRoot, true);
        Assert.Equal("{}", File.ReadAllText(Path.Combine(newRoot, "preferences.json")));
        Assert.False(File.Exists(Path.Combine(newRoot, "studio", "tasks.json")));
    }
}
