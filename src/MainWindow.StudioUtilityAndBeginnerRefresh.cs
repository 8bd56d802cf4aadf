/*
 * Opens a studio feature as a dialog on a composition and applies what it returns, and refreshes
 * the beginner panel from the current project and its task. ShowStudioUtilityAsync checks for
 * shutdown and a running edit, saves the studio, can swap in a prepared standalone copy, hosts the
 * dialog, saves any accepted result to a new project file, applies it, then runs follow-ups for
 * each dialog type that can chain into further features. RefreshBeginnerAsync uses a flag to avoid
 * running twice at once and always updates the controls at the end.
 */
using Microsoft.Win32;
using Microsoft.VisualBasic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;
using System.Text.Json.Nodes;
using WinForms = System.Windows.Forms;

namespace VideoWorkbench;

public sealed partial class MainWindow : Window
{
    private async Task ShowStudioUtilityAsync(string entry, CompositionDocument? document = null, string? folder = null)
    {
        if (UtilityWorkspacesStopping) throw new IOException("正在保存并结束当前工作，请稍后再打开功能。");
        CompositionDocument selected;
        if (!EditorOperationIdle) throw new IOException("请先等待当前操作结束，再打开功能。");
        selected = document ?? StudioDocument();
        // Entries in this list skip project validation; any other entry validates the selected
        // project first.
        if (!new[] { "watermarkremove", "smartmix", "videomix", "dramamix", "shotflow", "keyframe", "dialogue", "effects", "cleanup", "repaint", "diagram", "reframe", "categorymix", "textrewrite", "assetremake", "contentextract", "duplicates", "reuseavoid", "guide", "brand", "broll", "proxy", "angle", "transport", "search", "bridge", "materialpick", "freezereview" }.Contains(entry))
            selected.Project.Validate(false);
        await SaveStudioAsync("使用新功能前", true);
        // With no clip selected, Guid.Empty is passed to the dialog as the source clip.
        Guid sourceClipId = SelectedCompositionClip?.Id ?? Guid.Empty;
        // The standalone copy is made only when the caller supplied neither a document nor a
        // folder, the entry needs it, and the project has at least one non-audio clip.
        if (document == null && folder == null && StandaloneTimelineInput.Needed(entry)
            && selected.Project.Clips.Any(clip => clip.Info.Kind != MediaKind.Audio))
        {
            var prepared = await PrepareStandaloneInputAsync(selected);
            // A null copy ends the call before any dialog is created.
            if (prepared == null) return;
            selected = prepared;
            sourceClipId = selected.Project.Clips.First().Id;
            folder = StudioQueue.New("当前编辑视频", "utility").Folder;
            await StandaloneTimelineInput.SeedAsync(entry, selected, folder, CancellationToken.None);
        }
        var dialog = CreateUtilityDialog(entry, selected, sourceClipId, SelectedGroupClips, folder);
        dialog.Owner = this;
        // Registration is undone in the finally block, so a dialog that throws while hosted is
        // still removed.
        RegisterUtilityWorkspace(dialog);
        try
        {
            // The menu workbench hosts the dialog when it exists and either the product home is
            // visible or a dialog for the same entry is already open; otherwise it is shown as a
            // standalone tool. Only a true result counts as accepted.
            bool accepted = (menuWorkbench != null
                && (productHome?.Visibility == Visibility.Visible || menuWorkbench.Dialogs.Any(item => item.FeatureEntry == entry))
                ? await menuWorkbench.HostAsync(dialog)
                : ShowStudioTool(dialog)) == true;
            // Closing the host does not mean the dialog's work is done, so Completion is awaited
            // before any result is read.
            await dialog.Completion;
            // The suppress flag is checked again after each await because it can be set while the
            // code waits.
            if (SuppressUtilityWorkspaceFollowup) return;
            if (accepted && dialog.Result != null)
            {
                // The GUID in "N" format adds 32 hex digits to the name, so each applied result
                // gets its own file.
                string changed = System.IO.Path.Combine(StudioStorage.Root, $"应用编辑_{Guid.NewGuid():N}.vwbproject");
                Directory.CreateDirectory(StudioStorage.Root);
                await JsonStore.SaveAsync(changed, dialog.Result);
                if (SuppressUtilityWorkspaceFollowup) return;
                await ApplyStudioFileAsync(changed);
                if (!SuppressUtilityWorkspaceFollowup) ShowProductEditor();
            }
            // 字幕页可要求跳转；跳转无条件发生，且不依赖是否改稿。
            if (dialog is CaptionToolsDialog textResult && textResult.Jump is double jump)
            {
                // A jump past the end or before zero is clamped: a jump of 125 with a 90-second
                // composition puts the cursor at 90.
                editCursor = Math.Clamp(jump, 0, composition.Duration);
                DrawTimeline();
                QueueCompositionPreview(editCursor);
            }
            if (dialog is GuideDialog guideResult) switch (guideResult.Next)
                {
                    case "import": await AddFilesAsync(); break;
                    case "settings": await OpenTornerexSettingsAsync(); break;
                    case "transport": await OpenUtilityAsync("transport"); break;
                    case "update": await CheckUpdateAsync(); break;
                }
            // The preview identity is reset, and a preview is queued again only when the
            // composition has clips.
            if (dialog is SmoothPreviewDialog) { smoothPreviewIdentity = ""; if (composition?.Clips.Any() == true) QueueCompositionPreview(editCursor); }
            if (SuppressUtilityWorkspaceFollowup) return;
            if (dialog is ReuseAvoidDialog { HandoffFolder: { } smartMixHandoff })
                await OpenUtilityAsync("smartmix", selected, smartMixHandoff);
            if (dialog is MaterialSelectionDialog { HandoffDocument: { } chosen, HandoffFolder: { } pickedFolder })
                await OpenUtilityAsync("videomix", chosen, pickedFolder);
            if (dialog is TextRewriteDialog { SmartMixInputs.Count: > 0 } rewriteResult)
            {
                // The rewrite inputs are saved as a task, and the returned path is passed to the
                // smart mix feature as its folder.
                string task = await SaveRewriteSmartMixTaskAsync(selected, rewriteResult.SmartMixInputs);
                if (!SuppressUtilityWorkspaceFollowup)
                    await OpenUtilityAsync("smartmix", selected, task);
            }
        }
        finally { UnregisterUtilityWorkspace(dialog); }
    }

