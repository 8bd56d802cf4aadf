namespace VideoWorkbench;

/// <summary>
/// The background-music choice of a task: "local" (a file the user picked, bound by its SHA-256
/// and probe), "ai" (Volcano Engine instrumental from Prompt) or "none", the default, which adds no
/// music and calls no paid service. Strings are never null, so V4AutoMixMusic.Validate can check
/// them; the default prompt is a valid Chinese instrumental description, so a plain AI or "none"
/// choice passes as it is.
/// </summary>
internal sealed class V4AutoMixMusicOptions
{
    public string Source { get; set; } = "none";
    public string LocalPath { get; set; } = "";
    public string LocalHash { get; set; } = "";
    public VideoInfo? LocalInfo { get; set; }
    public string Prompt { get; set; } = "短剧解说背景纯器乐，舒缓钢琴与轻弦乐铺底，情绪随剧情逐步递进，音量克制给解说留空间，无歌词、无人声、无合唱。";
}
