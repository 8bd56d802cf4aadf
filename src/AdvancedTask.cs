namespace VideoWorkbench;

/// <summary>
/// A local helper task as saved in 本机处理任务.json: the project it started from, the chosen clip
/// and settings, the speakers found and the prepared result.
/// </summary>
internal sealed class AdvancedTask
{
    public CompositionProject Original { get; set; } = new();
    public Guid ClipId { get; set; }
    public AdvancedEntry Entry { get; set; }
    public string Folder { get; set; } = "";
    public string Ratio { get; set; } = "9:16";
    /// <summary>"tornerex" (online) or "local".</summary>
    public string Provider { get; set; } = "local";
    public bool Reframe { get; set; }
    public double Zoom { get; set; } = 1.25;
    public double PreviewAt { get; set; }
    /// <summary>x, y, width, height as fractions of the frame; null when nothing is selected.</summary>
    public double[]? Box { get; set; }
    public bool Manual { get; set; }
    public string Language { get; set; } = "zh";
    /// <summary>0 lets the helper find the number of speakers; otherwise 1–8.</summary>
    public int SpeakerCount { get; set; }
    public List<SpeakerSegment> Speakers { get; set; } = [];
    public CompositionProject? Prepared { get; set; }

    /// <summary>
    /// Throws ArgumentException for a missing or out-of-range field, so a damaged task file is
    /// refused like an unreadable one.
    /// </summary>
    public void Validate()
    {
        if (!Enum.IsDefined(Entry) || Original is null || string.IsNullOrWhiteSpace(Folder) || !CanvasRatios.Values.Contains(Ratio)
            || Provider is not ("tornerex" or "local") || Language is not ("zh" or "en") || SpeakerCount is < 0 or > 8 || Speakers is null || Speakers.Any(s => s is null))
            throw new ArgumentException("本机处理任务无效：功能、画幅、处理方式、语言或说话人数不正确。");
        if (!double.IsFinite(Zoom) || Zoom < 1 || Zoom > 3 || !double.IsFinite(PreviewAt) || PreviewAt < 0)
            throw new ArgumentException("本机处理任务无效：放大倍数需为 1–3，预览位置不能为负。");
        // A 1 ‰ tolerance allows for rounding of a box drawn to the frame's edge.
        if (Box is not null && (Box.Length != 4 || Box.Any(v => !double.IsFinite(v) || v < 0) || Box[2] <= 0 || Box[3] <= 0
            || Box[0] + Box[2] > 1.001 || Box[1] + Box[3] > 1.001))
            throw new ArgumentException("本机处理任务无效：框选区域需位于画面内。");
    }
}
