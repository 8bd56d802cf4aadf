using System.Windows;
using System.Windows.Controls;

namespace VideoWorkbench;

/// <summary>
/// The explanation of similarity scores shown in the duplicate check window and appended to every
/// saved comparison report, so both say the same thing.
/// </summary>
internal static class DuplicateScoreGuide
{
    private static readonly string[] Paragraphs =
    [
        "经验参考值（尚未通过平台实测验证）：旧工具整体分数低于50%，可作为人工复核的参考；10%及以下属于更低的相似参考。两个值都不代表发布成功率，不能保证发布成功，也不能直接套用现版的整体、局部或片段分数。",
        "现版显示本次范围内的整体相似程度、共同区域或连续片段。整体分数较低时，仍可能存在高度相近的局部；一个圆形、背景或短片段相近，也不等于整份素材相同。",
        "没有读到有效画面时是不可比较，不是0%或完全不同。分数只针对本次范围作参考，仍需核对文字、数字、商品细节与上下文，不代表原创或任何平台审核结果。"
    ];

    internal static string Html()
        => "<section><h2>检测说明</h2>" + string.Concat(Paragraphs.Select(text => "<p>" + MediaComparisonProduction.HtmlText(text) + "</p>")) + "</section>";

    internal static UIElement BuildBody()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
        foreach (var text in Paragraphs)
            panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        return panel;
    }
}
