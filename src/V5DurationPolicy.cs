/*
 * Applies duration and disk-space rules to auto-mix jobs. Recipes whose strategy is "segmented-v1"
 * are flexible: their output capacity is the total source duration instead of a fixed maximum, and
 * validation skips the fixed limits. InputSeconds sums durations with range checks and is reused
 * by the other checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VideoWorkbench;

internal static class V5DurationPolicy
{
    internal const string Segmented = "segmented-v1";
    internal static bool Flexible(V4AutoMixRecipe? recipe) => recipe?.DurationStrategy == Segmented;
    /// <summary>
    /// One frame at 30 fps (about 0.0333 s) is the minimum, and the maximum is the longest span
    /// TimeSpan can hold. NaN and infinity fail.
    /// </summary>
    internal static bool Valid(double seconds) => double.IsFinite(seconds) && seconds >= 1d / 30d && seconds <= TimeSpan.MaxValue.TotalSeconds;
    internal static double OutputCapacity(V4ShortDramaSession session, V4AutoMixRecipe recipe)
        => Flexible(recipe) ? InputSeconds(session.Sources.Select(source => source.Info.Duration)) : recipe.MaxOutputSeconds;
    internal static double InputSeconds(IEnumerable<double> seconds)
    {
        double total = 0; foreach (double value in seconds)
        {
            // The running total is checked after each addition, so a sum out of range throws even
            // when each value is valid. Empty input returns 0.
            if (!Valid(value) || !Valid(total += value)) throw new IOException("素材时长无效或超过系统可表示范围，请核对视频文件。");
        }
        return total;
    }
    internal static void CheckWorkspace(V4AutoMixJob job)
    {
        // After planning, the planned shots' seconds are summed. Single throws on a missing or
        // repeated shot id. Before planning, the smaller of the input total and 1.25×target+30 is
        // used. For example, a 60 s target with 200 s of input gives min(200, 105) = 105.
        double worst = job.PlanPrepared ? job.Session.Plan.Sum(id => job.Session.Shots.Single(shot => shot.Id == id).Seconds)
            : Math.Min(InputSeconds(job.Session.Sources.Select(source => source.Info.Duration)), job.Options.TargetSeconds * 1.25 + 30);
        string? root = Path.GetPathRoot(Path.GetFullPath(job.Session.Folder));
        // Paths with no root and network (UNC) paths skip the free-space check.
        if (root is null || root.StartsWith(@"\\", StringComparison.Ordinal)) return;
        var drive = new DriveInfo(root);
        // The estimate is about 7 MB per second plus 128 MB. For the 105 s case that is
        // 863,000,000 bytes, shown as 0.86GB.
        double need = Math.Ceiling(worst * 7_000_000d + 128_000_000);
        if (drive.AvailableFreeSpace < need)
            throw new IOException($"任务缓存所在的{root}磁盘空间不足。当前方案预计需预留约{need / 1e9:0.##}GB，剩余约{drive.AvailableFreeSpace / 1e9:0.##}GB。请先清理空间；尚未提交下一项AI，已成功结果保留。");
    }
    internal static void ValidateInput(V4AutoMixRecipe recipe, IReadOnlyList<double> sources, double target)
    {
        if (!Valid(target) || sources.Count == 0) throw new IOException("请填写有效的成片时长并导入视频。");
        double input = InputSeconds(sources);
        if (!Flexible(recipe) && (target > 180 || target > recipe.MaxOutputSeconds || input > recipe.MaxSourceSeconds))
            throw new IOException("这个旧任务仍使用旧版时长方案。请新建分段处理任务；原任务、识别结果和成片会保留。");
    }
}
