/*
 * Holds the editable configuration for one category mix batch: categories, each with a folder
 * path, seed, video sources and its own clip rule, plus shared mix settings. Clone and Fingerprint
 * both work from the JSON form made with JsonStore.Options, so the ignored Sources lists are left
 * out of both. Validate checks each category and the batch totals first, then Settings, then every
 * rule, and last the combined track and length limits. ApplyToAll, Move and Rename find categories
 * by Id with Single, so an unknown Id throws.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VideoWorkbench;

/// <summary>Per-category random draw and split rule.</summary>
internal sealed class CategoryMixRule
{
    public double MinSeconds { get; set; } = 2;
    public double MaxSeconds { get; set; } = 5;
    public int MaterialsPerVideo { get; set; } = 1;
    public string Order { get; set; } = "随机";
    public bool AllowRepeat { get; set; }
    /// <summary>
    /// Each category gets its own rule object, so editing one rule after ApplyToAll leaves the
    /// others unchanged.
    /// </summary>
    internal CategoryMixRule Clone() => new()
    {
        MinSeconds = MinSeconds, MaxSeconds = MaxSeconds,
        MaterialsPerVideo = MaterialsPerVideo, Order = Order, AllowRepeat = AllowRepeat
    };
    internal void Validate()
    {
        // NaN is tested first because every comparison with NaN is false and it would otherwise
        // pass the range checks. For example, Min 2 with Max 1 fails, and Max 61 fails.
        if (!double.IsFinite(MinSeconds) || !double.IsFinite(MaxSeconds) ||
            MinSeconds is < 0.5 or > 30 || MaxSeconds < MinSeconds || MaxSeconds > 60 ||
            MaterialsPerVideo is < 1 or > 100 || Order is not ("随机" or "顺序"))
            throw new ArgumentException("请检查每个分类的片段时长、使用素材数和抽取方式。");
    }
}

/// <summary>One material category and its editable output rule.</summary>
internal sealed class CategoryMixCategory
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "分类";
    public string Path { get; set; } = "";
    /// <summary>
    /// The seed is drawn once when the category is created and is serialized, so it is kept with
    /// the options and changes the fingerprint.
    /// </summary>
    public int Seed { get; set; } = Random.Shared.Next();
    /// <summary>
    /// Sources are not written to JSON, so a Clone starts with empty Sources lists and Fingerprint
    /// does not see them.
    /// </summary>
    [JsonIgnore] public List<VideoInfo> Sources { get; set; } = [];
    public CategoryMixRule Rule { get; set; } = new();
    public override string ToString() => Name;
}

/// <summary>Complete configuration for a category mix batch.</summary>
internal sealed class CategoryMixOptions
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public List<CategoryMixCategory> Categories { get; set; } = [];
    /// <summary>
    /// Each new instance loads ProductPreferences to build its default output subfolder.
    /// </summary>
    public VideoMixSettings Settings { get; set; } = new()
    {
        SubtitleMode = "关闭", OutputFolder = Path.Combine(ProductPreferences.Load().OutputFolder, "分类混剪")
    };
    /// <summary>
    /// Deep copy by serializing and deserializing. A null result is turned into an IOException.
    /// </summary>
    internal CategoryMixOptions Clone() =>
        JsonSerializer.Deserialize<CategoryMixOptions>(
            JsonSerializer.Serialize(this, JsonStore.Options), JsonStore.Options) ??
        throw new IOException("分类方案复制失败。");
    /// <summary>
    /// Renames, seeds, rules and order change the hash, but changes to sources alone do not.
    /// </summary>
    internal string Fingerprint() => DubbingProject.Hash(JsonSerializer.Serialize(this, JsonStore.Options));
    internal void Validate(bool requireSources = true)
    {
        // With requireSources false, zero categories and empty categories pass, but the limit of
        // 20 still holds. Source paths are compared without case, durations must be 0.034 to 7200,
        // and the total across all categories is 1000.
        if (Id == Guid.Empty || Categories is null || Categories.Count > 20 ||
            (requireSources && Categories.Count is 0 or > 20) || Settings is null ||
            Categories.Any(category => category is null || category.Id == Guid.Empty ||
                string.IsNullOrWhiteSpace(category.Name) || category.Name.Length > 80 ||
                category.Path is null || category.Sources is null || category.Sources.Count > 500 ||
                (requireSources && category.Sources.Count == 0) || category.Rule is null ||
                category.Sources.Any(source => source == null || source.Kind != MediaKind.Video ||
                    source.Hdr || source.Duration is < 0.034 or > 7200) ||
                category.Sources.Select(source => source.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != category.Sources.Count) ||
            Categories.Select(category => category.Id).Distinct().Count() != Categories.Count ||
            Categories.Sum(category => category.Sources.Count) > 1000)
            throw new ArgumentException("请添加1至20个有素材的分类，每类最多500份视频，每批最多1000份；高亮度画面请先完成素材兼容处理。");
        Settings.Validate(requireSources);
        foreach (var category in Categories) category.Rule.Validate();
        // One track is added when the mode is not "自定义" and one more when Music is set. For
        // example, with 1000 + 999 materials and both tracks the total is 2001, which throws.
        var trackCount = (Settings.Mode != "自定义" ? 1 : 0) + (Settings.Music is null ? 0 : 1);
        if (Categories.Sum(category => category.Rule.MaterialsPerVideo) + trackCount > 2000)
            throw new ArgumentException("分类镜头与声音轨合计最多2000个，请减少各类使用数量。");
        // Worst-case length counts every material at MaxSeconds. For example, 100 × 60 plus 30 ×
        // 60 gives 7800 seconds, which is above 7200 and throws.
        if (Settings.Mode == "自定义" && Categories.Sum(category => category.Rule.MaterialsPerVideo *
            category.Rule.MaxSeconds) > 7200)
            throw new ArgumentException("自定义分类时长可能超过2小时，请减少使用数量或片段时长。");
    }
    /// <summary>Copies one category's rule to all others.</summary>
    internal void ApplyToAll(Guid sourceId)
    {
        // Single throws when sourceId is missing, so no rules are copied.
        var source = Categories.Single(category => category.Id == sourceId);
        foreach (var category in Categories.Where(category => category.Id != sourceId))
            category.Rule = source.Rule.Clone();
    }
    /// <summary>Moves a category to a valid zero-based output position.</summary>
    internal void Move(Guid categoryId, int index)
    {
        // The list count is the same before and after the move, so any index from 0 to Count − 1
        // is a valid final position.
        if (index < 0 || index >= Categories.Count) throw new ArgumentException("分类顺序超出范围。");
        var item = Categories.Single(category => category.Id == categoryId);
        Categories.Remove(item); Categories.Insert(index, item);
    }
    /// <summary>Changes a display name without touching its folder binding.</summary>
    internal void Rename(Guid categoryId, string name)
    {
        // The name is trimmed before the length check, so a name of only whitespace is rejected.
        // Path is not touched.
        name = name.Trim();
        if (name.Length is < 1 or > 80 || name.Any(char.IsControl))
            throw new ArgumentException("分类名称需为1至80字。");
        Categories.Single(category => category.Id == categoryId).Name = name;
    }
}

/// <summary>Human-readable draft or folder validation message.</summary>
internal sealed record CategoryMixIssue(Guid CategoryId, string Source, string Reason, bool Blocking = true);

/// <summary>Result of scanning an ordered category-folder import selection.</summary>
internal sealed record CategoryMixImportResult(IReadOnlyList<CategoryMixCategory> Categories,
    IReadOnlyList<CategoryMixIssue> Issues);

/// <summary>Structured progress from mixing and subsequent publishing.</summary>
internal sealed record CategoryMixProgress(
    Guid? CategoryId, Guid? JobId, string Stage, double Fraction,
    int Completed, int Failed, int Total);
