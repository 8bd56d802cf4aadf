/*
 * Plain property bags for drama commentary: each analysed chunk gives a summary and timed, scored
 * moments, and each narration line in a script refers back to moments by Id. The result puts the
 * script together with its composition document.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace VideoWorkbench;

internal sealed class DramaMoment
{
    public string Id { get; set; } = "";
    public double Start { get; set; }
    public double End { get; set; }
    public string Description { get; set; } = "";
    public int Importance { get; set; }
}

internal sealed class DramaChunk
{
    public string Summary { get; set; } = "";
    public List<DramaMoment> Moments { get; set; } = [];
}

internal sealed class DramaNarration
{
    public string Text { get; set; } = "";
    /// <summary>
    /// The link to moments is only by matching Id strings. These classes hold no reference to the
    /// moments and do no check.
    /// </summary>
    public List<string> MomentIds { get; set; } = [];
}

internal sealed class DramaScript
{
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<DramaNarration> Lines { get; set; } = [];
}

internal sealed class DramaCommentaryResult
{
    public string Video { get; set; } = "";
    public string Md5 { get; set; } = "";
    public int AnalyzedChunks { get; set; }
    public CompositionDocument Document { get; set; } = new();
    public DramaScript Script { get; set; } = new();
}