    private async Task RefreshBeginnerAsync()
    {
        if (beginnerRefreshing || !beginnerReady || exiting) return;
        beginnerRefreshing = true;
        try
        {
            beginnerAccount.Text = AccountClient.User?.Username ?? "小白模式";
            // Audio clips are not counted as picture sources, and a null composition gives an
            // empty array.
            CompositionClip[] sources = composition?.Clips.Where(clip => clip.Info.Kind != MediaKind.Audio).ToArray()
                ?? Array.Empty<CompositionClip>();
            beginnerSource.Text = sources.Length == 0 ? "还没有添加画面素材"
                : sources.Length == 1 ? System.IO.Path.GetFileName(sources[0].Source) : $"当前项目 · {sources.Length} 个画面片段";
            beginnerSourceDetail.Text = sources.Length == 0
                ? "添加视频、图片和声音，也可以直接拖入文件。"
                : $"画面 {composition!.Duration:0.##} 秒 · {(BeginnerProduction.HasSound(composition) ? "有声音" : "无声音")} · 可直接制作当前项目";
            RefreshBeginnerMaterialCards();
            // The title is filled only while it is empty, so text the user typed is kept. It is
            // cut to 40 characters.
            if (sources.Length > 0 && beginnerTitle.Text.Length == 0)
            {
                string name = System.IO.Path.GetFileNameWithoutExtension(sources[0].Source);
                beginnerTitle.Text = name[..Math.Min(name.Length, 40)];
            }

            // If the task id is no longer in the task list, the task becomes null and the idle
            // text is shown.
            beginnerTask = beginnerSession.TaskId is { } taskId
                ? (await StudioTasks.ListAsync()).FirstOrDefault(item => item.Id == taskId)
                : null;
            if (beginnerTask?.State == "已完成")
            {
                await BeginnerResultAsync();
                beginnerProgress.Text = "制作完成 · 成品已保存";
                beginnerNotice.Text = "成品在“视频 → 短剧剪辑助手 → 作品”中，也可点击下方按钮直接打开。";
            }
            else if (beginnerTask != null)
            {
                beginnerProgress.Text = beginnerTask.State + (beginnerTask.Stage.Length > 0 ? " · " + StudioUserText.Stage(beginnerTask.Stage) : "");
                if (beginnerTask.Error.Length > 0) beginnerNotice.Text = StudioUserText.Stage(beginnerTask.Error);
            }
            else beginnerProgress.Text = sources.Length == 0 ? "添加视频后，就可以开始。" : "视频已就绪，选好制作方式即可开始。";
        }
        catch (Exception ex)
        {
            beginnerPublishing = null;
            beginnerNotice.Text = "暂未完成：" + StudioUserText.Reason(ex);
        }
        finally
        {
            // The flag is cleared in finally so a failed refresh does not block later ones.
            beginnerRefreshing = false;
            UpdateBeginnerControls();
        }
    }
}
