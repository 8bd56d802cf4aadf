/*
 * Plain data holders for story output (summary, hooks and b-roll ideas) and for caption
 * translations whose lines carry a Guid id.
 */
namespace VideoWorkbench;

internal sealed class WorkflowStory
{
    public string Summary { get; set; } = ""; public List<string> Hooks { get; set; } = []; public List<string> BrollIdeas { get; set; } = [];
}

internal sealed class CaptionTranslationLine
{
    public Guid Id { get; set; } public string Text { get; set; } = "";
}

internal sealed class CaptionTranslation
{
    public List<CaptionTranslationLine> Lines { get; set; } = [];
}
