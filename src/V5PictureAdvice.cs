namespace VideoWorkbench;

/// <summary>
/// Visual advice for one shot. The defaults are the conservative values the prompt asks for when
/// nothing is known: full frame, fast motion, no camera move, direct join.
/// </summary>
internal sealed class V5PictureAdvice
{
    public string Scene { get; set; } = "";
    /// <summary>context, speaker, reaction, detail or action.</summary>
    public string Role { get; set; } = "context";
    /// <summary>full, medium or detail.</summary>
    public string Frame { get; set; } = "full";
    /// <summary>direct or fade, for the join before this shot.</summary>
    public string Join { get; set; } = "direct";
    /// <summary>none, push or pull.</summary>
    public string Motion { get; set; } = "none";
    public bool FastMotion { get; set; } = true;
    public double[]? DetailBox { get; set; }
}
