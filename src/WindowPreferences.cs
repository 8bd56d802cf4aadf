/*
 * Keeps a window's size and maximised state as JSON under the user's local application data. Load
 * returns null for missing, unreadable or out-of-range data. Save writes a temporary file and
 * moves it over the target, logging I/O failures instead of throwing.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

/// <summary>Stores the resizable window's size without putting it in an
/// account, project, or artifact.</summary>
internal sealed record WindowPreferences(double Width, double Height, bool Maximized)
{
    internal static string PathFor(string name) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DramaCutAssistant", "v1", "windows", name + ".json");

    internal static WindowPreferences? Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var preferences = JsonSerializer.Deserialize<WindowPreferences>(File.ReadAllText(path));
            // Both sizes must be between 200 and 20000; otherwise the caller gets null.
            return preferences is { Width: >= 200 and <= 20000, Height: >= 200 and <= 20000 } ? preferences : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            Trace.TraceWarning("无法读取窗口设置：{0}", error.Message);
            return null;
        }
    }

    internal void Save(string path)
    {
        // The temporary file sits beside the target, so the move stays in the same folder.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(temporary, JsonSerializer.Serialize(this));
            File.Move(temporary, path, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning("无法保存窗口设置：{0}", error.Message);
        }
        finally
        {
            // Complete snapshots are written to a temporary file and moved
            // into place; a failed replacement must not leave it behind.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { Trace.TraceWarning("无法清理窗口设置临时文件：{0}", error.Message); }
        }
    }
}
