using System.Text.Json.Serialization;

namespace VideoWorkbench;

/// <summary>
/// A freeze-frame commentary task: the document it works on, the freeze point and the spoken text,
/// the user's confirmation, the source hashes seen on the first build and the last project written.
/// </summary>
internal sealed class FreezeReviewSession
{
    public CompositionDocument Original { get; set; } = new();
    public double At { get; set; }
    public string Text { get; set; } = "";
    public bool Confirmed { get; set; }
    /// <summary>Content hash of each source by path; paths compare without case, also after loading.</summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> SourceHashes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string ProjectFile { get; set; } = "";
}
