/*
 * Moves a user's data, once, from the older per-user folder tree into the newer one. RuntimeRoot
 * picks which tree a component reads from, preferring the new tree unless only the old one exists.
 * RunAsync copies settings and studio files the destination lacks, merges the task lists, and
 * copies history and the resume project while repointing stored paths that led into the old tree.
 * It can also carry over saved credentials, and it writes a marker file last; once that marker
 * exists, later calls return at once.
 */
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;
internal static class V2Migration
{
    internal static string RuntimeRoot(string component)
    {
        string localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string stable = Path.Combine(localApplicationData, "DramaCutAssistant", "v1", component);
        string previous = Path.Combine(localApplicationData, "VideoWorkbench", "V2", component);
        // If neither folder exists, the stable path is returned. The previous path wins only when
        // it exists and the stable one does not.
        return Directory.Exists(stable) || !Directory.Exists(previous) ? stable : previous;
    }
    internal static async Task RunAsync(string? oldRoot = null, string? newRoot = null, bool credentials = true)
    {
        oldRoot ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VideoWorkbench", "V2");
        newRoot ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DramaCutAssistant", "v1");
        string marker = Path.Combine(newRoot, "v2-migration.json");
        // The marker is written only at the end, so a run that throws partway is retried in full
        // next time. CopyIfMissing keeps that retry from overwriting files an earlier run already
        // copied.
        if (File.Exists(marker)) return;
        Directory.CreateDirectory(newRoot);
        var copied = new List<string>();
        // Only files actually copied are recorded, by file name, for the marker.
        void CopyIfMissing(string source, string destination)
        {
            if (!File.Exists(source) || File.Exists(destination)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(source, destination);
            copied.Add(Path.GetFileName(destination));
        }
        foreach (string name in new[] { "tornerex-models.json", "my-voices.json", "preferences.json" }) CopyIfMissing(Path.Combine(oldRoot, name), Path.Combine(newRoot, name));
        foreach (string name in new[] { "general-preferences.json", "workspace-guide.json", "workspace-plan.json", "beginner.json", "smooth-preview.json", "platform-preferences.json", "waveforms.json" }) CopyIfMissing(Path.Combine(oldRoot, "studio", name), Path.Combine(newRoot, "studio", name));
        var oldTasks = await StudioStorage.ReadAsync(Path.Combine(oldRoot, "studio", "tasks.json"), () => new List<StudioTask>());
        string taskFile = Path.Combine(newRoot, "studio", "tasks.json");
        var tasks = await StudioStorage.ReadAsync(taskFile, () => new List<StudioTask>());
        // An old task is added only if no existing task shares its Id. When its Request is not
        // blank, no existing task may have the same Request, ignoring case. For example, an old
        // task with Request "abc" is dropped when an existing task has "ABC", even under a
        // different Id.
        foreach (var item in oldTasks.Where(item => tasks.All(existing => existing.Id != item.Id && (string.IsNullOrWhiteSpace(item.Request) || !string.Equals(existing.Request, item.Request, StringComparison.OrdinalIgnoreCase)))))
        {
            if (item.State == "进行中") item.State = "已暂停";
            tasks.Add(item);
        }
        // tasks.json is rewritten whenever the old list is non-empty, even if every old task was a
        // duplicate.
        if (oldTasks.Count > 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(taskFile)!);
            await JsonStore.SaveAsync(taskFile, tasks);
        }
        string history = Path.Combine(oldRoot, "studio", "history");
        if (Directory.Exists(history))
        {
            foreach (string file in Directory.EnumerateFiles(history, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint }))
            {
                // recent.json is skipped, and only .json and .vwbproject files are copied. Reparse
                // points were already excluded by the enumeration.
                if (Path.GetFileName(file) == "recent.json" || Path.GetExtension(file) is not (".json" or ".vwbproject")) continue;
                string target = Path.Combine(newRoot, "studio", "history", Path.GetRelativePath(history, file));
                bool existed = File.Exists(target);
                CopyIfMissing(file, target);
                // Because existed is read before the copy, only a freshly copied history.json has
                // its paths rewritten. One already in the new tree is left untouched.
                if (!existed && Path.GetFileName(file) == "history.json")
                {
                    var session = await StudioStorage.ReadAsync(target, () => new HistorySession());
                    // The trailing separator keeps a sibling folder such as "history2" from
                    // matching the prefix.
                    string oldArchive = Path.GetFullPath(history) + Path.DirectorySeparatorChar;
                    // For example, "<old>/studio/history/a/v.vwbproject" becomes
                    // "<new>/studio/history/a/v.vwbproject". Relative paths and paths outside the
                    // old history folder are kept as they are.
                    foreach (var version in session.Versions) if (Path.IsPathFullyQualified(version.File) && Path.GetFullPath(version.File).StartsWith(oldArchive, StringComparison.OrdinalIgnoreCase)) version.File = Path.Combine(newRoot, "studio", "history", Path.GetRelativePath(history, version.File));
                    await JsonStore.SaveAsync(target, session);
                }
            }
        }
        string resume = Path.Combine(oldRoot, "updates", "resume-project.txt");
        string newResume = Path.Combine(newRoot, "updates", "resume-project.txt");
        if (File.Exists(resume) && !File.Exists(newResume))
        {
            string path = (await File.ReadAllTextAsync(resume)).Trim(); string updateArchive = Path.GetFullPath(Path.Combine(oldRoot, "updates")) + Path.DirectorySeparatorChar;
            // Only a project that lies inside the old updates folder and still exists is carried
            // over. The new resume file then points to its fixed-name copy.
            if (Path.IsPathFullyQualified(path) && Path.GetFullPath(path).StartsWith(updateArchive, StringComparison.OrdinalIgnoreCase) && File.Exists(path))
            {
                string copiedProject = Path.Combine(newRoot, "updates", "V2升级前项目.vwbproject");
                CopyIfMissing(path, copiedProject);
                await File.WriteAllTextAsync(newResume, copiedProject);
            }
        }
        if (credentials)
        {
            foreach (string name in new[] { "Tornerex/ApiKey", "MiniMax/ApiKey", "Account/Session" })
            {
                string target = "DramaCutAssistant/" + name;
                // A credential is copied from the old prefix only when the new entry is blank, and
                // blank old values are not copied.
                if (string.IsNullOrWhiteSpace(CredentialStore.Load(target)))
                {
                    string old = CredentialStore.Load("VideoWorkbench/" + name);
                    if (!string.IsNullOrWhiteSpace(old)) CredentialStore.Save(old, target);
                }
            }
        }
        // The marker records the run time, the copied file names and the number of old tasks read.
        await JsonStore.SaveAsync(marker, new { At = DateTimeOffset.UtcNow, Copied = copied, Tasks = oldTasks.Count, CredentialsMigrated = true }, default);
    }
}
