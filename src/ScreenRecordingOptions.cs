namespace VideoWorkbench;

/// <summary>
/// The screen-recording choices, remembered between recordings in the studio folder.
/// </summary>
internal sealed class ScreenRecordingOptions
{
    /// <summary>Screen device name, e.g. \\.\DISPLAY1; empty records the primary display.</summary>
    public string Display { get; set; } = "";
    /// <summary>none, system, microphone or both.</summary>
    public string Sound { get; set; } = "system";
    /// <summary>Audio endpoint id of the microphone.</summary>
    public string Microphone { get; set; } = "";
    public int FrameRate { get; set; } = 30;
    /// <summary>Longest side in pixels; 0 keeps the display size.</summary>
    public int LongEdge { get; set; } = 1920;
    public string OutputFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "短剧剪辑助手", "屏幕录制");

    internal static string FilePath => Path.Combine(StudioStorage.Root, "屏幕录制设置.json");

    public void Validate()
    {
        if (Display is null || Display.Length > 256 || Sound is not ("none" or "system" or "microphone" or "both") || Microphone is null || Microphone.Length > 512)
            throw new ArgumentException("请选择显示器和录制声音。");
        // A microphone is needed only when the sound choice includes it.
        if (Sound is "microphone" or "both" && string.IsNullOrWhiteSpace(Microphone))
            throw new ArgumentException("请选择要录制的麦克风。");
        if (FrameRate is not (15 or 24 or 30 or 60) || LongEdge is not (1280 or 1920 or 0))
            throw new ArgumentException("请选择列表中的帧率和画面大小。");
        if (string.IsNullOrWhiteSpace(OutputFolder) || !Path.IsPathFullyQualified(OutputFolder))
            throw new ArgumentException("请选择录制保存位置。");
    }

    internal static async Task<ScreenRecordingOptions> LoadAsync()
    {
        var options = await StudioStorage.ReadAsync(FilePath, () => new ScreenRecordingOptions());
        // A saved file that no longer passes validation falls back to the defaults.
        try { options.Validate(); return options; }
        catch (ArgumentException) { return new(); }
    }

    internal async Task SaveAsync()
    {
        Validate();
        Directory.CreateDirectory(StudioStorage.Root);
        await JsonStore.SaveAsync(FilePath, this);
    }
}
