/*
 * Keeps a reusable editing template of caption style, motion, ratio, scene sensitivity and hooks
 * as JSON. Validate runs before saving and after loading, so a bad template throws instead of
 * being written or returned.
 */
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

public sealed class WorkflowTemplate
{
    public int Version { get; set; } = 1;
    public string Name { get; set; } = "短剧编排";
    public CaptionSettings Captions { get; set; } = new();
    public string Motion { get; set; } = "none";
    public string Ratio { get; set; } = "source";
    public double SceneSensitivity { get; set; } = .32;
    public List<string> Hooks { get; set; } = [];

    public void Validate()
    {
        // Any caption cue fails, so cue text stays out of templates. Sensitivity must be finite
        // and within 0.1–0.8, and there may be at most 12 hooks, each non-blank and at most 40
        // chars.
        if (Version != 1 || string.IsNullOrWhiteSpace(Name) || Name.Length > 80 || Captions is null || Captions.Cues.Count > 0 || !CanvasRatios.Values.Contains(Ratio) || !WorkflowProduction.Motions.Contains(Motion) || !double.IsFinite(SceneSensitivity) || SceneSensitivity is < .1 or > .8 || Hooks is null || Hooks.Count > 12 || Hooks.Any(t => string.IsNullOrWhiteSpace(t) || t.Length > 40))
            throw new ArgumentException("编排模板无效，模板仅保存样式与参数，不包含素材、字幕正文或Key。");
        Captions.Validate(new());
    }
    public Task SaveAsync(string path, CancellationToken token) { Validate(); return JsonStore.SaveAsync(path, this, token); }
    public static async Task<WorkflowTemplate> LoadAsync(string path, CancellationToken token)
    {
        // The size check comes before reading, so an oversized file is never read.
        if (new FileInfo(path).Length > 200_000) throw new IOException("模板文件超过200KB。");
        var item = JsonSerializer.Deserialize<WorkflowTemplate>(await File.ReadAllTextAsync(path, token), JsonStore.Options) ?? throw new IOException("模板内容为空。"); item.Validate(); return item;
    }
}
