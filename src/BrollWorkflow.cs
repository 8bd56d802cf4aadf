/*
 * Keeps a b-roll session that lays matched footage over an existing composition on a new muted top
 * track, leaving the composition's clips, audio timing and captions as they were. Create makes one
 * window per caption cue. ImportAsync adds footage, MatchAsync fills selected windows with pieces,
 * Build assembles the result, SaveResultAsync writes it to a project file, and ExportAsync renders
 * it. Each step re-runs CheckSourcesAsync or Validate on the shared session first. The session is
 * saved as 辅镜选择.json in the work folder.
 */
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

/// <summary>
/// Original is the untouched composition; OriginalHashes maps each original source path to the
/// content hash first recorded by CheckSourcesAsync.
/// </summary>
internal sealed class BrollSession
{
 public int Version{get;set;}=1;
 public CompositionDocument Original{get;set;}=new();
 public Dictionary<string,string> OriginalHashes{get;set;}=new(StringComparer.OrdinalIgnoreCase);
 public List<BrollMaterial> Materials{get;set;}=[];
 public List<BrollWindow> Windows{get;set;}=[];
 public string Provider{get;set;}="tornerex";
 public string Model{get;set;}="qwen3-vl-32b-instruct";
 public bool AllowRepeat{get;set;}
 public string ProjectFile{get;set;}="";
 public string Video{get;set;}="";
 public string VideoHash{get;set;}="";
 public string ResultHash{get;set;}="";

 /// <summary>
 /// The requireTimeline flag is passed negated to the project's own check, and when it is set the
 /// project must also hold at least one non-audio clip.
 /// </summary>
 public void Validate(bool requireTimeline=true)
 {
  // Count caps, distinct window ids, a supported provider and a model that resolves to an
  // analysis-purpose catalog entry are all required.
  if(Version!=1||Original==null||
   OriginalHashes==null||OriginalHashes.Count>2000||
   Materials==null||Materials.Count>500||
   Windows==null||Windows.Count>1500||Windows.Select(window=>window.Id).Distinct().Count()!=Windows.Count||
   Provider is not("local"or"tornerex")||TornerexCatalog.Resolve(Model)?.Purpose!="analysis")
   throw new IOException("原声辅镜任务记录不完整。");
  Original.Project.Validate(!requireTimeline);
  if(requireTimeline&&!Original.Project.Clips.Any(clip=>clip.Info.Kind!=MediaKind.Audio))
   throw new IOException("请先选择原视频，或在编辑器准备好需要替换画面的项目。");
  foreach(var material in Materials)
  {
   if(material?.Info==null||material.Info.Kind==MediaKind.Audio||material.Info.Hdr||
    material.Sha256.Length!=64||!material.Sha256.All(char.IsAsciiHexDigit))
    throw new IOException("辅镜素材记录不完整，请重新添加。");
  }
  foreach(var window in Windows)
  {
   // A window must last at least one frame at 30 fps (about 0.0333 s) and may end at most 1 ms
   // past the project's duration.
   if(window.Id==Guid.Empty||!double.IsFinite(window.Start)||!double.IsFinite(window.End)||
    window.Start<0||window.End-window.Start<1/30.0||window.End>Original.Project.Duration+.001||
    window.Text.Length is<1 or>1000||window.Pieces==null||window.Pieces.Count>2000)
    throw new IOException("辅镜范围、描述或镜头记录无效，请检查对应时间段。");
   if(window.Pieces.Count>0)
   {
    double covered=0;
    // Pieces must be contiguous from zero: pieces of 2 s and 1.5 s need At values of 0 and 2, and
    // the 3.5 s total must equal the window length within 1 ms. Image pieces may run up to 7200 s,
    // while video pieces are bounded by the source duration. SingleOrDefault throws if two
    // materials share the same Info.
    foreach(var piece in window.Pieces)
    {
     var material=Materials.SingleOrDefault(item=>item.Info==piece.Info);
     if(material==null || piece.QueryId!=window.Id.ToString("N") ||
      !double.IsFinite(piece.Start)||!double.IsFinite(piece.End)||
      piece.Start<0||piece.Seconds<1/30.0-.000001||
      piece.End>(piece.Info.Kind==MediaKind.Image?7200:piece.Info.Duration)+.001||
      Math.Abs(piece.At-covered)>.001)
     {
      throw new IOException("辅镜来源或时间对应不完整，尚未应用到原项目。");
     }
     covered+=piece.Seconds;
    }
    if(Math.Abs(covered-(window.End-window.Start))>.001)
     throw new IOException("辅镜没有覆盖选定范围，原声音未被截短。");
   }
  }
  // Only selected windows are checked for overlap, comparing neighbours in start order with a 1 ms
  // tolerance.
  var selected=Windows.Where(window=>window.Selected).OrderBy(window=>window.Start).ToArray();
  if(selected.Zip(selected.Skip(1)).Any(pair=>pair.First.End>pair.Second.Start+.001))
   throw new IOException("选定的辅镜时间段有重叠，请调整范围。");
 }
}

