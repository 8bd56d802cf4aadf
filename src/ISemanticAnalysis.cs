namespace VideoWorkbench;

/// <summary>
/// The model side of semantic re-narration: plans the six parts from the sampled frames, and
/// audits a plan against the original.
/// </summary>
internal interface ISemanticAnalysis
{
    Task<SemanticPlan> AnalyzeAsync(SemanticProject project, IReadOnlyList<string> images, string prompt, CancellationToken token);
    Task<SemanticAudit> AuditAsync(SemanticProject project, string prompt, CancellationToken token);
}
