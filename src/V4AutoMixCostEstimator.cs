/*
 * Data shapes for estimating and approving the cost of an auto-mix job, with money amounts in
 * properties ending in Cny. A cost context gathers the job's options, recipe snapshot, reuse
 * flags, sources, budget settings and spending entries. An estimate result holds a list of priced
 * cost lines with known and total ranges. An approval record points back to an estimate and its
 * inputs through fingerprints. The types hold no logic beyond default values.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VideoWorkbench;

/// <summary>
/// One priced item of an estimate, with a units range from UnitsMin to UnitsMax; UnitPrice,
/// MinimumCny and MaximumCny are nullable, so a line can exist with no price figures at all.
/// </summary>
internal sealed class V4AutoMixCostLine
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string PriceKey { get; set; } = "";
    public decimal UnitsMin { get; set; }
    public decimal UnitsMax { get; set; }
    public string Unit { get; set; } = "";
    public decimal? UnitPrice { get; set; }
    public decimal? MinimumCny { get; set; }
    public decimal? MaximumCny { get; set; }
    public string State { get; set; } = "";
    public string Basis { get; set; } = "";
    public string CacheEvidence { get; set; } = "";
}

/// <summary>
/// KnownMinimumCny and KnownMaximumCny are plain decimals that default to zero, while
/// TotalMinimumCny and TotalMaximumCny are nullable and can be left without a value.
/// </summary>
internal sealed class V4AutoMixCostEstimateResult
{
    public int Revision { get; set; } = 1;
    public Guid JobId { get; set; }
    /// <summary>
    /// The initializer runs at construction, so a deserialized result whose data omits CreatedAt
    /// gets the current UTC time instead.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public string Fingerprint { get; set; } = "";
    public string InputFingerprint { get; set; } = "";
    public string PriceFingerprint { get; set; } = "";
    public string RecipeHash { get; set; } = "";
    public string AnalysisModel { get; set; } = "";
    public string EffectiveAudioMode { get; set; } = "";
    public double InputSeconds { get; set; }
    public double RequestedOutputSeconds { get; set; }
    public double? PlannedOutputSeconds { get; set; }
    public double OutputUpperBoundSeconds { get; set; }
    public int MaximumCandidateShots { get; set; }
    public List<V4AutoMixCostLine> Lines { get; set; } = [];
    public decimal AlreadyReservedCny { get; set; }
    public decimal KnownMinimumCny { get; set; }
    public decimal KnownMaximumCny { get; set; }
    public decimal? TotalMinimumCny { get; set; }
    public decimal? TotalMaximumCny { get; set; }
    public bool HasUnknownPrices { get; set; }
    public bool CanConfirm { get; set; }
    public List<string> Warnings { get; set; } = [];
}

/// <summary>
/// ApprovedAt has no initializer, so it stays at default(DateTimeOffset) until it is set.
/// </summary>
internal sealed class V4AutoMixCostApproval
{
    public int Revision { get; set; } = 1;
    public Guid JobId { get; set; }
    public string EstimateFingerprint { get; set; } = "";
    public string InputFingerprint { get; set; } = "";
    public decimal MaximumCny { get; set; }
    public decimal AlreadyReservedAtConfirmation { get; set; }
    public bool UnknownPricesAcknowledged { get; set; }
    public DateTimeOffset ApprovedAt { get; set; }
    public string Fingerprint { get; set; } = "";
}

/// <summary>
/// Record equality compares every property, so two sources with the same positional values but
/// different AttemptId values are not equal.
/// </summary>
internal sealed record V4AutoMixCostSource(
    string Path,
    string Hash,
    int Number,
    VideoInfo Info,
    string ReuseState,
    string Evidence)
{
    public string AttemptId { get; init; } = "";
}

internal sealed class V4AutoMixCostContext
{
    public Guid JobId { get; init; }
    public V4AutoMixOptions Options { get; init; } = new();
    /// <summary>
    /// The null! initializer only silences nullability warnings, so Snapshot is null unless the
    /// creator sets it, and the same holds for ContentLanguage.
    /// </summary>
    public V4AutoMixRecipeSnapshot Snapshot { get; init; } = null!;
    public bool PlanPrepared { get; init; }
    public double? PlannedSeconds { get; init; }
    public bool AnalysisReusable { get; init; }
    public bool CompletedJobReusable { get; init; }
    public bool MusicReusable { get; init; }
    public bool EditorialReusable { get; init; }
    public bool ManualScript { get; init; }
    public string ContentLanguage { get; init; } = null!;
    public bool NarrationPlanUnavailable { get; init; }
    public string AnalysisModel { get; init; } = "";
    public IReadOnlyList<V4AutoMixCostSource> Sources { get; init; } = [];
    public BudgetSettings Settings { get; init; } = new();
    public IReadOnlyList<SpendingEntry> Entries { get; init; } = [];
    public IReadOnlyList<double> NarrationWindowSeconds { get; init; } = [];
    public string MusicEvidence { get; init; } = "";
    /// <summary>
    /// Init-only fixes the list reference after construction, but warnings can still be added to
    /// the shared list.
    /// </summary>
    public List<string> Warnings { get; init; } = [];
}
