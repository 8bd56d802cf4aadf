namespace VideoWorkbench;

/// <summary>
/// Completed and Total count finished plans; Unconfirmed counts analysis stages that wait for the
/// user to check a submission or a saved reply.
/// </summary>
internal sealed record DramaMixProgress(
    Guid? EpisodeId,
    Guid? PlanId,
    string Stage,
    double Fraction,
    int Completed,
    int Total,
    int Unconfirmed);
