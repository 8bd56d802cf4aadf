/*
 * Exposes the static V5Diagnostics facade through the IV5DiagnosticsUiEnvironment interface, so
 * dialog code reaches snapshots, settings, uploads, the log folder and the clipboard through one
 * instance. Most members forward directly; Inspect copies a snapshot into a view record.
 */
using System.IO;
using System.Windows;

namespace VideoWorkbench;

internal sealed record V5DiagnosticsViewState(
    string EventId,
    string Version,
    DateTimeOffset OccurredAt,
    string Summary,
    string UploadStatus,
    bool Uploaded,
    bool LogSaved);

internal sealed class V5DiagnosticsUiEnvironment : IV5DiagnosticsUiEnvironment
{
    public V5DiagnosticsViewState? Inspect(string eventId)
    {
        // Yields null when GetSnapshot finds nothing for the id; otherwise copies its seven fields
        // into the record.
        return V5Diagnostics.GetSnapshot(eventId) is {} value
            ? new V5DiagnosticsViewState(
                value.EventId,
                value.Version,
                value.OccurredAt,
                value.Summary,
                value.UploadStatus,
                value.Uploaded,
                value.LogSaved)
            : null;
    }

    public bool ReadAutomaticUpload()
    {
        return V5Diagnostics.ReadSettings().AutomaticUpload;
    }

    public Task SetAutomaticUploadAsync(bool enabled, CancellationToken token)
    {
        return V5Diagnostics.SetAutomaticUploadAsync(enabled, token);
    }

    public Task UploadAsync(string eventId, CancellationToken token)
    {
        return V5Diagnostics.UploadAsync(eventId, token);
    }

    public void OpenLogDirectory()
    {
        var directory = V5Diagnostics.LogDirectory;
        // A blank directory setting and a folder that does not exist yet both end in IOException.
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            throw new IOException("本机还没有可打开的诊断日志目录。");
        // UseShellExecute lets the shell open the folder path itself in the default file browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(directory)
        {
            UseShellExecute = true,
        });
    }

    public bool Copy(string value)
    {
        Clipboard.SetText(value);
        // Always reports success; a failing SetText throws instead of returning false.
        return true;
    }
}