internal static class BrollWorkflow
{
 /// <summary>
 /// Windows shorter than one frame, or with empty text or text over 1000 characters, are skipped.
 /// Windows whose cue runs past the project end are clipped to its duration.
 /// </summary>
 internal static BrollSession Create(CompositionDocument document)
 {
  var settings=TornerexSettings.Load();
  var session=new BrollSession{Original=document.Clone(),Provider=settings.VisualMatchProvider,Model=settings.AnalysisModel};
  foreach(var cue in CaptionTiming.Project(document.Project).OrderBy(cue=>cue.Start))
  {
   double end=Math.Min(cue.End,document.Project.Duration);
   string text=cue.Cue.Text.Trim();
   if(end-cue.Start>=1/30.0&&text.Length is>0 and<=1000)
    session.Windows.Add(new BrollWindow{Start=cue.Start,End=end,Text=text});
  }
  return session;
 }

 internal static async Task CheckSourcesAsync(BrollSession session,CancellationToken token)
 {
  session.Validate();
  // Sources are deduplicated by path, ignoring case. A source fails if its probe result differs
  // from the stored Info, or if its hash differs from the one recorded earlier. The first check
  // records the hash.
  foreach(var source in session.Original.Project.Clips.Select(clip=>clip.Info).DistinctBy(info=>info.Path,
   StringComparer.OrdinalIgnoreCase))
  {
   if(await new Transcoder().ProbeAsync(source.Path,token)!=source)
    throw new IOException("原工程素材已经变化，请恢复原素材；手动字幕与辅镜选择保留。");
   string hash=await ProjectTransport.HashAsync(source.Path,token);
   var old=session.OriginalHashes.FirstOrDefault(pair=>pair.Key.Equals(source.Path,StringComparison.OrdinalIgnoreCase));
   if(old.Key!=null&&old.Value!=hash) throw new IOException("原工程素材内容已经变化，请恢复原素材。");
   session.OriginalHashes[source.Path]=hash;
  }
  foreach(var material in session.Materials)
  {
   bool changed=await new Transcoder().ProbeAsync(material.Info.Path,token)!=material.Info ||
    await ProjectTransport.HashAsync(material.Info.Path,token)!=material.Sha256;
   // OriginalHashes is current at this point, so footage whose content matches any original source
   // is rejected.
   if(changed||session.OriginalHashes.Values.Contains(material.Sha256,
    StringComparer.OrdinalIgnoreCase))
    throw new IOException("辅镜素材已变化或与原工程使用同一文件内容，请换成其他画面。");
  }
 }

 internal static async Task ImportAsync(BrollSession session,IEnumerable<string> paths,CancellationToken token)
 {
  await CheckSourcesAsync(session,token);
  List<BrollMaterial> added=[];
  foreach(string path in paths)
  {
   // Footage is gathered in a separate list, so a failure partway through leaves Materials
   // unchanged. A file whose hash is already present is skipped without error.
   var info=await new Transcoder().ProbeAsync(path,token);string hash=await ProjectTransport.HashAsync(path,token);
   if(info.Kind==MediaKind.Audio||info.Hdr)throw new IOException("辅镜素材需要SDR视频或图片。");
   if(session.OriginalHashes.Values.Contains(hash,StringComparer.OrdinalIgnoreCase))
    throw new IOException("这份文件与原工程已有素材相同，请选择不同的画面。");
   if(!session.Materials.Concat(added).Any(material=>material.Sha256==hash))added.Add(new(info,hash));
  }
  if(session.Materials.Count+added.Count>500)throw new IOException("每批最多500份辅镜素材。");
  session.Materials.AddRange(added);session.Validate();
 }

