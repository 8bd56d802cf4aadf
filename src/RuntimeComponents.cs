using System.IO;
using System.Text.Json.Serialization;

namespace VideoWorkbench;

/// <summary>
/// Sha256 is the expected hash of the file; Url is optional.
/// </summary>
internal sealed record RuntimeComponent(string File, long Bytes, string Sha256, string Kind, string? Url = null);
internal sealed record RuntimeComponentManifest(int Version, string RequirementsSha256, List<RuntimeComponent> Files);

internal static class RuntimeComponents
{
    /// <summary>
    /// Downloaded runtime files are kept here after they are unpacked, so a file that is already
    /// complete is never fetched again and a partial one resumes.
    /// </summary>
    internal static string DownloadFolder => Path.Combine(AdvancedRuntime.Root, "downloads");
}
