/*
 * Sends analysis requests to the Volcengine Ark chat completions endpoint, and submits and
 * downloads keyframe image edits. RequestAsync checks limits and inlines frames as base64 data
 * URLs. It reserves spending before sending and archives each reply body it reads, with the key
 * masked, under a client request id. It marks the spending as submitted only after Text confirms a
 * complete answer. VolcAutoMixKeyframeImageService needs PrepareAsync before SubmitAsync; it
 * returns the raw status and body for the caller to judge, while DownloadAsync streams an image to
 * a new file under a 30 MB cap.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
namespace VideoWorkbench; internal static class VolcArkText { internal const string DefaultModel="doubao-seed-2-1-pro-260915", PriceKey="volcengine:ark:doubao-seed-2-1-pro:analysis";
 /// <summary>
 /// A non-empty environment variable replaces the base address; a trailing slash is trimmed before
 /// the path is appended.
 /// </summary>
 internal static readonly string Endpoint=(Environment.GetEnvironmentVariable("VIDEOWORKBENCH_VOLC_ARK_BASE") is {Length:>0} value?value.TrimEnd('/'):"https://ark.cn-beijing.volces.com/api/v3")+"/chat/completions";
 /// <summary>
 /// Redirects are not followed, so a 3xx reply is archived and reported as a failure.
 /// </summary>
 static readonly HttpClient Client=new(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(5)};
 internal static bool Enabled(V4ShortDramaSession session)=>session.SpeechProvider=="volcengine";
 internal static SpendingQuote Quote()=>new("火山方舟 · 剧情与画面分析",PriceKey,1m,null,"按输入、输出Token结算；本次估算由费用确认保存，不把资源包或试用额度计为永久免费。以火山账单为准。");
 internal static async Task<JsonElement> RequestAsync(string model,string prompt,IReadOnlyList<string> frames,CancellationToken token)
 {
  // Only the default model, a prompt of 1 to 180000 characters and up to 80 frames pass; anything
  // else fails before the key lookup or any spending.
  if(model!=DefaultModel||prompt.Length is<1 or>180000||frames.Count>80)throw new IOException("火山分析的模型、文字或图片数量超过当前工作流容量，尚未提交。");
  var content=new List<object>{new{type="text",text=prompt}};
  // Each frame must exist and be 1 to 2,000,000 bytes, and is sent as a data URL with the
  // image/jpeg type.
  foreach(var path in frames){var f=new FileInfo(path); if(!f.Exists||f.Length<=0||f.Length>2_000_000)throw new IOException("分析图片缺失或超过2MB，尚未提交。"); content.Add(new{type="image_url",image_url=new{url="data:image/jpeg;base64,"+Convert.ToBase64String(await File.ReadAllBytesAsync(path,token))}});}
  string key=AiAccountSetup.Key(AiService.VolcArk,token);
  // The request is non-streaming, with thinking disabled, output capped at 8000 tokens and a
  // JSON-object response format.
  var payload=new{model,messages=new object[]{new{role="user",content}},stream=false,max_completion_tokens=8000,thinking=new{type="disabled"},response_format=new{type="json_object"}};
  // Spending is reserved before sending, so it stays recorded even if the call later fails.
  var spending=await Spending.ReserveAsync(Quote(),token);
  using var request=new HttpRequestMessage(HttpMethod.Post,Endpoint){Content=new StringContent(JsonSerializer.Serialize(payload),Encoding.UTF8,"application/json")};
  request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",key);
  // A fresh id is sent in a header and also names the archive file, which links the saved reply to
  // the request.
  string requestId=Guid.NewGuid().ToString();
  request.Headers.Add("X-Client-Request-Id",requestId);
  using var response=await Client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token);
  // Any occurrence of the key is masked before the body is stored or parsed.
  var raw=(await TornerexClient.ReadBoundedAsync(response.Content,2_000_000,token)).Replace(key,"[已隐藏]",StringComparison.Ordinal);
  var archive=Path.Combine(StudioStorage.Root,"volc-ark-replies"); Directory.CreateDirectory(archive);
  // Saved with CancellationToken.None and before the status check, so failed replies are kept as
  // well.
  await JsonStore.SaveAsync(Path.Combine(archive,requestId+".json"),new{requestId,model,status=(int)response.StatusCode,receivedAt=DateTimeOffset.UtcNow,raw},CancellationToken.None);
  if(!response.IsSuccessStatusCode)throw new IOException($"火山方舟返回HTTP {(int)response.StatusCode}，请核对模型开通、权限和余额；本次不会自动转用其他平台或重发。");
  using var document=JsonDocument.Parse(raw);
  // A top-level error property fails even when the status is a success.
  if(document.RootElement.TryGetProperty("error",out _))throw new IOException("火山方舟返回错误答复，请核对服务状态，不自动再次收费。");
  // Called only to validate; the whole root is returned, not the text.
  Text(document.RootElement);
  await Spending.MarkAsync(spending,"已提交");
  // Cloned because document is disposed on return.
  return document.RootElement.Clone();
 }
 /// <summary>
 /// Requires exactly one choice whose message content is a non-blank string.
 /// </summary>
 internal static string Text(JsonElement root){if(!root.TryGetProperty("choices",out var choices)||choices.ValueKind!=JsonValueKind.Array||choices.GetArrayLength()!=1||!choices[0].TryGetProperty("message",out var message)||!message.TryGetProperty("content",out var content)||content.ValueKind!=JsonValueKind.String||string.IsNullOrWhiteSpace(content.GetString()))throw new IOException("火山分析没有返回完整文字，已有答复保留，不自动重发。");
  // A finish_reason other than stop, such as length, fails; a missing or null reason is accepted.
  if(choices[0].TryGetProperty("finish_reason",out var reason) && reason.GetString() is not null and not"stop")throw new IOException("火山分析未正常完成全文，已有答复保留，不自动重发。"); return content.GetString()!;}
}

/// <summary>
/// Returns the whole reply JSON as text, not just the message content.
/// </summary>
internal sealed class VolcArkAnalysisService:IV4ShortDramaAnalysisService,IV5EditorialService
{ public async Task<string> AnalyzeAsync(string model,string prompt,IReadOnlyList<string> frames,CancellationToken token)=>(await VolcArkText.RequestAsync(model,prompt,frames,token)).GetRawText(); }

internal sealed record VolcKeyframeImageReply(int StatusCode,string Raw,string HeaderRequestId);
internal sealed class VolcAutoMixKeyframeImageService:IVolcAutoMixKeyframeImageService
{
 /// <summary>
 /// Shared clients for submission (8 minutes) and downloads (5 minutes), used when none are
 /// supplied.
 /// </summary>
 static readonly HttpClient Shared=new(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(8)};
 static readonly HttpClient Downloads=new(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(5)};
 readonly Func<CancellationToken,Task<string>> keyProvider;
 readonly HttpClient? client,downloadClient;
 /// <summary>
 /// Empty until PrepareAsync; SubmitAsync refuses to run while it is empty.
 /// </summary>
 string key="";
 public VolcAutoMixKeyframeImageService(Func<CancellationToken,Task<string>> keyProvider,HttpClient? supplied=null,HttpClient? suppliedDownloads=null)
  {this.keyProvider=keyProvider; client=supplied; downloadClient=suppliedDownloads;}
 public async Task PrepareAsync(CancellationToken token)
 {
  token.ThrowIfCancellationRequested(); key=(await keyProvider(token)).Trim();
  // Rejects a key that is blank or longer than 1200 characters after trimming.
  if(string.IsNullOrWhiteSpace(key)||key.Length>1200)throw new IOException("请先配置火山方舟 API Key，尚未提交关键帧编辑。");
 }
 public async Task<VolcKeyframeImageReply> SubmitAsync(System.Text.Json.JsonElement payload,CancellationToken token)
 {
  if(key.Length==0)throw new InvalidOperationException("关键帧图像服务尚未准备。");
  using var request=new HttpRequestMessage(HttpMethod.Post,VolcAutoMixKeyframeImage.Endpoint);
  request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",key);
  request.Content=new StringContent(payload.GetRawText(),System.Text.Encoding.UTF8,"application/json");
  // Non-success statuses are not thrown here; the caller gets the status and body.
  using var response=await(client??Shared).SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token);
  var raw=await ReadAsync(response.Content,2000000,token);
  // The headers are tried in the order listed, multiple values are joined with commas, and when
  // none is found the id is an empty string.
  var requestId=new[]{"X-Request-Id","Request-Id","X-Tt-Logid"}.Select(name=>response.Headers.TryGetValues(name,out var values)?string.Join(',',values):"").FirstOrDefault(value=>value.Length>0)??"";
  return new VolcKeyframeImageReply((int)response.StatusCode,raw.Replace(key,"[API_KEY_REDACTED]",StringComparison.Ordinal),requestId.Replace(key,"[API_KEY_REDACTED]",StringComparison.Ordinal));
 }
 public async Task DownloadAsync(string url,string path,CancellationToken token)
 {
  VolcAutoMixKeyframeImage.ValidateUrl(url);
  using var response=await(downloadClient??Downloads).GetAsync(url,HttpCompletionOption.ResponseHeadersRead,token);
  // A declared length over 30,000,000 bytes fails early; the loop below also counts bytes, because
  // the header may be absent.
  response.EnsureSuccessStatusCode(); if(response.Content.Headers.ContentLength is > 30_000_000)throw new IOException("关键帧图片超过 30 MB，未登记完成。");
  await using var input=await response.Content.ReadAsStreamAsync(token);
  // CreateNew throws if the file already exists, so an existing image is never overwritten.
  await using var output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,FileOptions.Asynchronous);
  var buffer=new byte[81920]; long total=0; int read;
  while((read=await input.ReadAsync(buffer,token))>0){total+=read; if(total>30000000)throw new IOException("关键帧图片超过 30 MB，已保存请求且不会重新生成。"); await output.WriteAsync(buffer.AsMemory(0,read),token);}
 }
 static async Task<string> ReadAsync(HttpContent content,int maximum,CancellationToken token)
 {
  // A missing length compares as false here, which leaves the check to the loop.
  if(content.Headers.ContentLength>maximum)throw new IOException("图片接口答复超过容量，受理情况未知，不会自动重新提交。");
  await using var stream=await content.ReadAsStreamAsync(token); using var memory=new MemoryStream(); var buffer=new byte[81920]; int read;
  // Fails as soon as the next chunk would pass maximum: with 2,000,000, a body of 2,000,001 bytes
  // fails.
  while((read=await stream.ReadAsync(buffer,token))>0){if(memory.Length+read>maximum)throw new IOException("图片接口答复超过容量，受理情况未知，不会自动重新提交。");memory.Write(buffer,0,read);}
  return System.Text.Encoding.UTF8.GetString(memory.ToArray());
 }
}
