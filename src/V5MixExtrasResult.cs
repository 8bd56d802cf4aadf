namespace VideoWorkbench;

/// <summary>
/// The extras of one candidate: opening previews, publish kit and history matches. Fingerprint
/// covers the candidate, the switches and the editorial plan they were made from.
/// </summary>
internal sealed class V5MixExtrasResult
{
    public string Fingerprint { get; set; } = "";
    public List<V5MixArtifact> Artifacts { get; set; } = [];
    public List<string> HistoryMatches { get; set; } = [];
}
