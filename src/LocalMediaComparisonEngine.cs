/*
 * Implements the media comparison engine interface by passing each request, folder, progress
 * callback and token unchanged to AdvancedRuntime.ExecuteAsync.
 */
using System.Text.Json;

namespace VideoWorkbench;

internal sealed class LocalMediaComparisonEngine : IMediaComparisonEngine
{
    public Task<JsonElement> ExecuteAsync(Dictionary<string, object?> request, string folder, Action<string> progress, CancellationToken token)
    {
        return AdvancedRuntime.ExecuteAsync(request, folder, progress, token);
    }
}
