/*
 * Moves the beginner flow forward, installs a finished composition as the editable project, edits
 * the project cover, and sends workflow tool entries to their openers. Applying a result saves the
 * studio first. It then gathers one library job per distinct non-audio source inside background
 * work, and checks again that editing is still allowed before it pushes an undo state and replaces
 * the composition. The cover and tool paths use the same edit lock and exit and logout flags.
 */
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using System.Collections.Concurrent;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using NAudio.Wave;
using System.Media;
using System.Windows.Shapes;
using D = System.Drawing;
using Button = System.Windows.Controls.Button;
using Drawing = System.Drawing.Drawing2D;
using RegistryKey = Microsoft.Win32.RegistryKey;
using SystemColors = System.Windows.SystemColors;
using SystemIcons = System.Drawing.SystemIcons;
using Path = System.IO.Path;

namespace VideoWorkbench;

public sealed partial class MainWindow : Window
{
    async Task ExitBeginnerEditorAsync()
    {
        // While the inline editor is open, this call only closes it and the step does not advance.
        if (beginnerInlineEditor) { CloseBeginnerEditor(); return; }
        // On the first step, going on needs at least one video or image clip, so a composition
        // with only audio clips counts as empty.
        if (beginnerStep == 0 && (composition is null ||
            !composition.Clips.Any(c => c.Info.Kind != MediaKind.Audio)))
        {
            beginnerNotice.Text = "请先添加视频或图片，再进入下一步。";
            beginnerAdd.Focus();
            return;
        }
        // The step is clamped to the last stage, so on the final step the same step is shown
        // again; the draft is saved after the step changes.
        ShowBeginnerStep(Math.Min(beginnerStep + 1, BeginnerStages.All.Length - 1));
        await SaveBeginnerDraftSafelyAsync();
    }
    async Task ApplyBeginnerPreviewAsync(CompositionProject result, Guid? selectedTrack, string success)
    {
        await SaveStudioAsync("应用处理结果前", true);
        // Validation and the edit-lock check both run before any work, so a failing result throws
        // without touching the library.
        result.Validate(false);
        if (!EditUnlocked) throw new ArgumentException("当前项目不可编辑。");
        var loaded = new List<TranscodeJob>();
        await WorkAsync(token =>
        {
            foreach (var clip in result.Clips)
            {
                // Audio clips get no library job.
                if (clip.Info.Kind == MediaKind.Audio) continue;
                token.ThrowIfCancellationRequested();
                // An existing library item is reused when its path matches case-insensitively and
                // its media is unchanged. Otherwise a new one is made, so each path gets only one
                // library entry.
                if (loaded.Any(j => string.Equals(j.Source, clip.Source, StringComparison.OrdinalIgnoreCase))) continue;
                loaded.Add(jobs.FirstOrDefault(j => string.Equals(j.Source, clip.Source, StringComparison.OrdinalIgnoreCase) && j.Info == clip.Info)
                    ?? new TranscodeJob { Source = clip.Source, Info = clip.Info });
            }
            return Task.CompletedTask;
        }, "处理当前工程");
        // The awaited work may outlast the session, so state is checked again; the project is left
        // untouched.
        if (!EditUnlocked || loggingOut || exiting)
            throw new OperationCanceledException("项目已退出或不可编辑，已生成工作文件保留。");
        // The undo entry is built before the library and composition change, with a new list of
        // the current jobs and the current preview path.
        var next = TrackState() with { Library = jobs.ToList(), Preview = previewPath };
        trackUndo.Push(next); trackRedo.Clear();
        foreach (var item in loaded)
        {
            // A job with the same path, compared case-insensitively, is removed before the new one
            // is added, so a reused job moves to the end of the list.
            var old = jobs.FirstOrDefault(j => string.Equals(j.Source, item.Source, StringComparison.OrdinalIgnoreCase));
            if (old is not null) jobs.Remove(old);
            jobs.Add(item);
            // Only jobs that have no thumbnail yet are queued for one.
            if (item.Thumbnail is null) QueueImportThumbnail(item);
        }
        composition = result.Clone();
        compositionSelectedTrack = selectedTrack;
        // The selected clip becomes the first clip of the first non-audio track, or null when
        // there is none.
        compositionSelectedClip = composition.Tracks.FirstOrDefault(t => !t.AudioOnly)?.Clips.FirstOrDefault()?.Id;
        editCursor = 0;
        CompositionChanged();
        status.Text = success;
    }
    async Task EditCoverAsync()
    {
        if (!EditUnlocked) throw new ArgumentException("请先继续编辑，再修改封面。");
        ActivateComposition();
        var first = composition.Clips.FirstOrDefault(c => c.Info.Kind != MediaKind.Audio);
        var ratio = ReadOptions().AspectRatio;
        // Example: with "source", a first visual clip of display aspect 1.78 gives "16:9", while
        // aspect 1 or no visual clip gives "9:16".
        if (ratio == "source") ratio = first is not null && first.Info.DisplayAspect > 1 ? "16:9" : "9:16";
        var dialog = new CoverDialog(composition.Cover, ratio) { Owner = this };
        activeCoverDialog = dialog; licenseTimer.Stop();
        bool? result; try { result = ShowStudioTool(dialog); await dialog.Completion; }
        finally { activeCoverDialog = null; if (!diagnostic && !loggingOut && !exiting) licenseTimer.Start(); }
        // The state is checked again after the dialog closes, because logout or exit may have
        // started while it was open.
        if (result != true || !EditUnlocked || exiting || loggingOut) return;
        if (dialog.Removed)
        {
            ApplyCompositionEdit(p => p.Cover = null);
            status.Text = "项目封面已移除，原封面文件保留，可撤销。";
            return;
        }
        if (dialog.Result is { } asset) ApplyCover(asset);
    }
    async Task RunWorkflowToolAsync(WorkflowToolSpec spec)
    {
        // Fixed entries are matched exactly first. For a "tool:" entry, the text after the
        // five-character prefix is the lookup key.
        if (spec.Entry == "soundpack") { ShowSoundToolPack(); return; }
        if (spec.Entry == "snapshot") { await OpenEngineeringSnapshotAsync(); return; }
        if (spec.Entry == "transcode") { await OpenProductTranscodeAsync(); return; }
        if (spec.Entry.StartsWith("tool:", StringComparison.Ordinal))
        {
            if (!guidedTools.TryGetValue(spec.Entry[5..], out var guided))
                throw new IOException("这个功能当前不可用，请从全部工具重新选择。");
            ShowProductEditor(); UpdateToolDetails();
            // A disabled tool is not opened: the tool list is filtered by its name and its tooltip
            // is shown as the reason.
            if (!guided.Original.IsEnabled)
            {
                toolCategories["全部"].IsChecked = true;
                toolSearch.Text = spec.Name;
                status.Text = guided.Original.ToolTip?.ToString() ?? "请先导入视频并加入时间轴。";
                return;
            }
            await guided.Open(); return;
        }
        // Smart replace needs at least one real video clip, and images do not count.
        if (spec.Entry == "character" &&
            (composition is null || !composition.Clips.Any(c => c.Info.Kind == MediaKind.Video)))
        {
            ShowProductEditor();
            toolCategories["全部"].IsChecked = true;
            toolSearch.Text = "智能换人";
            status.Text = "智能换人：请先导入视频并加入时间轴，再选择人物照片。";
            return;
        }
        await OpenUtilityAsync(spec.Entry);
    }
    async Task OpenProductTranscodeAsync()
    {
        var dialog = new ProductTranscodeDialog { Owner = this };
        if (composition is not null && composition.Clips.Any(c => c.Info.Kind != MediaKind.Audio))
        {
            var document = await PrepareStandaloneInputAsync(StudioDocument());
            // When preparation returns null, the dialog is never shown.
            if (document is null) return;
            await dialog.AddPathsAsync(document.Library.Select(i => i.Path));
        }
        dialog.ShowDialog();
    }

}
