/*
 * Removes source items from the editing project with undo support, and reopens saved studio tasks
 * according to their kind string. Removal checks that the batch is editable and that no locked
 * track uses the items, counts clip references, optionally confirms, then pushes an undo snapshot
 * before deleting the items from the library, the loose segments and every composition track.
 * Resuming sends utility tasks straight to their tool. Other kinds need an unlocked batch and may
 * first load the task's stored original composition into an empty timeline. The matching feature
 * is then opened while PendingStudioRestore holds the task's request path.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.IO;
using System.IO.Pipes;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Linq;
using System.Net.Http;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using Shapes = System.Windows.Shapes;
using Brushes = System.Windows.Media.Brushes;
using Colors = System.Windows.Media.Colors;
using DrawingColor = System.Drawing.Color;
using Point = System.Windows.Point;

namespace VideoWorkbench;

public sealed partial class MainWindow : Window
{
    private async Task RemoveJobsAsync(IEnumerable<TranscodeJob> selected, bool confirm)
    {
        if (!EditUnlocked)
            throw new ArgumentException("当前批次已固定，请先新建批次再移除素材。");
        // Keeps only jobs still in the library and drops duplicates, so selecting the same job
        // twice counts once; an empty result returns before any check, dialog or state change.
        HashSet<TranscodeJob> removed = selected.Where(jobs.Contains).Distinct().ToHashSet();
        if (removed.Count == 0) return;
        // Sources are matched case-insensitively, so a clip whose source differs only in letter
        // case from a removed job's source is also treated as a reference.
        HashSet<string> paths = removed.Select(j => j.Source).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Both guards throw before anything is changed, so a refused removal leaves the library,
        // tracks and undo stacks untouched.
        if (composition?.Tracks.Any(t => t.Locked && t.Clips.Any(c => paths.Contains(c.Source))) == true)
            throw new ArgumentException("素材正在锁定轨道中使用，请先解锁轨道再删除。");
        // Counts loose segments plus composition clips, e.g. 2 segments and 3 clips give 5. With 0
        // references no dialog is shown even when confirm is true, and the track workspace flag is
        // left as it was.
        int references = trackSegments.Count(s => paths.Contains(s.Source))
            + (composition?.Clips.Count(c => paths.Contains(c.Source)) ?? 0);
        if (confirm && references > 0)
        {
            var choice = MessageBox.Show(this,
                $"从项目移除 {removed.Count} 个素材及轨道中的 {references} 个引用片段？原文件保留，可撤销恢复。",
                "删除素材", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (choice != MessageBoxResult.Yes) return;
        }
        // The snapshot is taken before any mutation and carries a copy of the library and the
        // preview path, so undo can bring back the removed jobs as well as their clips. Redo is
        // cleared because this new edit replaces any undone branch.
        TrackSnapshot snapshot = TrackState() with { Library = jobs.ToList(), Preview = previewPath };
        trackUndo.Push(snapshot);
        trackRedo.Clear();
        CancelTrackSeek();
        foreach (TranscodeJob job in removed)
            jobs.Remove(job);
        trackSegments.RemoveAll(s => paths.Contains(s.Source));
        if (composition is not null)
        {
            foreach (CompositionTrack track in composition.Tracks)
                track.Clips.RemoveAll(c => paths.Contains(c.Source));
        }
        if (references > 0) trackWorkspaceActive = true;
        TrackEditsChanged();
        // Falls back to previewing the first remaining job only when there is no composition and
        // the track workspace is inactive.
        if (composition is null && !trackWorkspaceActive && jobs.Count > 0)
            await PreviewJobAsync(jobs[0], false, false);
        status.Text = $"已从项目移除 {removed.Count} 个素材 · 原文件保留 · 可撤销";
    }

    private async Task ResumeStudioTaskAsync(StudioTask task)
    {
        if (!EditorOperationIdle || UtilityWorkspacesStopping)
            throw new IOException("请先暂停当前处理再继续其他任务。");
        // Utility tasks are handled before the EditUnlocked check, so they can resume even while
        // the batch is fixed.
        if (task.Kind == "utility")
        {
            UtilityRequest request = await StudioStorage.ReadAsync<UtilityRequest>(task.Request,
                () => throw new IOException("任务记录缺失。"));
            request.Document.Validate();
            await OpenUtilityAsync(request.Entry, request.Document, task.Folder);
            return;
        }
        if (!EditUnlocked)
            throw new IOException("当前导出批次已保存；请先在编辑区点击“继续编辑”，再恢复这类任务。");
        if (task.Kind == "batch-item")
        {
            // A batch item's folder sits inside the batch folder, so the batch file is looked up
            // one level up, e.g. folder X/item3 leads to X/批量制作.json.
            await OpenBatchCreationAsync(Path.Combine(Path.GetDirectoryName(task.Folder)!, "批量制作.json"));
            return;
        }
        if (task.Kind == "roles")
        {
            MultiRoleTask roles = await MultiRoleTask.LoadAsync(task.Request);
            await OpenRolesAsync(roles);
            return;
        }
        if (!File.Exists(task.Request))
            throw new IOException("尚未保存可继续的任务文件，请返回原功能重新开始。原素材与已生成结果保留。");
        // Runs only when the timeline has no clips. Dubbing, semantic, workflow and advanced tasks
        // supply their stored original composition, and other kinds give null and skip this. The
        // current studio is saved first, then the original is written to a project file in the
        // storage root and read back.
        if (composition is null || !composition.Clips.Any())
        {
            CompositionProject? original = task.Kind switch
            {
                "dubbing" => (await DubbingProject.LoadAsync(task.Request)).Original,
                "semantic" => (await SemanticProject.LoadAsync(task.Request, CancellationToken.None)).Original,
                "workflow" => (await StudioStorage.ReadAsync<WorkflowTask>(task.Request, () => new WorkflowTask())).Project,
                "advanced" => (await StudioStorage.ReadAsync<AdvancedTask>(task.Request, () => new AdvancedTask())).Original,
                _ => null
            };
            if (original is not null)
            {
                await SaveStudioAsync("恢复任务前", true);
                string restorePath = Path.Combine(StudioStorage.Root, "恢复任务画面.vwbproject");
                Directory.CreateDirectory(StudioStorage.Root);
                await JsonStore.SaveAsync(restorePath, StudioStorage.Document(original, settings.AspectRatio, 0, null));
                await ReadCompositionProjectAsync(restorePath);
            }
        }
        // The pending path is visible only while the feature opens and is cleared in finally, even
        // if opening throws.
        PendingStudioRestore = task.Request;
        try
        {
            switch (task.Kind)
            {
                case "creative":
                    await OpenCreativeAsync();
                    break;
                case "semantic":
                    await OpenSemanticAsync();
                    break;
                case "cover":
                    await OpenCoverAsync();
                    break;
                case "workflow":
                    await OpenWorkflowAsync();
                    break;
                case "advanced":
                    AdvancedTask advanced = await StudioStorage.ReadAsync<AdvancedTask>(task.Request,
                        () => throw new IOException("任务缺失。"));
                    await OpenAdvancedAsync(advanced.Entry, false);
                    break;
                case "dubbing":
                    await OpenDubbingAsync();
                    break;
                default:
                    // Unknown kinds are accepted only when the request is a .vwbproject file,
                    // which is applied as a whole studio file.
                    if (!task.Request.EndsWith(".vwbproject", StringComparison.OrdinalIgnoreCase))
                        throw new IOException("请在对应功能的“恢复任务”中选择保存记录继续。");
                    await ApplyStudioFileAsync(task.Request);
                    break;
            }
        }
        finally
        {
            PendingStudioRestore = null;
        }
    }
}
