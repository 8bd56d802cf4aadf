using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace VideoWorkbench;

internal static class V5TextEvidence {
    /// <summary>
    /// Returns up to maximum dialogues spread evenly across the time-sorted list, with their
    /// serialized sizes summing within byteBudget; empty input, a non-positive maximum or no item
    /// fitting alone gives an empty result.
    /// </summary>
    internal static IReadOnlyList<V4ShortDramaDialogue> Sample(IEnumerable<V4ShortDramaDialogue> input, int maximum, int byteBudget) {
        var values = input.OrderBy(value => value.Start).ThenBy(value => value.End).ToArray();
        if (values.Length == 0) return Array.Empty<V4ShortDramaDialogue>();
        // Each size is the item's UTF-8 JSON length under the shared store options, plus one byte.
        var sizes = values.Select(value => Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(value, JsonStore.Options)) + 1).ToArray();
        // Items too large to fit alone are dropped first, so spacing covers fitting items only.
        var eligible = Enumerable.Range(0, values.Length).Where(index => sizes[index] <= byteBudget).ToArray();
        // Counts are tried from largest down, so the first fitting selection is the biggest evenly
        // spaced one.
        for (var count = Math.Min(maximum, eligible.Length); count >= 1; count--) {
            // Spacing includes both ends: with 10 eligible and count 4, round(i*9/3) picks 0, 3,
            // 6, 9; a count of 1 takes the middle, eligible[5].
            var selected = count == 1 ? new[] { eligible[eligible.Length / 2] } : Enumerable.Range(0, count).Select(index => eligible[(int)Math.Round(index * (eligible.Length - 1d) / (count - 1))]).ToArray();
            if (selected.Sum(index => sizes[index]) <= byteBudget) return selected.Select(index => values[index]).ToArray();
        }
        return Array.Empty<V4ShortDramaDialogue>();
    }
}

internal static class V5Toolbar {
    /// <summary>
    /// Icon outlines in WPF path markup, drawn on a 24 by 24 canvas.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Paths = new Dictionary<string, string> {
        ["picture"] = "M3,4 L21,4 21,20 3,20 Z M3,15 L9,9 14,14 17,11 21,15 M16,7 L16.1,7",
        ["guide"] = "M4,3 L17,3 20,6 20,21 4,21 Z M8,8 L16,8 M8,12 L16,12 M8,16 L13,16",
        ["update"] = "M20,8 A9,9 0 0 0 5,5 L3,8 M3,3 L3,8 8,8 M4,16 A9,9 0 0 0 19,19 L21,16 M21,21 L21,16 16,16",
        ["settings"] = "M9,3 L15,3 16,6 19,7 22,11 20,14 19,18 15,19 13,22 9,20 6,19 5,15 2,12 4,8 7,7 Z M16,12 A4,4 0 1 1 8,12 A4,4 0 1 1 16,12",
        ["cloud"] = "M6,18 A5,5 0 0 1 5,8 A7,7 0 0 1 18,7 A5,5 0 0 1 19,18 Z",
        ["person"] = "M16,7 A4,4 0 1 1 8,7 A4,4 0 1 1 16,7 M4,21 L4,19 A8,8 0 0 1 20,19 L20,21",
        ["wallet"] = "M3,5 L19,5 19,20 3,20 Z M3,5 L16,2 16,5 M14,10 L22,10 22,16 14,16 Z M17,13 L18,13",
        ["exit"] = "M10,3 L3,3 3,21 10,21 M9,12 L22,12 M17,7 L22,12 17,17",
        ["chevron"] = "M6,9 L12,15 18,9",
        ["enhance"] = "M12,2 L14,9 21,11 14,13 12,20 10,13 3,11 10,9 Z M20,2 L20,6 M18,4 L22,4",
    };

    internal static FrameworkElement Icon(string key, double size = 17, string color = "#6974AF") {
        // Unknown keys throw instead of rendering an empty icon.
        if (!Paths.TryGetValue(key, out var data)) throw new ArgumentException("未知工具图标。", nameof(key));
        var path = new Path { Data = Geometry.Parse(data), Stroke = ProductVisuals.Brush(color), StrokeThickness = 1.6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
        // The Viewbox scales the 24-unit canvas uniformly to size; hit testing is off so clicks
        // reach the containing control.
        return new Viewbox { Width = size, Height = size, Stretch = Stretch.Uniform, Child = new Canvas { Width = 24, Height = 24, Children = { path } }, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
    }

    /// <summary>
    /// Places a 17-unit icon in the given stroke color beside the text, 7 units apart.
    /// </summary>
    internal static StackPanel Label(string icon, string text, string color="#6974AF") => new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Children = { Icon(icon, 17, color), new TextBlock { Text = text, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center } } };
}
