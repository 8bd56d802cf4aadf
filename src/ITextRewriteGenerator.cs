namespace VideoWorkbench;

/// <summary>Writes one rewritten version for a request; the Tornerex chat model is the default.</summary>
internal interface ITextRewriteGenerator
{
    Task<string> GenerateAsync(TextRewriteRequest request, CancellationToken token);
}
