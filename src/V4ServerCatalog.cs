/*
 * Declares the service contracts that callers use to reach account, AI generation, analysis,
 * caption, watermark, speech and media-processing back ends, so callers depend on interfaces
 * rather than on concrete clients. Most operations return tasks and take a CancellationToken, so a
 * long network job can be abandoned. Several services expose Prepare, Upload or Submit, Download
 * and Remove steps. Media-processing contracts report progress as text through an Action<string>.
 */
using System.Net.Http;
using System.Text.Json;

namespace VideoWorkbench;
internal interface IV4AccountService
{
 AccountUser CurrentUser { get; }
 Task<AccountUser> RefreshAuthorizationAsync(CancellationToken token);
 Task<WatermarkWallet> WalletAsync(CancellationToken token);
 Task<V4AccountCatalog> PlansAsync(string purpose,CancellationToken token);
}
internal interface IV4AutoMixAiMusicService
{
 /// <summary>
 /// Duration is a double in seconds. The verifyCurrent callback is optional and defaults to null
 /// when callers omit it.
 /// </summary>
 Task<V4AutoMixAiMusicGenerated> GenerateAsync(double requestedSeconds,string prompt,string folder,
  Action<string> progress,CancellationToken token,Func<CancellationToken,Task> verifyCurrent=null);
}
internal interface IV4AutoMixKeyframeImageService
{
 Task PrepareAsync(CancellationToken token);
 Task<V4KeyframeImageReply> SubmitAsync(JsonElement payload,CancellationToken token);
 Task DownloadAsync(string url,string path,CancellationToken token);
}
/// <summary>
/// Resolves a task id from a model name and a payload hash, and returns it as a string.
/// </summary>
internal interface IV4AutoMixVisualSubmissionRecovery
{ Task<string> RecoverTaskIdAsync(string model,string payloadHash,CancellationToken token); }
/// <summary>
/// Has the same prepare, submit and download shape as IV4AutoMixKeyframeImageService, but replies
/// with a VolcKeyframeImageReply.
/// </summary>
internal interface IVolcAutoMixKeyframeImageService
{
 Task PrepareAsync(CancellationToken token);
 Task<VolcKeyframeImageReply> SubmitAsync(JsonElement payload,CancellationToken token);
 Task DownloadAsync(string url,string path,CancellationToken token);
}
/// <summary>
/// UploadAsync returns an id and a URL as a tuple. SubmitAsync takes an untyped payload and a
/// duration and returns a string. DownloadAsync takes a task id. RemoveAsync takes no cancellation
/// token.
/// </summary>
internal interface IV4CloudCharacterService
{
 Task PrepareAsync(CancellationToken token);
 Task<(string Id,string Url)> UploadAsync(string path,CancellationToken token);
 Task<string> SubmitAsync(object payload,double seconds,CancellationToken token);
 Task DownloadAsync(string taskId,string output,Action<string> progress,CancellationToken token);
 Task RemoveAsync(string id);
}
/// <summary>
/// Shares its signature with IV5EditorialService: a model, a prompt and an ordered list of strings,
/// with the reply returned as a string.
/// </summary>
internal interface IV4ShortDramaAnalysisService
{ Task<string> AnalyzeAsync(string model,string prompt,IReadOnlyList<string> frames,CancellationToken token); }
internal interface IV5EditorialService
{ Task<string> AnalyzeAsync(string model,string prompt,IReadOnlyList<string> images,CancellationToken token); }
/// <summary>
/// AnalyzeAsync takes a URL and a duration. LocateAsync takes a list of people. Both return a raw
/// JsonElement for the caller to parse.
/// </summary>
internal interface IV4CloudPeopleService
{
 Task PrepareAsync(CancellationToken token);
 Task<(string Id,string Url)> UploadAsync(string path,CancellationToken token);
 Task<JsonElement> AnalyzeAsync(string url,double duration,CancellationToken token);
 Task<JsonElement> LocateAsync(IReadOnlyList<V4Person> people,CancellationToken token);
 Task RemoveAsync(string id);
}
/// <summary>
/// AccountHash is a plain property, read without a token or a task.
/// </summary>
internal interface IV4CaptionRecognizer
{
 Task<V4CaptionRecognition> RecognizeAsync(string audio,CancellationToken token);
 string AccountHash { get; }
}
/// <summary>
/// The region is passed as a raw double array rather than a typed rectangle. The result comes back
/// as a string.
/// </summary>
internal interface IV4CaptionRemoval
{ Task<string> CleanAsync(CompositionClip clip,double[] box,string folder,Action<string> progress,CancellationToken token); }
internal interface IV4CharacterEngine
{ Task<string> GenerateAsync(CompositionClip clip,CharacterOptions options,string folder,Action<string> progress,CancellationToken token); }
/// <summary>
/// CreateAsync takes a quote and a key. JobAsync, CancelAsync and DownloadAsync each address a job
/// by its id string. UploadAsync takes a long maximum. Download progress is reported as a long, not
/// as text.
/// </summary>
internal interface IWatermarkRemovalApi
{
 string Username { get; }
 Task<WatermarkConfig> ConfigAsync(CancellationToken token);
 Task<WatermarkWallet> WalletAsync(CancellationToken token);
 Task<WatermarkInput> UploadAsync(string path,long maximum,CancellationToken token);
 Task<WatermarkQuote> QuoteAsync(string input,string model,string method,WatermarkRect rect,CancellationToken token);
 Task<WatermarkJob> CreateAsync(string quote,string key,CancellationToken token);
 Task<WatermarkJob> JobAsync(string id,CancellationToken token);
 Task<IReadOnlyList<WatermarkJob>> JobsAsync(CancellationToken token);
 Task<WatermarkJob> CancelAsync(string id,CancellationToken token);
 Task DownloadAsync(string id,string path,Action<long> progress,CancellationToken token);
}
/// <summary>
/// Prepare is synchronous even though it takes a token. AnalyzeAsync is generic and constrained to
/// reference types, so each caller picks the reply type T.
/// </summary>
internal interface IVisualSearchAnalysis
{
 void Prepare(CancellationToken token);
 Task<T> AnalyzeAsync<T>(string model,string prompt,IReadOnlyList<string> images,CancellationToken token)
  where T:class;
}
internal interface IVolcSpeechClient
{
 Task<VolcSpeechSynthesisResult> SynthesizeAsync(VolcSpeechSynthesisRequest request,string folder,Action<string> progress,CancellationToken token);
 Task<VolcSpeechRecognitionResult> RecognizeAsync(VolcSpeechRecognitionRequest request,string folder,Action<string> progress,CancellationToken token);
}
/// <summary>
/// Explicit values 0 to 2 keep each tool's numeric form fixed even if the members are reordered.
/// </summary>
internal enum VolcMediaKitTool { PortraitMatte=0, SubtitleErasePro=1, EnhanceFast1080=2 }
/// <summary>
/// The VolcMediaKitTool value picks the operation. As on GenerateAsync, verifyCurrent defaults to
/// null.
/// </summary>
internal interface IVolcMediaKitClient
{ Task<VolcMediaKitResult> ProcessAsync(VolcMediaKitTool tool,string source,string folder,Action<string> progress,CancellationToken token,Func<CancellationToken,Task> verifyCurrent=null); }
