/*
 * Models a batch of text rewrites: source texts with protected terms, a shared recipe (mode,
 * purpose, requirements, model, version count, length cap) and one job record per version.
 * TextRewriteOptions holds the inputs and the recipe fields, and Recipe() copies those fields into
 * a TextRewriteRecipe snapshot. Options validation checks the recipe first, then the batch-wide
 * limits, then each input. Fingerprint serializes input ids, texts, protected terms and every
 * recipe field, and passes the result to DubbingProject.Hash. Each TextRewriteJob holds its own
 * copies of one input and the recipe and re-checks both whenever the job is validated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace VideoWorkbench;

/// <summary>文案改写的默认值。</summary>
internal static class TextRewriteDefaults
{
    /// <summary>设置中有可用的 qwen3.5-plus 分析服务时使用它，否则使用设置里的文字分析服务。</summary>
    internal static string Model(TornerexSettings? settings = null)
    {
        // When no settings are passed they are loaded here, and the recipe and options property
        // defaults call Model() without arguments, so each new instance triggers a settings load.
        settings ??= TornerexSettings.Load();
        // The `== true` turns a null Models list into false, so a missing list falls back to
        // AnalysisModel. An entry only counts if both its id and its purpose "analysis" match.
        return settings.Models?.Any(model => model.Id == "qwen3.5-plus" && model.Purpose == "analysis") == true
            ? "qwen3.5-plus"
            : settings.AnalysisModel;
    }
}

/// <summary>一份待改写的原文。</summary>
internal sealed class TextRewriteInput
{
    /// <summary>保存跨重启稳定的标识。</summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>保存用户可确认的原料名称。</summary>
    public string Name { get; set; } = "原文";
    /// <summary>保存原文文字。</summary>
    public string Text { get; set; } = "";
    /// <summary>保存原文中必须保留的产品、项目、价款、地址、联系方式或条件等内容。</summary>
    public List<string> ProtectedTerms { get; set; } = [];
    /// <summary>返回彼此独立的副本。</summary>
    internal TextRewriteInput Clone()
        => new() { Id = Id, Name = Name, Text = Text, ProtectedTerms = [.. ProtectedTerms] };
    /// <summary>
    /// Throws ArgumentException at the first broken limit. With requireText false, empty text
    /// passes and terms are not searched for in the text, but their count, blankness, length and
    /// uniqueness are still checked. Uniqueness uses ordinal comparison, so terms that differ only
    /// in letter case both stay.
    /// </summary>
    internal void Validate(bool requireText = true)
    {
        // 原文也有上限，避免一次提交超大文件。
        if (Id == Guid.Empty || string.IsNullOrWhiteSpace(Name) || Name.Length > 80
            || Text == null || Text.Length > 6000 || requireText && string.IsNullOrWhiteSpace(Text)
            || ProtectedTerms == null || ProtectedTerms.Count > 100
            || ProtectedTerms.Any(term => string.IsNullOrWhiteSpace(term) || term.Length > 120)
            || ProtectedTerms.Distinct(StringComparer.Ordinal).Count() != ProtectedTerms.Count)
            throw new ArgumentException("每份原文最多6000字，名称最多80字，保护内容最多100条、每条120字，不能重复或为空。");
        // Each term must appear in the text exactly, using ordinal and case-sensitive matching.
        // The message names this input and the first term that is missing.
        if (requireText)
            foreach (var term in ProtectedTerms)
                if (!Text.Contains(term, StringComparison.Ordinal))
                    throw new ArgumentException($"“{Name}”的原文没有保护内容“{term}”，请核对这份原文的保护列表。");
    }
}

/// <summary>保守型和创作型共享的人工选择。</summary>
internal sealed class TextRewriteRecipe
{
    /// <summary>思路：“保守型”优先保留原话；“创作型”允许明显更新表达。</summary>
    public string Mode { get; set; } = "保守型";
    /// <summary>说明新文字要用于什么场景。</summary>
    public string Purpose { get; set; } = "短视频口播";
    /// <summary>用户对风格、长度和必须体现的方向的补充。</summary>
    public string Requirements { get; set; } = "";
    /// <summary>使用的文字分析服务。</summary>
    public string Model { get; set; } = TextRewriteDefaults.Model();
    /// <summary>每份原文要生成的独立版本数。</summary>
    public int Versions { get; set; } = 1;
    /// <summary>生成结果的字数上限。</summary>
    public int MaxCharacters { get; set; } = 2400;
    /// <summary>返回彼此独立的副本。</summary>
    internal TextRewriteRecipe Clone() => new()
    {
        Mode = Mode,
        Purpose = Purpose,
        Requirements = Requirements,
        Model = Model,
        Versions = Versions,
        MaxCharacters = MaxCharacters
    };
    /// <summary>检查思路、服务、生成版本数和长度。</summary>
    internal void Validate()
    {
        // If TornerexCatalog.Resolve returns null, the null-conditional yields null, which is not
        // "analysis", so an unknown model fails here. Versions must be 1–5 and MaxCharacters
        // 1–6000, both inclusive.
        if (Mode is not ("保守型" or "创作型") || Purpose == null || Purpose.Length > 300
            || Requirements == null || Requirements.Length > 2000
            || Versions is < 1 or > 5 || MaxCharacters is < 1 or > 6000
            || TornerexCatalog.Resolve(Model)?.Purpose != "analysis")
            throw new ArgumentException("请选择保守型或创作型、可用的文字分析服务；目的最多300字、要求2000字，每份1至5版，结果上限1至6000字。");
    }
}

/// <summary>带改写要求和原文材料的可恢复任务。</summary>
internal sealed class TextRewriteOptions
{
    /// <summary>本批要处理的原文副本，最多20份。</summary>
    public List<TextRewriteInput> Inputs { get; set; } = [];
    /// <summary>保守或创作要求。</summary>
    public string Mode { get; set; } = "保守型";
    /// <summary>改写要实现的用途。</summary>
    public string Purpose { get; set; } = "短视频口播";
    /// <summary>补充要求。</summary>
    public string Requirements { get; set; } = "";
    /// <summary>文字分析服务。</summary>
    public string Model { get; set; } = TextRewriteDefaults.Model();
    /// <summary>每份原文生成的版本数。</summary>
    public int Versions { get; set; } = 1;
    /// <summary>生成结果的字数上限。</summary>
    public int MaxCharacters { get; set; } = 2400;
    /// <summary>取出可直接用于生成的选择快照。</summary>
    internal TextRewriteRecipe Recipe() => new()
    {
        Mode = Mode,
        Purpose = Purpose,
        Requirements = Requirements,
        Model = Model,
        Versions = Versions,
        MaxCharacters = MaxCharacters
    };
    /// <summary>返回输入不相关的副本。</summary>
    internal TextRewriteOptions Clone() => new()
    {
        Inputs = [.. Inputs.Select(input => input.Clone())],
        Mode = Mode,
        Purpose = Purpose,
        Requirements = Requirements,
        Model = Model,
        Versions = Versions,
        MaxCharacters = MaxCharacters
    };
    /// <summary>
    /// Passing requireInputs false allows an empty batch and is forwarded to each input, so inputs
    /// may also have empty text.
    /// </summary>
    internal void Validate(bool requireInputs = true)
    {
        // Validates a fresh snapshot of the recipe fields, so a bad mode, model or count is
        // reported before any input is examined.
        Recipe().Validate();
        // The `||` chain short-circuits, so the null-input test runs before the Id projection,
        // which would otherwise dereference a null input. Null text counts as 0 toward the 120000
        // total. For example, 20 inputs at 5 versions give 20 × 5 = 100 and pass.
        if (Inputs == null || Inputs.Count > 20 || requireInputs && Inputs.Count == 0
            || Inputs.Any(input => input == null)
            || Inputs.Select(input => input.Id).Distinct().Count() != Inputs.Count
            || Inputs.Sum(input => input.Text?.Length ?? 0) > 120000
            || Inputs.Count * Versions > 100)
            throw new ArgumentException("请添加1至20份原文，每批最多100版，总文字最多120000字。");
        // Runs only after the batch limits pass. The first failing input stops the loop with its
        // own message.
        foreach (var input in Inputs) input.Validate(requireInputs);
    }
    /// <summary>记录原文和要求，防止提交后改动参数却复用旧结果。</summary>
    internal string Fingerprint()
        => DubbingProject.Hash(JsonSerializer.Serialize(new
        {
            Inputs = Inputs.Select(input => new { input.Id, input.Text, input.ProtectedTerms }),
            Mode,
            Purpose,
            Requirements,
            Model,
            Versions,
            MaxCharacters
        }, JsonStore.Options));
}

/// <summary>一条生成品质提醒。</summary>
internal sealed record TextRewriteWarning(string Kind, string Message, bool Blocking = true);

/// <summary>一个版本的最小工作清单。</summary>
internal sealed record TextRewriteRequest(
    TextRewriteInput Source,
    TextRewriteRecipe Recipe,
    int Version,
    IReadOnlyList<string> PreviousVersions);

/// <summary>批处理检查点。</summary>
internal sealed record TextRewriteProgress(
    Guid? JobId,
    string Stage,
    int Completed,
    int Total,
    int Unconfirmed);

/// <summary>一份原文的一个版本结果，可以独立重试。</summary>
internal sealed class TextRewriteJob
{
    /// <summary>保存版本稳定标识。</summary>
    public Guid Id { get; set; }
    /// <summary>指向快照内的原文。</summary>
    public Guid InputId { get; set; }
    /// <summary>保存版本序号。</summary>
    public int Version { get; set; }
    /// <summary>保存所属批次的64位标识。</summary>
    public string Batch { get; set; } = "";
    /// <summary>显示和导出文件名。</summary>
    public string Name { get; set; } = "文案版本";
    /// <summary>保存出现在结果列表中的状态。</summary>
    public string State { get; set; } = "待处理";
    /// <summary>保存错误说明。</summary>
    public string Error { get; set; } = "";
    /// <summary>保存原文快照。</summary>
    public TextRewriteInput Source { get; set; } = new();
    /// <summary>保存改写要求快照。</summary>
    public TextRewriteRecipe Recipe { get; set; } = new();
    /// <summary>保存服务生成的结果。</summary>
    public string GeneratedText { get; set; } = "";
    /// <summary>保存当前文字。</summary>
    public string Text { get; set; } = "";
    /// <summary>保存人工检查提醒。</summary>
    public List<TextRewriteWarning> Warnings { get; set; } = [];
    /// <summary>保存正文核验码；为空或64位。</summary>
    public string ConfirmationHash { get; set; } = "";
    /// <summary>保存已经发出请求的次数。</summary>
    public int Submissions { get; set; }
    /// <summary>保存提交时间。</summary>
    public DateTimeOffset? SubmittedAt { get; set; }
    /// <summary>指示是否已经有结果。</summary>
    public bool HasResult { get; set; }
    /// <summary>保存最后一次确认时间。</summary>
    public DateTimeOffset? ConfirmedAt { get; set; }
    /// <summary>结果文件路径，不序列化。</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ResultFile { get; set; } = "";
    /// <summary>拒绝缺少原文快照或参数的文件。</summary>
    internal void Validate()
    {
        // Checked first because every later step dereferences Source and Recipe. A missing
        // snapshot throws IOException, unlike the ArgumentException thrown by the other Validate
        // methods.
        if (Source == null || Recipe == null)
            throw new System.IO.IOException("文案原文或改写要求的快照缺失，请找回完整任务记录。");
        // 原文快照和要求快照必须自洽。
        Source.Validate(requireText: true);
        // Both snapshot checks throw ArgumentException. Callers of this method can therefore
        // receive either exception type.
        Recipe.Validate();
        // Version is zero-based: with Recipe.Versions set to 3, only 0, 1 and 2 pass. InputId must
        // equal the snapshot's own Id, and Batch must be exactly 64 characters. In the last clause
        // the `is` pattern binds tighter than `&&`, so a job with HasResult set may not be in any
        // of the three pending or submitting states.
        if (Id == Guid.Empty || InputId != Source.Id || Batch == null || Batch.Length != 64
            || Version < 0 || Version >= Recipe.Versions || Name == null || Name.Length is < 1 or > 100
            || State is not ("待处理" or "提交中" or "待核对提交" or "已生成" or "需修改" or "已确认") || Error == null
            || Error.Length > 2000 || Submissions is < 0 or > 100 || GeneratedText == null || GeneratedText.Length > 12000
            || Text == null || Text.Length > 12000
            || Warnings == null || Warnings.Count > 300
            || Warnings.Any(warning => warning == null || warning.Kind == null || warning.Message == null
                || warning.Kind.Length > 80 || warning.Message.Length > 400)
            || ConfirmationHash == null || ConfirmationHash.Length is not (0 or 64)
            || HasResult && State is "待处理" or "提交中" or "待核对提交")
            throw new System.IO.IOException("文案版本记录不完整，请找回任务文件；不会自动重新生成已提交版本。");
    }
    /// <summary>用于列表和日志的简短表达。</summary>
    public override string ToString() => $"{Name} · {State}";
}

/// <summary>指向一个版本结果文件的引用。</summary>
internal sealed record TextRewriteReference(Guid Id, string Batch, string ResultFile);