 internal static async Task MatchAsync(BrollSession session,string folder,Action<string>progress,CancellationToken token,
  IVisualSearchAnalysis? analysis=null)
 {
  await CheckSourcesAsync(session,token);
  var selected=session.Windows.Where(window=>window.Selected).ToArray();
  if(selected.Length==0 || session.Materials.Count==0)
   throw new IOException("请添加不同画面素材，并选择要替换的时间段。");
  // Only selected windows without pieces are matched. Existing pieces are kept and passed to Plan
  // as used ranges, together with AllowRepeat.
  var pending=selected.Where(window=>window.Pieces.Count==0).ToArray();
  if(pending.Length==0){progress("已有镜头和手动确认保留，请检查后应用。");return;}
  var queries=pending.Select(window=>new SmartMixQuery(window.Id.ToString("N"),window.Text)).ToArray();
  var search=await SmartMixMatching.SearchAsync(session.Materials.Select(material=>material.Info).ToArray(),queries,6,
   Path.Combine(folder,"辅镜匹配"),progress,token,TornerexVisualSearch.SettingsFor(session.Provider,session.Model),analysis);
  var used=selected.Except(pending).SelectMany(window=>window.Pieces).Select(piece=>
   new SmartMixUsedRange(piece.Source,piece.Start,piece.End,piece.Info.Kind==MediaKind.Image)).ToList();
  var plan=SmartMixMatching.Plan(pending.Select(window=>
   new SmartMixVisualRequest(window.Id.ToString("N"),window.End-window.Start)).ToArray(),search,session.AllowRepeat,used,0,6,token);
  foreach(var window in pending)
  {
   var pieces=plan.Pieces.Where(piece=>piece.QueryId==window.Id.ToString("N")).ToArray();
   // Plan positions pieces on a shared timeline, so the first piece's At is subtracted to give the
   // zero-based offsets Validate expects (for example, 12.0 and 14.5 become 0 and 2.5). Confirmed
   // is cleared so that each new match needs a fresh confirmation.
   double origin=pieces[0].At; window.Pieces=pieces.Select(piece=>piece with{At=piece.At-origin}).ToList();
   window.Confirmed=false;
  }
  session.Validate();
  await JsonStore.SaveAsync(Path.Combine(folder,"辅镜选择.json"),session,token);
 }

 /// <summary>
 /// Build works on a clone, so Original is never modified. It fails unless every selected window is
 /// both matched and confirmed.
 /// </summary>
 internal static CompositionDocument Build(BrollSession session)
 {
  session.Validate();
  var selected=session.Windows.Where(window=>window.Selected).ToArray();
  if(selected.Length==0 || selected.Any(window=>window.Pieces.Count==0 || !window.Confirmed))
   throw new IOException("请先匹配画面，并逐段确认辅镜；原项目尚未修改。");
  var result=session.Original.Clone();
  if(result.Project.Tracks.Count>=32)
   throw new IOException("原工程已经有32条轨道，请先合并一条画面轨道再添加辅镜。");
  if(result.Project.Clips.Count()+selected.Sum(window=>window.Pieces.Count)>2000)
   throw new IOException("工程片段过多，请分批处理辅镜。");
  // Validate has already ensured that a non-audio clip exists. The display aspect of the first
  // such clip, combined with the document's ratio, sets the canvas that every piece is fitted to.
  var model=result.Project.Clips.First(clip=>clip.Info.Kind!=MediaKind.Audio).Info;
  // Ids come from hashing serialized content, so rebuilding the same session gives the same track
  // and clip ids, the same document and therefore the same file name in SaveResultAsync.
  static Guid StableId(string input)=>Guid.ParseExact(DubbingProject.Hash(input)[..32],"N");
  double aspect=CanvasRatios.Aspect(result.AspectRatio,model.DisplayAspect);
  var track=new CompositionTrack{Id=StableId(JsonSerializer.Serialize(session.Original.Project,JsonStore.Options)+"broll-track"),
   Name="原声辅镜",Volume=0};
  // Each clip starts on the timeline at window.Start plus piece.At, and is fitted in fill mode to
  // the canvas.
  foreach(var window in selected)foreach(var piece in window.Pieces)
   track.Clips.Add(new CompositionClip(StableId(JsonSerializer.Serialize(new{window.Id,piece},JsonStore.Options)),
    piece.Source,piece.Info,window.Start+piece.At,piece.Start,piece.End,true,
     CanvasFit.Apply(new(),piece.Info.DisplayAspect,aspect,true)));
  result.Project.Tracks.Insert(0,track);
  // Materials are appended to the library, and duplicate paths (ignoring case) are dropped in
  // favour of the existing entries.
  result.Library=result.Library.Concat(session.Materials.Select(material=>material.Info))
   .DistinctBy(info=>info.Path,StringComparer.OrdinalIgnoreCase).ToList();
  result.Validate();
  // The result is rejected if the duration or the serialized captions differ from the original's.
  if(Math.Abs(result.Project.Duration-session.Original.Project.Duration)>.001 ||
   JsonSerializer.Serialize(result.Project.Captions,JsonStore.Options)!=
   JsonSerializer.Serialize(session.Original.Project.Captions,JsonStore.Options))
   throw new IOException("字幕或声音时间轴发生变化，辅镜没有应用。");
  return result;
 }

