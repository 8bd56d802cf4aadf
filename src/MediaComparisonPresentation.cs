/*
 * Turns a comparison job and its result into Chinese display text. Coverage merges the non-static
 * common ranges of each media, clipped to the selected window, into covered seconds and a
 * percentage of that window. Summary picks a message from comparability, area coverage, media kind
 * and static ranges, and calls Coverage only for non-image results. Position formats a rectangle's
 * fractional coordinates as percentages.
 */
using System.Globalization;
using System.Linq;

namespace VideoWorkbench;

internal static class MediaComparisonPresentation
{
    internal sealed record TimeCoverage(double FirstSeconds, double SecondSeconds, double FirstPercent, double SecondPercent, bool HasStatic);

    internal static TimeCoverage Coverage(MediaComparisonJob job, MediaComparisonResult result)
    {
        // A non-positive end means the selection runs to the media's full duration.
        var firstEnd = job.Options.FirstEnd > 0 ? job.Options.FirstEnd : job.First.Info.Duration;
        var secondEnd = job.Options.SecondEnd > 0 ? job.Options.SecondEnd : job.Second.Info.Duration;
        // Clips each range to the window, drops empty ones, sorts by start and sweeps, merging
        // overlapping or touching ranges so overlap counts once; in a 0–20 window,
        // (2,5),(4,8),(10,12) merge to 6+2 = 8 seconds.
        static double Total(IEnumerable<(double Start,double End)> input, double start, double end) {
            var ranges=input.Select(range=>(Start:Math.Max(start,range.Start),End:Math.Min(end,range.End))).Where(range=>range.End>range.Start).OrderBy(range=>range.Start).ToArray();
            double total=0,left=0,right=0;bool open=false;
            foreach(var range in ranges) {
                if(!open){left=range.Start;right=range.End;open=true;}
                else if(range.Start<=right){right=Math.Max(right,range.End);}
                else {total+=right-left;left=range.Start;right=range.End;}
            }
            return total+(open ? right-left : 0);
        }
        var first = Total(result.CommonRanges.Where(range=>!range.Static).Select(range=>(range.FirstStart,range.FirstEnd)), job.Options.FirstStart, firstEnd);
        var second = Total(result.CommonRanges.Where(range=>!range.Static).Select(range=>(range.SecondStart,range.SecondEnd)), job.Options.SecondStart, secondEnd);
        // An empty or inverted window yields 0% rather than dividing by zero, and Clamp keeps
        // percentages within 0–100.
        var firstWindow = firstEnd-job.Options.FirstStart;
        var secondWindow = secondEnd-job.Options.SecondStart;
        return new(first,second,firstWindow>0?Math.Clamp(first/firstWindow*100,0,100):0,secondWindow>0?Math.Clamp(second/secondWindow*100,0,100):0,result.CommonRanges.Any(range=>range.Static));
    }
    internal static string Summary(MediaComparisonJob job, MediaComparisonResult result)
    {
        if (!result.Comparable) return "本次不可比较，不用低分代替失败。";
        // Both area values must be present; otherwise results at analysis version 3 or later
        // report no reliable region, and earlier ones are described as lacking the figure.
        var area=result.FirstAreaCoverage.HasValue&&result.SecondAreaCoverage.HasValue ? $"共同区域约占所选画面：第一份 {result.FirstAreaCoverage:0.#}% · 第二份 {result.SecondAreaCoverage:0.#}%" : result.AnalysisVersion>=3 ? "尚未找到可靠共同区域；整体分数不能说明未取样部分。" : "旧结果没有记录区域覆盖比例，可继续查看原画面和共同位置。";
        if (result.Kind == "图片") return area+"\n青色框标出共同区域，整幅分数与局部相近程度分别查看。";
        var coverage = Coverage(job, result);
        // When every range is static, timing is unknown, so no coverage line is produced.
        if (coverage.HasStatic && result.CommonRanges.All(range=>range.Static)) return area+"\n取样为静态相近画面，时间对应和速度未确定，不计算共同时间覆盖率。";
        return area+$"\n共同取样跨度：第一份 {coverage.FirstSeconds:0.##} 秒（选段约 {coverage.FirstPercent:0.#}%）· 第二份 {coverage.SecondSeconds:0.##} 秒（约 {coverage.SecondPercent:0.#}%）。这是取样跨度，未逐帧证明中间内容一致。"+(coverage.HasStatic?" 静态范围未计入时间覆盖。":"");
    }
    /// <summary>
    /// InvariantCulture keeps a dot as the decimal separator whatever the system locale.
    /// </summary>
    internal static string Position(MediaComparisonRect value) => string.Create(CultureInfo.InvariantCulture,$"横向 {value.X*100:0.#}% · 纵向 {value.Y*100:0.#}% · 宽 {value.Width*100:0.#}% · 高 {value.Height*100:0.#}%（所选画面的方形预览坐标）");
}
