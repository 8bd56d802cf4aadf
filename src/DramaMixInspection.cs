namespace VideoWorkbench;

/// <summary>
/// Sentences counts every recognised sentence of the task; SelectedSentences and SelectedSeconds
/// count those that would be sent. AnalysisParts is the number of paid requests expected.
/// </summary>
internal sealed record DramaMixInspection(
    int Episodes,
    int ReadyEpisodes,
    int Sentences,
    int SelectedSentences,
    double SelectedSeconds,
    int AnalysisParts,
    IReadOnlyList<DramaMixIssue> Issues)
{
    /// <summary>
    /// Any single blocking issue stops the analysis; warnings still allow it.
    /// </summary>
    public bool CanAnalyze => !Issues.Any(issue => issue.Blocking);
}
