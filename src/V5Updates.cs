using System.IO;
using System.Windows;

namespace VideoWorkbench;

/// <summary>
/// 「检查更新」 of the one-click workbench: the same signed feed, dialog and installers as the V5
/// home. Once the dialog has an update ready, save keeps the open task, then the update starts
/// after this process exits; true tells the window to close.
/// </summary>
internal static class V5Updates
{
    internal static async Task<bool> ShowAsync(Window owner, Func<Task> save)
    {
        var dialog = new UpdateDialog(UpdateService.CheckAsync) { Owner = owner };
        if (dialog.ShowDialog() != true) return false;
        await save();
        if (dialog.Plan is not null) await IncrementalUpdate.LaunchAsync(dialog.Plan);
        else await UpdateService.LaunchInstallerAsync(dialog.Installer, Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
        return true;
    }
}
