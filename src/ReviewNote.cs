/*
 * A review note anchored to a timeline chapter, with text, author, times and status flags; its
 * display strings are computed and kept out of JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VideoWorkbench;

/// <summary>审片意见。它和章节/关键帧一样跟随时间轴。</summary>
public sealed class ReviewNote
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public TimelineChapter Anchor { get; set; } = new();
    public string Text { get; set; } = "";
    public string Author { get; set; } = "用户";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public bool Resolved { get; set; }
    public bool OriginalRemoved { get; set; }
    /// <summary>
    /// Anchor seconds shown from hours to milliseconds, so 75.5 becomes 00:01:15.500.
    /// </summary>
    [JsonIgnore] public string Position => TimeSpan.FromSeconds(Anchor.Time).ToString(@"hh\:mm\:ss\.fff");
    [JsonIgnore] public string State => (Resolved ? "已处理" : "待处理") + (OriginalRemoved ? " · 原位置已移除" : "");
    /// <summary>
    /// The anchor is cloned too, so moving the copy's anchor leaves this note alone.
    /// </summary>
    public ReviewNote Clone() { var item = (ReviewNote)MemberwiseClone(); item.Anchor = Anchor.Clone(); return item; }
}
