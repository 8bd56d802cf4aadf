using System.IO;

namespace VideoWorkbench;

/// <summary>One picture-in-picture, sticker or video watermark in the overlay list.</summary>
internal sealed class EffectOverlayRow
{
    public EffectBatchOverlay Value { get; init; } = new();
    public override string ToString() => Value.Kind + " · " + Path.GetFileName(Value.Source?.Path ?? "");
}
