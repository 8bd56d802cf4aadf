using System.Text.Json;

namespace VideoWorkbench;

/// <summary>
/// Runs one two-clip comparison action ("media-thumbnail", "media-compare") and returns its JSON
/// answer; the local worker is the default, tests pass their own.
/// </summary>
internal interface IMediaComparisonEngine
{
    Task<JsonElement> ExecuteAsync(Dictionary<string, object?> request, string folder, Action<string> progress, CancellationToken token);
}
