namespace VideoWorkbench;

/// <summary>
/// The AI accounts whose keys the program keeps, and the requirements that need several of them.
/// Tornerex and MiniMax keep the values 1 and 2 that V5AiGuide.Steps relies on.
/// </summary>
internal enum AiService
{
    None = 0,
    Tornerex = 1,
    MiniMax = 2,
    VolcArk,
    MediaKit,
    /// <summary>Dubbing: MiniMax recognition and official voices, Tornerex rewriting and other voices.</summary>
    Both,
    /// <summary>Creative work without generated video: Tornerex.</summary>
    Script,
    /// <summary>Creative work with a generated opening: Tornerex.</summary>
    Video,
    /// <summary>Creative adaptation with the usual opening: Tornerex.</summary>
    EditingReference,
    /// <summary>Creative adaptation with the seven-second animated opening: Tornerex.</summary>
    EditingMangaAnimate
}
