/*
 * Manages the window's account menu and imports episode files into the current task.
 * AccountMenuScope holds the window, a profile-refresh delegate and the menu controls. Opening the
 * menu refreshes the profile and then copies the label and status text into it. Account changes
 * are queued onto the window's dispatcher, and the handler is detached when the window closes.
 * Logging out needs the window idle and a confirmation, saves any open job, then closes the
 * window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace VideoWorkbench;

internal sealed partial class V4AutoMixWindow
{
    private sealed partial class AccountMenuScope
    {
        /// <summary>
        /// The null! fields must be assigned before any handler runs.
        /// </summary>
        internal V4AutoMixWindow window = null!; internal Action refreshProfile = null!; internal ContextMenu menu = null!; internal Button button = null!; internal TextBlock label = null!, status = null!, menuName = null!, menuStatus = null!;
        internal void OnAccountButtonClick(object sender, RoutedEventArgs e)
        {
            refreshProfile();
            menu.PlacementTarget = button;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        internal void OnMenuOpened(object sender, RoutedEventArgs e)
        {
            refreshProfile();
            // The refresh runs first so the menu copies the updated label text.
            menuName.Text = label.Text;
            menuName.ToolTip = label.Text;
            menuStatus.Text = status.Text;
        }

        internal void OnAccountChanged()
        {
            // Nothing is queued once the dispatcher has begun shutting down.
            if (!window.Dispatcher.HasShutdownStarted)
            {
                // Changed may be raised off the UI thread, so the refresh is queued onto the
                // window's dispatcher.
                window.Dispatcher.BeginInvoke(refreshProfile);
            }
        }

        internal void OnWindowClosed(object sender, EventArgs e)
        {
            // Detaches from the static event so it stops referencing this scope after the window
            // closes.
            AccountClient.Changed -= OnAccountChanged;
        }

        internal void OnRefreshRequested(object sender, RoutedEventArgs e)
        {
            refreshProfile();
        }

        internal async Task LogoutAndCloseAsync()
        {
            window.RequireIdle();
            if (window.diagnostic)
            {
                return;
            }
            if (MessageBox.Show(window, "保存当前任务并退出登录？", "退出登录", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK)
            {
                return;
            }
            if (window.job != null)
            {
                // Saving only happens when a job exists.
                await window.SaveCurrentAsync();
            }
            await AccountClient.LogoutAsync();
            window.closingAfterSave = true;
            window.Close();
        }
    }

    private sealed class GuardedMenuAction
    {
        public Func<Task> action;
        public AccountMenuScope owner;

        /// <summary>
        /// async void because it is a click handler.
        /// </summary>
        internal async void OnClick(object sender, RoutedEventArgs e)
        {
            await owner.window.GuardAsync(action);
        }
    }

    private async Task ImportEpisodeFilesAsync(IEnumerable<string> files, bool? confirmedEpisodes, string root)
    {
        RequireIdle();
        // Full paths make the case-insensitive matching against stored source paths line up.
        string[] ordered = V5CommonWorkflow.OrderedFiles(files.Select(System.IO.Path.GetFullPath));
        if (ordered.Length == 0)
        {
            return;
        }
        if (ordered.Length > 10)
        {
            throw new IOException("一次最多导入10集，请分组处理；已有任务和原片保持不变。");
        }
        HashSet<string> existing = (job?.Session.Sources.Select(value => value.Info.Path) ?? Array.Empty<string>())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // If every file is already a source, the task is left untouched.
        if (ordered.All(existing.Contains))
        {
            footerNotice.Text = "这些视频已经在当前任务中，已有结果继续保留。";
            return;
        }
        // Existing sources keep their Number order and new files are appended, e.g. existing A,B
        // plus B,C gives A,B,C.
        string[] merged = (job?.Session.Sources.OrderBy(value => value.Number).Select(value => value.Info.Path) ?? Array.Empty<string>())
            .Concat(ordered)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // A second cap applies after merging, so 7 existing plus 4 new files throws.
        if (merged.Length > 10)
        {
            throw new IOException("当前列表最多10集，请先移除不需要的分集，或新建下一组任务。");
        }
        V4AutoMixOptions options = ReadOptions();
        if (merged.Length > 1 && !ConfirmEpisodeSources(merged, confirmedEpisodes))
        {
            footerNotice.Text = "已取消多集导入。不同短剧请分别新建任务，旧任务保持不变。";
            return;
        }
        // A single source needs no confirmation.
        options.EpisodesConfirmed = merged.Length > 1;
        await ReplaceSourcesAsync(merged, options, "读取导入分集", "分集已导入，请核对列表集序，再点击右下角“一键制作并检测”。", root, null);
    }
}
