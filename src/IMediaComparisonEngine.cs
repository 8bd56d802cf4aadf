using System.Text.Json;

namespace VideoWorkbench;

/// <summary>
/// Runs one two-clip comparison action ("media-thumbnail", "media-compare") and returns its JSON
/// answer; LocalMediaComparisonEngine runs it on the local helper's worker when no other engine is given.
/// </summary>
internal interface IMediaComparisonEngine
{
    Task<JsonElement> ExecuteAsync(Dictionary<string, object?> request, string folder, Action<string> progress, CancellationToken token);
}
