using System.Diagnostics;

namespace VideoWorkbench;

/// <summary>
/// The voices a dubbing choice offers: the user's usable cloned voices first (synthesized through
/// MiniMax official), then the built-in voices.
/// </summary>
internal static class DubbingVoices
{
    /// <summary>
    /// cloned replaces the saved voice list; without it the list is read from disk, except in
    /// "diagnostic" mode, which never touches the user's saved voices.
    /// </summary>
    internal static DubbingVoice[] Available(IEnumerable<ClonedVoice>? cloned = null, string? mode = null)
    {
        IEnumerable<ClonedVoice> saved = cloned ?? [];
        if (cloned is null && mode != "diagnostic")
        {
            // An unreadable voice list leaves only the built-in voices instead of blocking the window.
            try { saved = ClonedVoice.Load(); }
            catch (Exception error) when (error is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { Trace.TraceWarning("读取已保存声音：{0}", error.Message); }
        }
        return [.. saved.Where(v => v.State == "可用").Select(v => new DubbingVoice(v.Id, v.Name + " · 克隆", true))
            .Concat(TornerexCatalog.Voices.Select(v => new DubbingVoice(v.Id, v.Name, false)))];
    }
}
