/*
 * Holds watermark settings for text or image marks, with range checks that throw
 * ArgumentException.
 */
namespace VideoWorkbench;

/// <summary>Validated workbench watermark settings.</summary>
public sealed class WatermarkOptions
{
    public string Kind { get; set; } = "文字";
    public Guid TrackId { get; set; }
    public string Text { get; set; } = "我的作品";
    public string Image { get; set; } = "";
    public string Color { get; set; } = "#FFFFFF";
    public double Width { get; set; } = 18;
    public double Opacity { get; set; } = 65;
    public double X { get; set; } = 96;
    public double Y { get; set; } = 4;
    public double Start { get; set; }
    public double End { get; set; }

    /// <summary>
    /// Every field is a string, a double or a Guid, so the shallow copy shares nothing that can be
    /// changed in place.
    /// </summary>
    public WatermarkOptions Clone() => (WatermarkOptions)MemberwiseClone();

    public void Validate()
    {
        // Text kind needs non-blank Text and image kind needs non-blank Image. Text must be
        // single-line and at most 80 characters whichever kind is chosen.
        if (Kind is not ("文字" or "图片") || Text is null || Image is null || Text.Length > 80 || Text.Contains('\n') || Text.Contains('\r') ||
            (Kind == "文字" && string.IsNullOrWhiteSpace(Text)) || (Kind == "图片" && string.IsNullOrWhiteSpace(Image)))
            throw new ArgumentException("请输入1至80字的单行水印，或选择水印图片。");
        // Color must be one of four fixed values. Width must be 3 to 40, Opacity 5 to 100, and X
        // and Y 0 to 100. End must exceed Start and be at most 7200, so the defaults of Start 0
        // and End 0 fail until End is set.
        if (Color is not ("#FFFFFF" or "#111827" or "#A6B4FF" or "#FFD166") || new double[] { Width, Opacity, X, Y, Start, End }.Any(value => !double.IsFinite(value)) || Width is < 3 or > 40 || Opacity is < 5 or > 100 || X is < 0 or > 100 || Y is < 0 or > 100 || Start < 0 || End <= Start || End > 7200)
            throw new ArgumentException("请检查水印大小、透明度、位置和显示时间。");
    }
}
