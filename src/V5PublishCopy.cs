using System.Text;

namespace VideoWorkbench;

/// <summary>
/// The short-video platform copy (快手标题与介绍) taken from the publish kit of the editorial
/// analysis; nothing here calls a service again.
/// </summary>
internal static class V5PublishCopy
{
    /// <summary>The plot description, then the tags as "#tag" separated by spaces.</summary>
    internal static string Description(V5EditorialPlan plan)
    {
        string tags = string.Join(' ', plan.Tags.Where(tag => !string.IsNullOrWhiteSpace(tag)).Select(tag => "#" + tag.Trim().TrimStart('#')));
        return string.Join("\n\n", new[] { plan.Description.Trim(), tags }.Where(value => value.Length > 0));
    }

    /// <summary>
    /// Writes "<video>_快手介绍.txt" beside the exported video. An existing file with the same text
    /// is accepted, so exporting again is harmless; a different file is never overwritten.
    /// </summary>
    internal static async Task ExportAlongsideAsync(V4AutoMixJob job, string video, CancellationToken token)
    {
        if (job.Session.Editorial is not { Options.PublishKit: true } plan) return;
        string description = Description(plan);
        if (plan.Titles.Count == 0 && description.Length == 0) return;
        string text = "标题\n" + (plan.Titles.FirstOrDefault() ?? "") + "\n\n介绍与标签\n" + description + "\n";
        string target = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(video))!, Path.GetFileNameWithoutExtension(video) + "_快手介绍.txt");
        if (File.Exists(target))
        {
            if (await File.ReadAllTextAsync(target, token) != text)
                throw new IOException("快手介绍文件已存在且内容不同，不覆盖，请选择新目录。");
            return;
        }
        await File.WriteAllTextAsync(target, text, new UTF8Encoding(false), token);
    }
}
