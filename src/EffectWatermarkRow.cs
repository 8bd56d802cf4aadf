using System.IO;

namespace VideoWorkbench;

/// <summary>One text or image watermark in the watermark list.</summary>
internal sealed class EffectWatermarkRow
{
    public WatermarkOptions Value { get; init; } = new();
    public override string ToString() => Value.Kind == "图片" ? "图片 · " + Path.GetFileName(Value.Image) : "文字 · " + Value.Text;
}
