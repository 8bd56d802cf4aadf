/*
 * Talks to the cloud editing service. PrepareAsync obtains the key and, when none was supplied,
 * requires a signed-in account, so it must run first. SubmitAsync reserves spending, then posts
 * the payload and returns a task id. DownloadAsync polls that id until the task finishes and
 * streams the result into a checked file. Uploads and their cleanup go through the account relay.
 */
namespace VideoWorkbench;

sealed class RunwayTimelineService(string? suppliedKey=null,System.Net.Http.HttpClient? suppliedHttp=null):ITimelineRepaintService
{
 /// <summary>
 /// An environment override replaces the default base. Trailing slashes are trimmed and exactly one
 /// is appended, so relative paths such as "tasks/…" concatenate correctly.
 /// </summary>
 internal static readonly string Api=Environment.GetEnvironmentVariable("VIDEOWORKBENCH_RUNWAY_BASE") is {Length:>0} value?value.TrimEnd('/')+"/":"https://api.dev.runwayml.com/v1/";
 /// <summary>
 /// Redirects are disabled. The long timeout covers slow result downloads. One instance is shared
 /// whenever no client is supplied.
 /// </summary>
 static readonly System.Net.Http.HttpClient Shared=new(new System.Net.Http.HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(8)};
 readonly System.Net.Http.HttpClient http=suppliedHttp??Shared;
 /// <summary>
 /// Stays empty until PrepareAsync fills it; RequestAsync refuses to send without it.
 /// </summary>
 string key=suppliedKey??"";
 public async Task PrepareAsync(CancellationToken token)
 {
  if(key.Length==0)key=ExternalCloudKeys.EnsureRunway(token);
  if(suppliedKey==null&&AccountClient.User==null&&!await AccountClient.RestoreAsync(token))throw new IOException("请先登录软件再传送视频工作副本。");
 }
 public Task<(string Id,string Url)> UploadAsync(string path,CancellationToken token)=>AccountClient.RelayVideoAsync(path,token);
 async Task<System.Text.Json.JsonElement> RequestAsync(string path,object? payload,CancellationToken token)
 {
  if(key.Length==0)throw new IOException("服务Key还未设置。");
  // A null payload means GET; otherwise the payload is serialized as a JSON POST body.
  using var request=new System.Net.Http.HttpRequestMessage(payload==null?System.Net.Http.HttpMethod.Get:System.Net.Http.HttpMethod.Post,Api+path);
  request.Headers.Authorization=new("Bearer",key);request.Headers.Add("X-Runway-Version","2024-11-06");
  if(payload!=null)request.Content=new System.Net.Http.StringContent(System.Text.Json.JsonSerializer.Serialize(payload),System.Text.Encoding.UTF8,"application/json");
  using var response=await http.SendAsync(request,System.Net.Http.HttpCompletionOption.ResponseHeadersRead,token);
  if(!response.IsSuccessStatusCode)throw new System.Net.Http.HttpRequestException("Runway服务请求未完成，状态码 "+(int)response.StatusCode+"；请核对账号和服务记录。",null,response.StatusCode);
  // The body is read with a 4,000,000 limit. The root is cloned because the parsed document is
  // disposed on return.
  using var document=System.Text.Json.JsonDocument.Parse(await TornerexClient.ReadBoundedAsync(response.Content,4_000_000,token));return document.RootElement.Clone();
 }
 public async Task<string> SubmitAsync(object payload,double seconds,CancellationToken token)
 {
  // The reservation uses the segment seconds as its quantity. It is marked submitted only after a
  // valid id comes back, so a failed request leaves it unmarked.
  var reservation=await Spending.ReserveAsync(new("云端关键帧编辑","runway:aleph2:video",(decimal)seconds,null,"按所选短段秒数估算，具体费用在提交前核对。"),token);
  var document=await RequestAsync("video_to_video",payload,token);var id=document.GetProperty("id").GetString();if(string.IsNullOrWhiteSpace(id)||id.Length>300)throw new IOException("服务没有返回有效编号，请核对后填回；不会自动重复生成。");await Spending.MarkAsync(reservation,"已提交");return id;
 }
 public async Task DownloadAsync(string taskId,string output,Action<string> progress,CancellationToken token)
 {
  // Polls every 8 seconds for up to 45 minutes, roughly 337 queries at most. On timeout the same
  // id can be queried again later.
  var deadline=DateTimeOffset.UtcNow.AddMinutes(45);
  while(DateTimeOffset.UtcNow<deadline)
  {
   var task=await RequestAsync("tasks/"+Uri.EscapeDataString(taskId),null,token);var status=task.GetProperty("status").GetString();
   if(status is"FAILED"or"CANCELED")throw new IOException("云端任务未完成，已保存编号，请核对原任务。状态："+status);
   if(status=="SUCCEEDED")
   {
    var urls=task.GetProperty("output");var value=urls.EnumerateArray().Select(value=>value.GetString()).FirstOrDefault(value=>!string.IsNullOrWhiteSpace(value));
    // Only the first non-blank output is used. It must be an absolute https address whose host is
    // a name, not loopback or an IP literal.
    if(!Uri.TryCreate(value,UriKind.Absolute,out var uri)||uri.Scheme!="https"||uri.IsLoopback||System.Net.IPAddress.TryParse(uri.Host,out _))throw new IOException("云端结果地址未通过检查。");
    using var response=await http.GetAsync(uri,System.Net.Http.HttpCompletionOption.ResponseHeadersRead,token);response.EnsureSuccessStatusCode();
    // The header check rejects early. The loop below still counts actual bytes, because the length
    // header may be absent.
    if(response.Content.Headers.ContentLength>250_000_000)throw new IOException("云端结果过大，文件保留在服务端。");
    var temporary=output+".partial";
    try
    {
     await using var input=await response.Content.ReadAsStreamAsync(token);await using var destination=File.Create(temporary);var bytes=new byte[81920];long total=0;int read;
     while((read=await input.ReadAsync(bytes,token))>0){total+=read;if(total>250_000_000)throw new IOException("云端结果超过大小限制。");await destination.WriteAsync(bytes.AsMemory(0,read),token);}
     // The stream is closed before probing and moving. The move does not overwrite an existing
     // output. After a successful move no partial file remains for the finally block to delete.
     await destination.DisposeAsync();await new Transcoder().ProbeAsync(temporary,token);File.Move(temporary,output,false);return;
    }
    finally{if(File.Exists(temporary))File.Delete(temporary);}
   }
   progress("云端处理中 · 暂停后继续查询同一编号");await Task.Delay(TimeSpan.FromSeconds(8),token);
  }
  throw new IOException("任务尚未完成，请稍后继续查询原编号。");
 }
 /// <summary>
 /// Cleanup is best effort with its own 8-second limit. Expected failures are only logged by type
 /// name and are never rethrown.
 /// </summary>
 public async Task RemoveUploadAsync(string id){try{using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(8));await AccountClient.RemoveRelayAsync(id,timeout.Token);}catch(Exception error)when(error is IOException or System.Net.Http.HttpRequestException or OperationCanceledException){System.Diagnostics.Trace.TraceWarning("临时传送清理待继续：{0}",error.GetType().Name);}}
}
