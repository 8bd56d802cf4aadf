/*
 * Serializable settings for a rewriting session: original document, source text, instructions,
 * resulting text, analysis hash, confirmation and retry count.
 */
namespace VideoWorkbench;

internal sealed class DialogueSession
{
    public CompositionDocument Original { get; set; } = new();
    public string SourceText { get; set; } = "";
    public string Instructions { get; set; } = "保留事件、人物关系和事实，换一种自然的中文表达，不增加原文没有的内容。";
    public string Text { get; set; } = "";
    public string AnalysisHash { get; set; } = "";
    public bool Confirmed { get; set; }
    public int Retry { get; set; }
}
