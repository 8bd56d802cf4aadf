namespace VideoWorkbench;

/// <summary>The cloud service a timeline repaint runs through: upload, submit, download, clean up.</summary>
internal interface ITimelineRepaintService
{
    Task PrepareAsync(CancellationToken token);
    Task<(string Id, string Url)> UploadAsync(string path, CancellationToken token);
    Task<string> SubmitAsync(object payload, double seconds, CancellationToken token);
    Task DownloadAsync(string taskId, string output, Action<string> progress, CancellationToken token);
    Task RemoveUploadAsync(string id);
}
