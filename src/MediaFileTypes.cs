/*
 * Holds the desktop app's accepted media extensions as case-insensitive sets, plus file-dialog
 * filter strings. Visual and VisualFilter are derived from Supported minus Audio, while Filter is
 * written out separately.
 */
using System.Linq;

namespace VideoWorkbench;

// 桌面端接受的媒体格式:对话框筛选串与不区分大小写的扩展名集合,画面格式由全部格式去掉音频派生。
internal static class MediaFileTypes
{
    internal const string Filter = "视频、图片与音频|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.m4v;*.ts;*.wmv;*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.mp3;*.wav;*.m4a;*.flac;*.aac;*.ogg;*.wma";
    /// <summary>
    /// OrdinalIgnoreCase lets ".PNG" or ".Jpg" match without lower-casing the extension first.
    /// </summary>
    internal static readonly System.Collections.Generic.HashSet<string> Images = new([".png", ".jpg", ".jpeg", ".webp", ".bmp"], System.StringComparer.OrdinalIgnoreCase);
    internal static readonly System.Collections.Generic.HashSet<string> Supported = new([".mp4", ".mov", ".mkv", ".avi", ".webm", ".m4v", ".ts", ".wmv", ".png", ".jpg", ".jpeg", ".webp", ".bmp", ".mp3", ".wav", ".m4a", ".flac", ".aac", ".ogg", ".wma"], System.StringComparer.OrdinalIgnoreCase);
    internal static readonly System.Collections.Generic.HashSet<string> Audio = new([".mp3", ".wav", ".m4a", ".flac", ".aac", ".ogg", ".wma"], System.StringComparer.OrdinalIgnoreCase);
    internal static readonly System.Collections.Generic.HashSet<string> Visual = new(Supported.Except(Audio), System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each visual extension, such as ".png", becomes "*.png", and these are joined by semicolons
    /// after the dialog label.
    /// </summary>
    internal static readonly string VisualFilter = $"视频与图片|{string.Join(';', Visual.Select(extension => $"*{extension}"))}";
}