 internal static async Task<CompositionDocument> SaveResultAsync(BrollSession session,string folder,CancellationToken token)
 {
  await CheckSourcesAsync(session,token);
  var document=Build(session);
  string documentHash=DubbingProject.Hash(JsonSerializer.Serialize(document,JsonStore.Options));
  // The name is taken from the first 16 characters of the document hash. An existing file is
  // reused only if its content still serializes identically, so edits made to it in the editor are
  // never overwritten.
  session.ProjectFile=Path.Combine(folder,"辅镜结果_"+documentHash[..16]+".vwbproject");
  if(!File.Exists(session.ProjectFile)) await JsonStore.SaveAsync(session.ProjectFile,document,token);
  else if(JsonSerializer.Serialize(await StudioStorage.ReadAsync<CompositionDocument>(session.ProjectFile,
   static()=>throw new IOException("辅镜工程缺失。")),JsonStore.Options)!=JsonSerializer.Serialize(document,JsonStore.Options))
   throw new IOException("已保存辅镜工程发生变化，请保留这个工程并在编辑器继续；没有覆盖手动修改。");
  session.ResultHash=await ProjectTransport.HashAsync(session.ProjectFile,token);
  await JsonStore.SaveAsync(Path.Combine(folder,"辅镜选择.json"),session,token);
  return document;
 }

 internal static async Task ExportAsync(BrollSession session,string folder,
  Action<string>progress,CancellationToken token)
 {
  var document=await SaveResultAsync(session,folder,token);
  string output=Path.Combine(folder,"原声辅镜_"+session.ResultHash[..16]+".mp4");
  // An existing output is hash-checked only when the session already records it as Video with a
  // stored hash. Otherwise an existing file is reused without rendering.
  bool changed=File.Exists(output)&&session.Video==output&&session.VideoHash.Length>0&&
   await ProjectTransport.HashAsync(output,token)!=session.VideoHash;
  if(changed)
   throw new IOException("已完成辅镜成片发生变化，请找回原结果；不会覆盖现有文件。");
  if(!File.Exists(output))
  await CompositionRenderer.RenderAsync(document.Project,CreationPipeline.PreviewPlan(document.Project,
   document.AspectRatio,720),output,(stage,value)=>progress($"{stage} · {value:P0}"),token);
  // The rendered duration must match the project's within 0.15 s before the session records the
  // video and its hash.
  if(Math.Abs((await new Transcoder().ProbeAsync(output,token)).Duration-document.Project.Duration)>.15)
   throw new IOException("辅镜成片时长没有通过检查，原工程保留。");
  session.Video=output;session.VideoHash=await ProjectTransport.HashAsync(output,token);
  await JsonStore.SaveAsync(Path.Combine(folder,"辅镜选择.json"),session,token);
 }
}
