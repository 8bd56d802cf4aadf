/*
 * Turns exceptions and progress lines into short Chinese messages for users. Reason walks the
 * exception and up to seven inner exceptions. Messages carried by certain exception types come
 * first. After that, a budget exception, status codes, exception types and text patterns are
 * checked in a fixed order. The outermost message's first line is shown only when it contains
 * Chinese and no technical markers; otherwise a generic message is used. VisibleText and Stage
 * clean service and progress text in the same spirit, and Same compares paths.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace VideoWorkbench;

internal static class StudioUserText
{
    internal static string Reason(Exception exception)
    {
        // Only the type name is traced, not the message.
        Trace.TraceWarning("制作未完成，异常类型：{0}", exception.GetType().Name);
        var chain = new List<Exception>();
        // Outermost exception first, capped at eight entries.
        for (Exception? current = exception; current != null && chain.Count < 8; current = current.InnerException)
            chain.Add(current);
        // Types that carry their own UserMessage win over every later rule, at any depth in the
        // chain.
        var unavailable = chain.OfType<TornerexModelUnavailableException>().FirstOrDefault();
        if (unavailable != null) return unavailable.UserMessage;
        var connection = chain.OfType<MediaKitConnectionException>().FirstOrDefault();
        if (connection != null) return connection.UserMessage;
        // Only the first line of the outermost message, used by the last checks.
        var raw = exception.Message.Split('\n', StringSplitOptions.None)[0].Trim();

        var money = chain.OfType<BudgetNotSubmittedException>().FirstOrDefault();
        if (money != null)
        {
            // Takes the first non-empty line that is neither one of the bare heading variants,
            // with full- or half-width colon, nor the fixed notice line.
            var reason = money.Message.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .FirstOrDefault(line => line is not ("暂不能开始制作：" or "暂不能开始制作:" or "暂不能开始：" or "暂不能开始:")
                    && !line.StartsWith("本次未新增AI请求", StringComparison.Ordinal));
            // Kept only if it is 1 to 240 characters, contains a CJK ideograph and has no tool
            // name, path, link or key-like text; both budget returns append the same guidance.
            if (reason is { Length: > 0 and <= 240 }
                && Regex.IsMatch(reason, @"[\u4e00-\u9fff]")
                && !Regex.IsMatch(reason, @"(?i)(ffmpeg|ffprobe|traceback|System\.|HTTP|JSON|API|token|secret|password|exception|[A-Z]:\\|https?://|(?:sk_|AKLT)[A-Za-z0-9_-]+)"))
                return reason + "\n请返回“导入视频”，打开“费用明细”查看未满足的项目；保留原任务，不要重复提交。";
            return "制作前的费用与方案检查尚未通过。\n请返回“导入视频”，打开“费用明细”查看未满足的项目；保留原任务，不要重复提交。";
        }

        // All messages are joined so patterns match a cause at any depth, unlike raw.
        var details = string.Join(" ", chain.Select(cause => cause.Message));
        bool Has(string pattern) => Regex.IsMatch(details, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Status of the first HttpRequestException that has one.
        var http = chain.OfType<HttpRequestException>().FirstOrDefault(cause => cause.StatusCode.HasValue)?.StatusCode;

        // 先处理与用户操作直接对应的问题，再识别账号、服务或网络状态。
        if (chain.OfType<MiniMaxApiException>().Any()
            && Has("No clear speaker was detected"))
            return "没有检测到清晰的说话声。请使用对白更清楚的视频，或手动填写配音文案后继续。原片和任务已保留，软件不会自动重复识别。";
        if (Has("insufficient[_ ](balance|credit|quota)|余额不足|额度不足|欠费"))
            return "服务余额或可用额度不足。请到对应服务平台查看余额，处理后再继续。";
        if (http is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
            || Has("invalid[_ ](api[_ ]?key|token)|incorrect api key|authentication failed|密钥无效|Key.*(无效|过期)"))
            return "所选服务的连接信息无效或已过期。请打开“设置”检查对应账号，保存后再继续。";
        if (http == HttpStatusCode.TooManyRequests
            || Has("rate[_ ]limit|too many requests|请求过于频繁"))
            return "服务当前请求较多，请稍后再继续。如果已提交付费生成，请先在“任务”中查看结果，避免重复提交。";
        // Any status of 500 or above; 401, 403 and 429 were already handled.
        if (http is { } status && (int)status >= 500)
            return "所选服务暂时不可用，请稍后再继续。如果已提交生成，请先在“任务”中查看结果。";
        if (Has("Green net check|inappropriate content|DataInspectionFailed|ContentPolicyViolation"))
            return "生成服务未接受这张人物照片或这段视频。请更换素材后再试，原片段未修改。";
        if (chain.Any(cause => cause is TimeoutException or HttpRequestException or SocketException)
            || Has(@"timed?\s*out|connection.*(reset|refused|closed)|无法连接|连接.*(中断|失败|超时)|下载.*未完成"))
            return "连接暂时中断或等待过久。请检查网络后继续；已下载的内容可续传。若已提交生成，请先查看“任务”，避免重复提交。";
        // The low 16 bits 39 and 112 are the Windows disk-full error codes.
        if (chain.Any(cause => cause is IOException && (cause.HResult & 0xFFFF) is 39 or 112)
            || Has("no space left|disk.*full|磁盘.*(不足|已满)"))
            return "磁盘空间不足。请清理保存位置所在磁盘，或选择空间充足的保存位置，再继续。";
        if (chain.Any(cause => cause is FileNotFoundException or DirectoryNotFoundException))
            return "需要的文件已移动或找不到。请重新添加素材；打开项目时，也可以按提示找回素材。";
        // Access denied counts as an unwritable folder unless the message mentions accounts or
        // login, which then falls through to the raw check.
        if (chain.Any(cause => cause is UnauthorizedAccessException)
            && !Regex.IsMatch(raw, "账号|登录|密码|开通|到期|用户"))
            return "当前文件夹无法写入。请选择“视频”或“文档”中的其他保存位置，确认文件没有被其他程序占用后再试。";
        if (Regex.IsMatch(raw, "(?i)(out of memory|not enough memory|alloc_cpu|DefaultCPUAllocator)"))
            return "可用内存不足，请关闭其他正在处理的任务后重试。原素材已保留。";
        // Same filter as the budget reason, with a wider list of tool names.
        if (raw.Length is > 0 and <= 240 && Regex.IsMatch(raw, @"[\u4e00-\u9fff]")
            && !Regex.IsMatch(raw, @"(?i)(ffmpeg|ffprobe|uv\.exe|python|whisper|lama|traceback|System\.|HTTP|JSON|API|token|exception|process exit|[A-Z]:\\|https?://)"))
            return raw;
        return "这次操作未完成。请检查素材和所选服务；制作任务可在“任务”中查看进度后继续。";
    }

    /// <summary>
    /// Text from a service made safe to show and store: control characters become spaces, runs of
    /// white space collapse to one, and the result is cut to max characters.
    /// </summary>
    internal static string VisibleText(string? text, int max = 1000)
    {
        // Null becomes empty; control characters turn into spaces before white space collapses.
        var visible = Regex.Replace(new string((text ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray()), @"\s+", " ").Trim();
        // The cut never splits a surrogate pair.
        if (visible.Length <= max) return visible;
        // With max 1000 and a high surrogate at index 999, 999 characters are kept.
        var end = char.IsHighSurrogate(visible[max - 1]) ? max - 1 : max;
        return visible[..end].TrimEnd();
    }

    /// <summary>Whether two paths name the same file, compared as full paths, ignoring case.</summary>
    internal static bool Same(string a, string b)
        => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    internal static string Stage(string text)
    {
        // Renaming comes first, so the renamed text is what the checks below test and return.
        text = text.Replace("正在重新编码", "正在处理画面")
            .Replace("完整解码检查", "正在核对成品")
            .Replace("合成多轨区间", "正在组合画面与声音")
            .Replace("封装多轨成品", "正在保存成品");
        // A recognizer progress line becomes a fixed message plus its first percentage; a line
        // with "45%" gives the message followed by " · 45%".
        if (text.Contains("whisper_print_progress_callback", StringComparison.OrdinalIgnoreCase))
        {
            var percent = Regex.Match(text, @"\d{1,3}%");
            return "正在识别人声" + (percent.Success ? " · " + percent.Value : "");
        }
        // Any other line with a technical marker is replaced by a generic waiting message.
        return Regex.IsMatch(text, @"(?i)(MD5|sha256|ffmpeg|ffprobe|uv\.exe|python|whisper|lama|traceback|HTTP|JSON|token|codec|libx264)")
            ? "正在准备和检查制作内容，请稍候。"
            : text;
    }

}
