namespace VideoWorkbench;

/// <summary>
/// The story evidence of a DramaMixPlan, kept in its own content-addressed file under 方案/&lt;planId&gt;/.
/// </summary>
internal sealed record DramaMixPlanDetails(
    List<DramaMixEpisodeSnapshot> Episodes,
    List<DramaMixBeat> Beats,
    List<DramaMixCausalLink> Links);
