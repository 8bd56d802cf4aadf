using System.IO;
using System.Windows;

namespace VideoWorkbench;

internal sealed partial class V4ShortDramaWindow : Window
{
    /// <summary>
    /// Shows whether the preview, its review and the export belong to the current plan and output
    /// settings, and refreshes the last inspection against the same fingerprint.
    /// </summary>
    private void UpdateReviewState()
    {
        if (session is null)
            return;
        // Output settings changed on screen are copied first, so the check describes what the user
        // sees. While the controls are being filled from the task nothing is copied back.
        if (!binding)
            SyncOutput();
        string current = "";
        try
        {
            if (session.Plan.Count > 0)
                current = V4ShortDramaProduction.PlanFingerprint(session);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException)
        {
            current = "";
        }
        // The same rule as NavigateAsync and export: a review counts only for the current fingerprint.
        bool reviewed = current.Length > 0 && session.ReviewFingerprint == current;
        bool previewCurrent = current.Length > 0 && session.PreviewFingerprint == current && File.Exists(session.PreviewPath);
        bool previewStale = !previewCurrent && !string.IsNullOrWhiteSpace(session.PreviewPath) && File.Exists(session.PreviewPath);
        bool exportCurrent = current.Length > 0 && session.ExportFingerprint == current && File.Exists(session.ExportPath);
        bool exportStale = !exportCurrent && !string.IsNullOrWhiteSpace(session.ExportPath) && File.Exists(session.ExportPath);

        bool wasBinding = binding;
        // Setting the checkboxes by code must not confirm or clear a review.
        binding = true;
        try
        {
            reviewConfirmed.IsChecked = reviewed;
            exportConfirmed.IsChecked = reviewed;
            previewSummary.Text = reviewed && previewCurrent ? "当前设置的预览已核对，可以转码导出。"
                : previewCurrent ? "预览已对应当前片段和设置，请播放检查后勾选核对。"
                : previewStale ? "已有预览对应旧的片段或设置，请按当前设置重新制作预览。"
                : "点击“制作预览”，检查开头、衔接与声音。";
            exportSummary.Text = exportCurrent ? "成片已导出：" + session.ExportPath
                : reviewed ? "预览已核对，可以转码导出。" + (exportStale ? "旧设置的成片保留在原位置。" : "")
                : previewCurrent ? "请播放预览并勾选核对，再导出。"
                : "设置画幅并确认成品保存位置；修改设置后请按新设置制作预览。";
            exportSummary.ToolTip = exportSummary.Text;
        }
        finally { binding = wasBinding; }
        RefreshInspection();
    }
}
