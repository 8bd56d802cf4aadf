/*
 * Defines what a diagnostics screen calls: inspect an event by id, read or set automatic upload,
 * upload an event, open the log directory, and copy a string.
 */
using System.IO.Compression;
using System.Text.Json;
namespace VideoWorkbench;
internal interface IV5DiagnosticsUiEnvironment
{
 V5DiagnosticsViewState Inspect(string eventId);
 bool ReadAutomaticUpload();
 Task SetAutomaticUploadAsync(bool enabled,CancellationToken token);
 Task UploadAsync(string eventId,CancellationToken token);
 void OpenLogDirectory();
 bool Copy(string value);
}
