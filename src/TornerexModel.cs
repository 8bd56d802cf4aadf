namespace VideoWorkbench;

/// <summary>
/// One 典名 model as the catalogue lists it: Purpose is text, analysis, video or speech, and
/// Adapter names the request interface (chat, seedance, kling, minimax-speech).
/// </summary>
public sealed record TornerexModel(string Id, string Name, string Purpose, string Adapter);
