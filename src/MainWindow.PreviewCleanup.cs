/*
 * Deletes temporary preview media older than a cutoff while sparing files used by jobs or the
 * composition. It refuses while work runs or a preview plays, stops both preview pipelines and
 * closes the player before pruning.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace VideoWorkbench;

public sealed partial class MainWindow
{
    private async Task<StorageCleanup> PruneTemporaryPreviewsAsync(DateTime cutoff, CancellationToken token)
    {
        if (!EditUnlocked || !studioQueue.Completion.IsCompleted || BeginnerRunning || previewPlaying)
            throw new IOException("请先暂停播放并完成当前处理，再清理预览。");
        // Full paths compared case-insensitively let differently written references to one file
        // still protect it.
        var protected_ = jobs.Select(job => job.Info?.Path)
            .Concat(composition?.Clips.Select(clip => clip.Source) ?? Array.Empty<string>())
            .Where(path => path is not null)
            .Select(path => Path.GetFullPath(path!))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        smoothPreviewCancellation?.Cancel();
        CancelCompositionPreview();
        StopCompositionPrefetch();
        // Awaited after cancellation so pruning starts only once both preview tasks finish.
        await smoothPreviewTask;
        await compositionPreviewTask;
        media.Close(); compositionProxyPlaying = false; smoothPreviewIdentity = "";
        try { return await PreviewMedia.PruneAsync(cutoff, protected_, token); }
        finally
        {
            // Runs even when pruning fails or is cancelled, restoring the composition preview.
            if (composition?.Clips.Any() == true) QueueCompositionPreview(editCursor);
        }
    }
}
