using System.Text.Json;
using System.Text.RegularExpressions;

namespace VideoWorkbench;

/// <summary>
/// Reads the JSON object a model answered with, from either a stored chat-completion envelope
/// (choices[0].message.content, possibly inside a ```json fence) or a bare object, the form kept
/// for pass-through replies, manual scripts and merged batches.
/// </summary>
internal static class V5ModelJson
{
    /// <summary>
    /// Format faults surface as JsonException or InvalidOperationException, which the callers
    /// turn into their own "reply kept, not resubmitted" message. The element is cloned, so it
    /// outlives the parsed document.
    /// </summary>
    internal static JsonElement Content(string raw)
    {
        using JsonDocument document = JsonDocument.Parse(raw);
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new JsonException("模型答复不是JSON对象。");
        if (!root.TryGetProperty("choices", out _)) return root.Clone();
        string text = Regex.Replace(VolcArkText.Text(root).Trim(), @"^```(?:json)?\s*|\s*```$", "",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        using JsonDocument content = JsonDocument.Parse(text);
        if (content.RootElement.ValueKind != JsonValueKind.Object) throw new JsonException("模型答复内容不是JSON对象。");
        return content.RootElement.Clone();
    }
}
