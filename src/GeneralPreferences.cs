using System.Text.Json;

namespace VideoWorkbench;

/// <summary>
/// Preferences set in storage management: whether to look for updates at start-up, and how many
/// days idle preview content is kept (0 keeps it until cleaned by hand).
/// </summary>
internal sealed class GeneralPreferences
{
    public bool CheckUpdatesAtStartup { get; set; } = true;
    public int PreviewDays { get; set; } = 14;

    internal static string FilePath => Path.Combine(StudioStorage.Root, "general-preferences.json");

    /// <summary>
    /// A missing file gives the defaults; a damaged or invalid one also does, with a warning, so
    /// start-up never stops on it.
    /// </summary>
    internal static async Task<GeneralPreferences> LoadAsync()
    {
        try
        {
            var preferences = await StudioStorage.ReadAsync(FilePath, () => new GeneralPreferences());
            preferences.Validate();
            return preferences;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            System.Diagnostics.Trace.TraceWarning("通用偏好读取失败，使用默认设置：{0}", ex.Message);
            return new GeneralPreferences();
        }
    }

    internal void Validate()
    {
        if (PreviewDays is not (7 or 14 or 30 or 0)) throw new IOException("请选择预览保留天数。");
    }

    internal async Task SaveAsync(CancellationToken token)
    {
        Validate();
        Directory.CreateDirectory(StudioStorage.Root);
        await JsonStore.SaveAsync(FilePath, this, token);
    }
}
