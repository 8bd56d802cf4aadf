/*
 * Runs a resumable cloud video edit over a timeline range and turns the result into a new project
 * document. GenerateAsync pins source media hashes and derives a job identity from the project,
 * range, prompt and frames. It then renders a working copy, uploads it, submits once, downloads
 * and time-aligns the result. Each step is recorded in a per-identity state file under a lock
 * file, so a rerun resumes instead of submitting again. RecoverTaskAsync fills in a task id left
 * unconfirmed, and BuildAsync wraps the reviewed, aligned clip as one b-roll window in a saved
 * project.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VideoWorkbench;

namespace VideoWorkbench {
internal static class TimelineRepaint {
 internal const string Model="doubao-seedance-2-5-260628";
 /// <summary>
 /// Rejects URLs that are not absolute, not https or loopback, and prompts that are blank or longer
 /// than 500 characters, before any request body is built.
 /// </summary>
 internal static object Payload(string url,string prompt){if(!Uri.TryCreate(url,UriKind.Absolute,out Uri? u)||u.Scheme!="https"||u.IsLoopback||string.IsNullOrWhiteSpace(prompt)||prompt.Length>500)throw new IOException("视频地址或画面要求不完整。");
  return new{model=Model,content=new object[]{new{type="text",text="编辑视频1的画面："+prompt+"。保持原有动作时序，不增加字幕、标题或水印。"},new{type="video_url",video_url=new{url},role="reference_video"}},task="edit",ratio="adaptive",duration=-1,resolution="720p",generate_audio=false,watermark=false,format="mp4"};}
 /// <summary>
 /// Probes each distinct source path once, compared case-insensitively, against its stored
 /// VideoInfo. A content hash is compared only when one was already recorded; otherwise it is
 /// stored. So the first call pins the hashes and later calls detect changed media.
 /// </summary>
 static async Task CheckSourcesAsync(TimelineRepaintSession session,CancellationToken token){
  session.Validate(true);
  foreach(VideoInfo info in session.Original.Project.Clips.Select(c=>c.Info).DistinctBy(i=>i.Path,StringComparer.OrdinalIgnoreCase)){
   if(await new Transcoder().ProbeAsync(info.Path,token)!=info)throw new IOException("原工程素材已经变化，请恢复原素材再继续；改绘结果保留。");
   string hash=await ProjectTransport.HashAsync(info.Path,token);KeyValuePair<string,string> old=session.SourceHashes.FirstOrDefault(pair=>pair.Key.Equals(info.Path,StringComparison.OrdinalIgnoreCase));if(old.Key!=null&&old.Value!=hash)throw new IOException("原工程素材内容已变化，请恢复原素材。");session.SourceHashes[info.Path]=hash;}}
 /// <summary>
 /// The identity hash covers project, aspect, source hashes, range, prompt and attempt. Mode and
 /// frames are folded in only for non-repaint modes or when frames exist, and reframe also appends
 /// the target ratio. The lock file is opened with FileShare.None and held until the method
 /// returns, so a second run on the same identity fails to open it.
 /// </summary>
 internal static async Task GenerateAsync(TimelineRepaintSession session,string folder,Action<string> progress,CancellationToken token,ITimelineRepaintService?service=null){await CheckSourcesAsync(session,token);string identity=DubbingProject.Hash(JsonSerializer.Serialize(new{version=1,model=Model,project=session.Original.Project,aspect=session.Original.AspectRatio,hashes=session.SourceHashes,start=session.Start,end=session.End,prompt=session.Prompt,attempt=session.Attempt},JsonStore.Options));if(session.Mode!="repaint"||session.Frames.Count>0)identity=DubbingProject.Hash(JsonSerializer.Serialize(new{identity,mode=session.Mode,frames=session.Frames},JsonStore.Options));if(session.Mode=="reframe")identity=DubbingProject.Hash(identity+session.TargetRatio);foreach(RepaintFrame f in session.Frames)if(!File.Exists(f.Path)||(await ProjectTransport.HashAsync(f.Path,token)!=f.Sha256))throw new IOException("关键帧已变化，请重新选择后继续。");string root=Path.Combine(folder,"云端改绘",identity[..24]);Directory.CreateDirectory(root);session.StateFolder=root;await using var gate=new FileStream(Path.Combine(root,"任务.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);string statePath=Path.Combine(root,"改绘记录.json");TimelineRepaintState state=await StudioStorage.ReadAsync(statePath,()=>new TimelineRepaintState{Identity=identity});if(state.Version!=1||state.Identity!=identity)throw new IOException("改绘任务身份不一致，请恢复原任务。");
  string work=Path.Combine(root,"输入.mp4"),raw=Path.Combine(root,"云端原结果.mp4");
  // Once an input hash is recorded, the working copy must match it, because the submitted task was
  // made from that exact file.
  if(state.InputHash.Length>0&&(!File.Exists(work)||await ProjectTransport.HashAsync(work,token)!=state.InputHash))
   throw new IOException("已提交的输入副本发生变化，请恢复原输入；不会重新付费。");
  // The working copy is rendered with captions hidden, from a 720 preview plan forced to 30 fps
  // and 3 Mbps.
  if(state.InputHash.Length==0){CompositionProject source=session.Original.Project.Clone();source.Captions.Visible=false;TranscodePlan plan=CreationPipeline.PreviewPlan(source,session.Original.AspectRatio,720) with{Rate="30",BitrateMbps=3};
   // Example: 1280x720 gives ratio 1.78 and 921,600 pixels, which passes. 640x360 gives 230,400
   // pixels, below the 407,696 floor, and is rejected.
   double ratio=(double)plan.Width/plan.Height;if(ratio<.4||ratio>2.5||plan.Width*plan.Height<407_696||plan.Width*plan.Height>8_295_044)throw new IOException("原工程画幅不适合在线改绘，请先调整画幅。");
   // A working file left by an earlier run that stopped before its hash was saved is reused rather
   // than rendered again.
   if(!File.Exists(work))await CompositionRenderer.RenderAsync(source,plan,work,(stage,value)=>progress($"准备4至30秒工作副本 · {value:P0}"),token,false,session.Start,session.End-session.Start);
   VideoInfo input=await new Transcoder().ProbeAsync(work,token);
   // The minimum length is 2 seconds for non-repaint modes and 4 for repaint. The maximum is 30.05
   // seconds and 33,554,432 bytes (32 MiB).
   if(input.Duration<(session.Mode!="repaint"?2:4)||input.Duration>30.05||new FileInfo(work).Length>33_554_432)throw new IOException("工作副本超出时长或传送大小限制，请剪短后继续。");
   state.InputHash=await ProjectTransport.HashAsync(work,token);state.InputSeconds=input.Duration;await JsonStore.SaveAsync(statePath,state,token);}
  if(state.RawHash.Length>0&&(!File.Exists(raw)||await ProjectTransport.HashAsync(raw,token)!=state.RawHash))
   throw new IOException("已生成的云端结果缺失或变化，请找回原结果；不会自动付费重做。");
  if(state.RawHash.Length==0){
  // Keyframe, angle and reframe modes use one service class and all other modes the other, unless
  // a service is passed in.
  service??=(session.Mode is "keyframe" or "angle" or "reframe"?new RunwayTimelineService():new TornerexTimelineRepaintService());await service.PrepareAsync(token);
  if(state.TaskId.Length==0){
   // A pending flag without a task id means an earlier submit may have been accepted. The run
   // stops here until RecoverTaskAsync records the id.
   if(state.SubmissionPending)throw new IOException("上次提交结果尚未确认，请在服务后台核对并填回任务编号；本次不会自动重复付费。");
   // Bridge and assetshot payloads are built without the working-copy URL, so no upload happens
   // for them. A saved URL is reused on later runs.
   if(state.UploadUrl.Length==0&&session.Mode is not("bridge" or "assetshot")){var uploaded=await service.UploadAsync(work,token);state.UploadId=uploaded.Id;state.UploadUrl=uploaded.Url;await JsonStore.SaveAsync(statePath,state);}
  object payload=session.Mode is "bridge" or "assetshot"?await BoundaryRepaint.PayloadAsync(session,token):session.Mode!="repaint"?await KeyframeRepaint.PayloadAsync(state.UploadUrl,session,token):await RepaintDesignPayloadAsync(state.UploadUrl,session,token);
  // The pending flag is persisted before submitting, so a crash mid-submit leaves a record that
  // blocks automatic resubmission.
  state.SubmissionPending=true;await JsonStore.SaveAsync(statePath,state);
  // Only BudgetNotSubmittedException clears the pending flag, and it is rethrown with its original
  // stack. Any other failure leaves the flag set.
  try{state.TaskId=await service.SubmitAsync(payload,state.InputSeconds,token);}catch(BudgetNotSubmittedException ex){
   state.SubmissionPending=false;await JsonStore.SaveAsync(statePath,state);ExceptionDispatchInfo.Capture(ex).Throw();}
  if(string.IsNullOrWhiteSpace(state.TaskId)||state.TaskId.Length>300)throw new IOException("服务没有返回可续查的任务编号，请核对后继续。");state.SubmissionPending=false;await JsonStore.SaveAsync(statePath,state);}
  // The download resumes with the saved task id. Probing confirms the file is readable media
  // before its hash is recorded.
  progress("云端改绘中，暂停后继续同一个任务");await service.DownloadAsync(state.TaskId,raw,progress,token);await new Transcoder().ProbeAsync(raw,token);
  state.RawHash=await ProjectTransport.HashAsync(raw,token);await JsonStore.SaveAsync(statePath,state);await service.RemoveUploadAsync(state.UploadId);}
  // Sources are checked again, since they may have changed during the long cloud wait.
  await CheckSourcesAsync(session,token);
  VideoInfo output=await new Transcoder().ProbeAsync(raw,token);
  if(output.Kind!=MediaKind.Video||output.Hdr||output.Duration<.5)throw new IOException("生成结果没有可用的SDR画面，已保存云端原结果供检查。");
  if(session.Mode=="reframe")CheckAspect(output,session.TargetRatio);
  // Store durable facts before the safety decision. A rejected or untrusted length is never trimmed/stretched into the timeline.
  state.OutputSeconds=output.Duration;
  // Example: with 10 s expected and 10.4 s returned, the gap is 0.4 and the relative error 3.8%,
  // so the result passes. With 3 s expected and 3.45 s returned, the gap is 0.45, but 3/3.45−1 is
  // about −13.04%, so it is rejected.
  double expected=session.End-session.Start,gap=Math.Abs(output.Duration-expected);
  if(gap>.5||Math.Abs(expected/output.Duration-1)>.13){await JsonStore.SaveAsync(statePath,state,token);throw new IOException("云端结果时长偏差过大，原时间轴未改变；请打开已保存的云端结果检查。");}
  // A slightly long result can be represented by a tiny playback-rate factor without holding or cloning a frame.
  if(gap>.05&&!session.AlignDuration){await JsonStore.SaveAsync(statePath,state,token);throw new IOException($"云端返回 {output.Duration:0.###} 秒，原范围 {expected:0.###} 秒。请检查后勾选“轻微变速对齐原时长”再继续；无需再次生成。");}
  string final=Path.Combine(root,"对齐结果.mp4");
  if(state.OutputHash.Length>0&&(!File.Exists(final)||await ProjectTransport.HashAsync(final,token)!=state.OutputHash))throw new IOException("已对齐结果发生变化，请找回原结果。");
  // Example: a factor of 10/10.4 ≈ 0.9615 scales timestamps so 10.4 s plays in 10 s, with fps=30
  // resampling frames and audio dropped. The temp file replaces the final one only after its
  // probed length is within 0.04 s, and the finally block removes any leftover.
  if(state.OutputHash.Length==0){double factor=expected/output.Duration;string tmp=final+".partial.mp4";
   try{
    await ProcessRunner.RunAsync(new Transcoder().Ffmpeg,new[]{"-hide_banner","-nostdin","-v","error","-y","-i",raw,"-an","-vf","setpts="+AdvancedProduction.N(factor)+"*PTS,fps=30","-c:v","libx264","-preset","veryfast","-crf","18","-pix_fmt","yuv420p","-movflags","+faststart",tmp},root,token);
    if(Math.Abs((await new Transcoder().ProbeAsync(tmp,token)).Duration-expected)>.04)throw new IOException("轻微变速结果没有完整对齐原时间轴；未冻结或复制尾帧补长。");
    File.Move(tmp,final,true);state.AlignmentFactor=factor;state.OutputHash=await ProjectTransport.HashAsync(final,token);await JsonStore.SaveAsync(statePath,state,token);
   }finally{if(File.Exists(tmp))File.Delete(tmp);}}
  // A changed source version invalidates the old QC, regardless of whether it matches the current file.
  if(session.GeneratedHash!=state.OutputHash)session.Reviewed=false;
  // The selection file in the parent folder holds the session, including the generated path and
  // hash that BuildAsync checks.
  session.Generated=final;session.GeneratedHash=state.OutputHash;await JsonStore.SaveAsync(Path.Combine(folder,"改绘选择.json"),session,token);}
 internal static async Task<CompositionDocument> BuildAsync(TimelineRepaintSession session,string folder,CancellationToken token){
  // Building requires the reviewed flag and a generated file whose hash still matches the one
  // recorded at generation.
  await CheckSourcesAsync(session,token);if(!session.Reviewed||!File.Exists(session.Generated)||await ProjectTransport.HashAsync(session.Generated,token)!=session.GeneratedHash)throw new IOException("请先生成并预览改绘短段，再确认应用。");VideoInfo info=await new Transcoder().ProbeAsync(session.Generated,token);double expected=session.End-session.Start;
  // The window Id comes from the first 32 hex characters of a hash of the output hash, parsed as
  // an N-format Guid. The same output therefore always yields the same Id.
  BrollSession legacy=new(){Original=session.Original.Clone(),OriginalHashes=session.SourceHashes,Materials=new(){new BrollMaterial(info,session.GeneratedHash)},Windows=new(){new BrollWindow{Id=Guid.ParseExact(DubbingProject.Hash(session.GeneratedHash+"repaint")[..32],"N"),Start=session.Start,End=session.End,Text=session.Prompt,Selected=true,Confirmed=true}}};
  if(session.Mode=="reframe"){CheckAspect(info,session.TargetRatio);legacy.Original.AspectRatio=session.TargetRatio;}
  // One piece spans 0 to the shorter of clip length and range length, at rate 1.
  BrollWindow window=legacy.Windows[0];window.Pieces=new(){new SmartMixPlannedPiece(window.Id.ToString("N"),info,0,Math.Min(info.Duration,expected),0,1,null,false)};
  if(Math.Abs(info.Duration-expected)>.04)throw new IOException("改绘画面时长没有对齐，请继续原任务。");CompositionDocument document=BrollWorkflow.Build(legacy);document.Project.Tracks[0].Name=EditModeName(session.Mode);
  // The file name derives from a hash of the document's JSON, so an identical document maps to the
  // existing file, which is not rewritten.
  session.ProjectFile=Path.Combine(folder,"改绘工程_"+DubbingProject.Hash(JsonSerializer.Serialize(document,JsonStore.Options)).Substring(0,16)+".vwbproject");
  if(!File.Exists(session.ProjectFile))await JsonStore.SaveAsync(session.ProjectFile,document,token);return document;}
 /// <summary>
 /// The id is trimmed and must be 1 to 300 characters of ASCII letters, digits, '-', '.' or '_'.
 /// The state folder comes from an earlier GenerateAsync.
 /// </summary>
 internal static async Task RecoverTaskAsync(TimelineRepaintSession session,string id,CancellationToken token){id=id.Trim();if(id.Length is <1 or >300||id.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c is not('-' or '.' or '_')))throw new IOException("请填写本次云端编辑对应的任务编号。");
 // An id is accepted only for a pending submission with no id yet, so an existing task id is never
 // overwritten.
 string path=Path.Combine(session.StateFolder,"改绘记录.json");TimelineRepaintState state=await StudioStorage.ReadAsync<TimelineRepaintState>(path,()=>throw new IOException("没有需要恢复的改绘提交。"));if(!state.SubmissionPending||state.TaskId.Length>0)throw new IOException("当前已有可续查的编号，或没有待核对提交；不覆盖已有任务。");state.TaskId=id;state.SubmissionPending=false;await JsonStore.SaveAsync(path,state,token);}
 /// <summary>
 /// Any mode not listed, including repaint, falls back to the time-range repaint label.
 /// </summary>
 internal static string EditModeName(string mode)=>mode is "keyframe"?"定帧改绘":mode is "angle"?"视角重拍":mode is "bridge"?"首尾续镜":mode is "reframe"?"扩景换幅":"时段改绘";
 /// <summary>
 /// The ratio is parsed as W:H with invariant culture and allows 3% error. Example: a 9:16 target
 /// of 0.5625 against a display aspect of 0.57 is 1.3% off and passes.
 /// </summary>
 static void CheckAspect(VideoInfo info,string ratio){string[] p=ratio.Split(':');double target=double.Parse(p[0],CultureInfo.InvariantCulture)/double.Parse(p[1],CultureInfo.InvariantCulture);if(Math.Abs(info.DisplayAspect/target-1)>.03)throw new IOException("云端没有返回目标画幅，原结果保留供检查；不会用裁切冒充扩景。");}
 internal static async Task<object> RepaintDesignPayloadAsync(string url,TimelineRepaintSession session,CancellationToken token){
  // With no design frames, the plain edit payload is used unchanged.
  if(session.Frames.Count==0)return Payload(url,session.Prompt);
  if(session.Frames.Count>4)throw new IOException("道具换装最多添加4张设计参考图。");
  List<object> content=[new{type="text",text="编辑视频1："+session.Prompt+"。按参考图片的服装、道具或环境设计修改，保持人物动作时序，不增加文字。"},new{type="video_url",video_url=new{url},role="reference_video"}];
  // Each frame is embedded as image data checked against its stored hash and sent as a reference
  // image after the video.
  foreach(RepaintFrame f in session.Frames)content.Add(new{type="image_url",image_url=new{url=await AssetRemake.ImageDataAsync(f.Path,f.Sha256,token)},role="reference_image"});
  return new{model=Model,content,task="edit",ratio="adaptive",duration=-1,resolution="720p",generate_audio=false,watermark=false,format="mp4"};}
}
}
