/*
 * Renders one fixed set of titled explanation sections in two forms: WPF text blocks for the
 * duplicate-check view and an HTML details block for reports. Both methods walk the same Sections
 * array in order, so editing it changes both outputs together.
 */
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace VideoWorkbench;

/// <summary>
/// The "检测说明" shown under the duplicate check and appended to comparison reports: how the old
/// tools' overall scores may be read, and what the current scores mean.
/// </summary>
internal static class DuplicateScoreGuide
{
    private static readonly (string Title, string Body)[] Sections =
    [
        ("旧工具分档", "旧工具整体分数低于50%，可作为人工复核的参考；10%及以下属于更低的相似参考。以上为经验参考值，尚未通过平台实测验证。两个值都不代表发布成功率，不能保证发布成功，也不能直接套用现版的整体、局部或片段分数。"),
        ("现版分数", "现版显示本次范围内的整体相似程度（结构、色彩、细节、像素）、共同区域或连续片段。整体分数较低时，仍可能存在高度相近的局部；一个圆形、背景或短片段相近，也不等于整份素材相同。"),
        ("不可比较", "没有读到有效画面时是不可比较，不是0%或完全不同。"),
        ("核对范围", "视频画面取样不等于检查每一帧，也不对声音作判断；短于取样间隔的共同内容可能遗漏。分数只针对本次范围作参考，仍需核对文字、数字、商品细节与上下文，不代表原创或任何平台审核结果。")
    ];

    /// <summary>
    /// Each section becomes a semibold title followed by a wrapped, muted body text.
    /// </summary>
    internal static UIElement BuildBody()
    {
        var body = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
        foreach (var (title, text) in Sections)
        {
            body.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 2) });
            body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = ProductVisuals.Muted });
        }
        return body;
    }

    internal static string Html()
    {
        var html = new StringBuilder("<details><summary>检测说明 · 旧工具分档与经验参考</summary>");
        // Titles and bodies are HTML-encoded, so characters such as < or & in the text cannot
        // break the report markup.
        foreach (var (title, text) in Sections) html.Append("<h3>").Append(WebUtility.HtmlEncode(title)).Append("</h3><p>").Append(WebUtility.HtmlEncode(text)).Append("</p>");
        return html.Append("</details>").ToString();
    }
}
