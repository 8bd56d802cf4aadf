using System.IO;
using System.Text.Json.Serialization;

namespace VideoWorkbench;

/// <summary>
/// Sha256 is the expected hash of the file; Url is optional.
/// </summary>
internal sealed record RuntimeComponent(string File, long Bytes, string Sha256, string Kind, string? Url = null);
internal sealed record RuntimeComponentManifest(int Version, string RequirementsSha256, List<RuntimeComponent> Files);
