/*
 * Checks and explains whether the program is ready for use, shows a step-by-step guide, and
 * supplies a shared base dialog that runs one long task at a time. UsageGuide.CheckAsync returns
 * one row per check, and GuideDialog shows those rows in a grid and saves them to the task folder.
 * UtilityDialog.Begin starts RunAsync only when no operation is active. RunAsync saves the request
 * record, registers the run with StudioTasks, reports progress, stores a snapshot of the result,
 * and then decides whether the dialog closes with success.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Controls;

namespace VideoWorkbench;
internal static class UsageGuide
{
 /// <summary>
 /// Rows are added in a fixed order: working folder, free space, ffmpeg/ffprobe, one row per
 /// library clip, local runtime, then two saved credentials. Failures become rows rather than
 /// exceptions. Most of the try blocks rethrow OperationCanceledException, so a pause still stops
 /// the run.
 /// </summary>
 internal static async Task<List<ReadinessIssue>> CheckAsync(CompositionDocument document,Action<string> progress,CancellationToken token)
 {
  var results=new List<ReadinessIssue>();progress("检查工作文件夹");
  try
  {
   // The probe file gets a random GUID name so checks never overwrite each other. It is written,
   // read back and compared, and the finally block deletes it even when the write or the
   // comparison fails.
   Directory.CreateDirectory(StudioStorage.Root);var probe=Path.Combine(StudioStorage.Root,".可写检查_"+Guid.NewGuid().ToString("N"));
   // A read-back mismatch throws IOException, which the outer catch reports as the working folder
   // being unusable.
   try{await File.WriteAllTextAsync(probe,"ready",token);if(await File.ReadAllTextAsync(probe,token)!="ready")throw new IOException();}
   finally{if(File.Exists(probe))File.Delete(probe);}
   results.Add(new("保存空间","可用","项目会自动保存，也可手动打包。"));
  }catch(OperationCanceledException){throw;}catch{results.Add(new("保存空间","需处理","工作文件夹无法保存，请释放空间或检查文件夹权限。"));}
  try
  {
   // Free space is measured on the drive that holds the storage root, not on the folder itself.
   var free=new DriveInfo(Path.GetPathRoot(StudioStorage.Root)!).AvailableFreeSpace;
   // The threshold is 3,000,000,000 bytes and the display divides by 10^9. For example,
   // 4,560,000,000 bytes shows "4.6GB", while 2,900,000,000 bytes is marked as needing action.
   results.Add(new("剩余空间",free<3_000_000_000?"需处理":"可用",free<3_000_000_000?"空间不足3GB，请清理空间后再处理素材。":$"剩余约{free/1_000_000_000d:0.0}GB。"));
  }catch{results.Add(new("剩余空间","待确认","无法读取剩余空间，请在电脑中查看。"));}
  progress("检查播放与制作功能");
  try
  {
   // Any exception from locating or running either tool marks playback and production as needing
   // action. A single row covers both tools.
   await ProcessRunner.RunAsync(ProcessRunner.Locate("ffmpeg"),["-version"],token:token);
   await ProcessRunner.RunAsync(ProcessRunner.Locate("ffprobe"),["-version"],token:token);
   results.Add(new("播放与制作","可用","可继续剪辑、预览与导出。"));
  }catch(OperationCanceledException){throw;}catch{results.Add(new("播放与制作","需处理","功能文件不完整，请点击“检查更新”修复安装。"));}
  // The library is copied to an array first, so the loop is unaffected if Library changes during
  // the awaits.
  var clips=document.Library.ToArray();
  if(clips.Length==0)results.Add(new("素材","尚未导入","先导入素材，再点击素材上的加号加入轨道。"));
  foreach(var item in clips)
  {
   token.ThrowIfCancellationRequested();progress("检查素材 · "+Path.GetFileName(item.Path));
   try
   {
    // Each clip is probed again and the result is compared to the stored entry with ==. If they
    // differ, the clip is marked changed; if the probe throws, the clip is marked as needing
    // recovery.
    var current=await new Transcoder().ProbeAsync(item.Path,token);
    results.Add(new(Path.GetFileName(item.Path),current==item?"可用":"需处理",current==item?"素材可读取。":"素材有变化，请在素材找回中重新选择并检查。"));
   }catch(OperationCanceledException){throw;}catch{results.Add(new(Path.GetFileName(item.Path),"需找回","素材被移动或无法读取，请打开“项目打包与素材找回”。"));}
  }
  // Readiness here only means that the runtime's Python file exists.
  results.Add(new("字幕与本机处理",File.Exists(AdvancedRuntime.Python)?"已准备":"首次使用需准备",File.Exists(AdvancedRuntime.Python)?"所需内容已下载，遇到问题可重新检查准备。":"首次使用会下载所需内容，请保持网络连接与足够空间。"));
  // A credential counts as saved when the stored value is non-empty. It is loaded twice, once for
  // the state and once for the hint.
  results.Add(new("典名账号",CredentialStore.Load("DramaCutAssistant/Tornerex/ApiKey").Length>0?"已保存":"未设置",CredentialStore.Load("DramaCutAssistant/Tornerex/ApiKey").Length>0?"已保存服务账号，是否可用可在设置中检查。":"打开设置保存服务账号，再选择需要的模型。"));
  results.Add(new("声音克隆账号",CredentialStore.Load("DramaCutAssistant/MiniMax/ApiKey").Length>0?"已保存":"未设置","克隆声音需在设置中保存对应服务账号。普通剪辑不受影响。"));
  progress("排查完成，请按提示处理需要修复的项目。");return results;
 }
}
internal sealed class GuideDialog:UtilityDialog
{
 /// <summary>
 /// Next stays empty unless a shortcut button closed the dialog; the caller reads it afterwards.
 /// </summary>
 internal string Next{get;private set;}="";readonly DataGrid issues=Table(230);
 internal GuideDialog(CompositionDocument document,string? folder=null):base("使用引导与一键排查","按步骤完成第一条视频，遇到问题可检查素材、保存空间和所需功能是否准备好。结果会说明原因与下一步做法；原素材和已有结果保持不变。","guide",document,folder)
 {
  Body.Children.Add(Text("① 导入素材 → 点击加号加入轨道。\n② 点击播放查看轨道；拖动片段调整顺序，Ctrl多选，Shift拖动框选。\n③ 根据需要修改字幕、选择声音或克隆声音，一键替换配音。\n④ 制作封面并检查成品；编辑过程自动保留历史版本。\n⑤ 导出视频或生成发布素材包；换电脑前可打包整个项目。"));
  Body.Children.Add(Text("右侧工具区默认打开第一项“工作流”，“短剧混剪”排在第一张。七张卡片分别展示名称、功能标签和用途，点击整张卡片进入对应制作流程，不会自动提交生成。这七项仅在工作流展示，全部分类提供其他工具。需要原有工具时切换全部、常用、增强、项目、字幕或AI；也可直接按名称或用途搜索，搜索具体流程会切到工作流。各流程仍保留自己的素材、设置与任务，切换分类不会修改工程。"));
  Body.Children.Add(Text("文案或已有声音制作：直接打开智能混剪，无需先加入轨道。添加画面素材和文案或声音，匹配后逐项播放检查；可替换画面、校对字幕，再生成视频或加入轨道继续编辑。需要在剪映接着编辑时，可选择导出剪映草稿并按说明检查。\n原来的剧情、音乐卡点和批量组合方式在规则混剪中，先把视频加入轨道再使用。"));
  Body.Children.Add(Text("多份视频统一处理：直接打开效果处理，添加视频或整个目录，选择切分、裁头尾与保存方式。更多画面和声音设置按需展开；先预览效果并检查方案，再开始处理。可保存独立封面图片，发布时另行选择。处理完成的视频可播放、查看或加入轨道继续剪辑；暂停后从任务中心继续，原文件和成功结果会保留。"));
  Body.Children.Add(Text("按目录组合视频：直接打开视频混剪，添加目录或视频，每个目录分别选择自定义、文案或音频模式。自定义模式按数量和时长组合素材；文案与音频模式保留完整声音，并根据声音安排画面。先检查数量、准备方案，逐份检查画面与字幕，再开始制作。可独立生成视频或剪映草稿，也可加入主轨道继续编辑；软件自身成片不需要剪映。切换目录与模式会保留已填写的选择。"));
  Body.Children.Add(Text("按分类顺序制作：打开分类混剪，添加分类目录，按需要修改名称和上下调整顺序，每个分类分别设置使用数量和抽取规则。全局选择自定义、文案或音频模式；每条结果都会依次包含所有分类。先检查数量和完整声音，准备后查看实际镜头与字幕，再制作视频或草稿。只有主动应用全部才复制分类规则，名称、素材与顺序仍保留。暂停后从任务中心继续，成功组合和成品不会重新随机替换。"));
  Body.Children.Add(Text("单独改写文字：打开文案改写，直接粘贴或导入原文，无需视频。选择保守型或创作型，填写用途、要求和数量，准备版本后开始改写。原文和每个版本分别保留。逐份对照数字、人名、商品与事实，可修改、复制或导出；即使没有提示，也需人工核实含义。修改后原确认会取消。已核对事实的当前版本可送入智能混剪，添加画面后再制作，不会自动提交配音。暂停从任务中心继续，成功版本不重复生成；结果不明先核对服务记录再决定重试。"));
  Body.Children.Add(Text("从长视频中提炼内容：打开内容提炼，添加视频，识别原声或导入对应字幕。先播放原视频，校对文字，再手动选句建立方案；也可填写目标时长和要求，让软件推荐方案。每套方案保留来源、原声和所选范围，显示目标与实际时长。识别文字、时间及分段可能不准确，需回看并补选必要上下文。可以调整句子顺序、字幕、画幅及音乐，先预览，再生成视频、草稿或加入轨道。校对来源字幕文字不会自动覆盖已有方案，确认后再主动点击“更新字幕”。暂停后从任务中心继续，成功结果保留；推荐结果不明时先核对服务记录再决定重试。"));
  Body.Children.Add(Text("整部短剧按剧情组合：打开短剧混剪，添加分集视频，核对集号和名称并调整列表顺序，再点击“确认集序”。每任务最多100集、10000条识别分段，每集最多2小时、1500条识别分段；识别时间可能不准确，分段可能不是完整语法句，请回看并补选上下文。选择剧情精剪或高光提取，填写目标时长、方案数量和分析要求；新任务点击“分析剧情”逐份保存，也可手动选段建立独立方案。素材很多时，按剧情分组或先勾选所需片段，再分析；超出本次处理范围会提示，不会悄悄截掉后面的内容，成功资料保留。窗口显示已建立几份与各份状态，某份仍需核对时，其他成功份可先检查、编辑和输出。原整套组合待核对的任务，如出现“逐份分析”，可主动确认新组合可能计费后开始，成功分集资料会复用，原答复仍保留；不会在打开任务时自动重提。逐份查看分集来源、对白引用、已用方案、片段数和实际时长，人物关系及剧情说明仍需回看核对，未提供的情节或结局不会当作已知事实。校对来源字幕不改变原声；需要同步当前方案时点击“更新字幕”。新方案默认设置只用于新方案，需要改变已有方案时选中它点击“应用设置”，其他方案和旧成片保留。检查后可制作视频、剪映草稿或加入主轨道继续编辑。暂停后从任务中心继续，成功步骤不会自动重提；分析结果不明时点击“核对提交”。本机已保存答复时可点击“核对答复”，只检查保存的答复，不会再次提交；核对成功后再主动点击“分析剧情”继续。没有保存答复或答复仍无法采用时，先核对服务结果与费用，再明确决定是否重试。"));
  Body.Children.Add(Text("素材与两片比较：打开重复检查，选择素材库查重或两片对比。两片对比可直接选择两张图片或两段视频，无需先加入轨道；读取后确认缩略图，再分别设置视频的起止时间或画面区域。开始对比后查看两边原画面、对应位置、共同范围和差异图，必要时回看视频并另存比较报告。视频有字幕或水印遮挡时，会尝试联合核对未遮挡区域，青色框标出共同范围，整幅分数与局部分数分别查看；区域面积是预览估算，共同时间是去重后的取样跨度，不等于逐帧验证。升级前结果可继续查看和导出，主动开始对比时另存改进结果，恢复不自动重跑。共同片段的时长比为第二段用时除以第一段用时；静止画面显示未确定，不能据此判断时间对应或变速关系。视频画面取样不等于检查每一帧，也不对声音作判断；短于取样间隔的共同内容可能遗漏。分数只针对本次范围作参考，仍需核对文字、数字、商品细节与上下文，不代表原创或任何平台审核结果。原素材保持完整；素材库查重只有主动确认后才移除第二份的项目引用。保存或暂停后从任务中心继续，已成功结果和手动选择保留；换源或改范围后要重新对比，历史结果只对应当时的选择。"));
  Body.Children.Add(Text("检测分档与经验参考：在重复检查窗口展开“检测说明”，可查看两个旧工具的原始分档。经验参考值（尚未通过平台实测验证）：旧工具整体分数低于50%，可作为人工复核的参考；10%及以下属于更低的相似参考。两个值都不代表发布成功率，不能保证发布成功，也不能直接套用现版的整体、局部或片段分数。\n现版显示本次范围内的整体相似程度、共同区域或连续片段。整体分数较低时，仍可能存在高度相近的局部；一个圆形、背景或短片段相近，也不等于整份素材相同。没有读到有效画面时是不可比较，不是0%或完全不同。"));
  Body.Children.Add(Text("常见问题：\n按钮暂时不可用：多数轨道工具需要先加入轨道，或等待当前操作结束；智能混剪可独立添加素材。\n配音放不下画面：缩短文案、调整语速或延长画面。\n智能混剪画面不合适：在结果检查页选择对应片段，替换后再次播放确认。\n智能混剪暂停后继续：从任务中心打开原任务，保留已完成结果和制作选择。\n播放暂停后继续：从当前播放位置继续；完成播放后再次点击从头播放。\n素材搬家：打开素材找回，选择搬家后的文件夹。\n处理失败：任务中心保留完成内容，先按提示排查再继续。"));
  // The columns are bound by property name, with relative widths of 2:1:4.
  Column(issues,"检查项目",nameof(ReadinessIssue.Item),true,2);Column(issues,"状态",nameof(ReadinessIssue.State),true,1);Column(issues,"下一步",nameof(ReadinessIssue.Next),true,4);Body.Children.Add(issues);
  // This runs through the base pipeline, so Mode="check" is saved as the task options. The rows
  // are also written to 排查结果.json in the task folder.
  Command("一键排查",()=>{RequireIdle();Begin(new{Mode="check"},async token=>{var results=await UsageGuide.CheckAsync(Document,Progress,token);issues.ItemsSource=results;await JsonStore.SaveAsync(Path.Combine(Folder,"排查结果.json"),results,token);Message.Text=$"检查完成，共{results.Count}项；请查看需处理项目的下一步提示。";});return Task.CompletedTask;},true);
  Body.Children.Add(Text("功能按需准备：打开需要的功能并开始处理时，如需下载会先显示提示和大小。可稍后再说；已有内容会复用，中断后可续传。"));
  // Each shortcut stores its key in Next and closes. RequireIdle blocks this while a check is
  // running.
  foreach(var action in new[]{("导入素材","import"),("打开设置","settings"),("找回素材","transport"),("检查更新","update")})Command(action.Item1,()=>{RequireIdle();Next=action.Item2;Close();return Task.CompletedTask;},false);
 }
}
/// <summary>
/// This is the shape written to 制作任务.json. Options holds a JSON string that is serialized
/// separately from the rest of the record.
/// </summary>
internal sealed class UtilityRequest{public string Entry{get;set;}="";public CompositionDocument Document{get;set;}=new();public string Options{get;set;}="{}";}
/// <summary>
/// This reads only the Options string back from the same record, ignoring Entry and Document.
/// </summary>
internal sealed class UtilityOptions{public string Options{get;set;}="{}";}
internal class UtilityDialog:StudioDialog
{
 /// <summary>
 /// lifetime is cancelled when the window closes. operation is the linked source for the current
 /// run, and a non-null value is what makes Busy true.
 /// </summary>
 readonly CancellationTokenSource lifetime=new();CancellationTokenSource? operation;OperationProgressSession? operationProgress;
 readonly UiLatestProgress<string> progressUpdates;
 protected CompositionDocument Document;protected readonly string Folder;readonly string entry;
 internal string FeatureEntry=>entry;
 internal Guid? BudgetTaskId{get;set;}
 /// <summary>与保存在该制作任务目录中的轻量任务记录绝对路径相同。</summary>
 internal string WorkspaceTaskPath=>Path.Combine(Folder,"制作任务.json");
 internal bool OperationRunning=>Busy;
 /// <summary>请求协作式暂停。</summary>
 internal void RequestPause()=>operation?.Cancel();
 internal CompositionDocument? Result{get;set;}
 protected bool Busy=>operation!=null;
 protected virtual CompositionDocument? TaskDocument=>Document;
 protected virtual CompositionDocument? StoredResult=>Result;
 protected virtual string OperationCancelLabel=>"暂停处理";
 protected virtual string OperationPausedMessage=>"已暂停，完成的内容保留，可在任务中心继续。";
 protected virtual string OperationCompletedMessage=>"处理已完成，制作任务和结果已保存。";
 internal Task Completion{get;private set;}=Task.CompletedTask;
 internal UtilityDialog(string title,string help,string feature,CompositionDocument document,string? folder=null):base(title,help)
 {
  // The document is cloned so that edits do not reach the caller's instance. Without a folder, a
  // new queue entry provides one.
  Document=document.Clone();entry=feature;Folder=folder??StudioQueue.New(title,"utility").Folder;
  progressUpdates=new(value=>{Message.Text=StudioUserText.Stage(value);});
  // progressUpdates is disposed on close, after which nothing more should report through it.
  Closed+=(_,_)=>progressUpdates.Dispose();
  Command("暂停",()=>{operation?.Cancel();return Task.CompletedTask;},false);
  Command("关闭",()=>{Close();return Task.CompletedTask;},false);Closed+=(_,_)=>lifetime.Cancel();
 }
 /// <summary>
 /// A missing record returns create(), and a record over 20,000,000 bytes throws. A null outer
 /// record throws IOException, while null inner options fall back to create().
 /// </summary>
 protected T LoadOptions<T>(Func<T> create)
 {
  var path=Path.Combine(Folder,"制作任务.json");if(!File.Exists(path))return create();
  if(new FileInfo(path).Length>20_000_000)throw new IOException("任务记录过大，请从任务中心检查保存内容。");
  using var stream=File.OpenRead(path);return JsonSerializer.Deserialize<T>((JsonSerializer.Deserialize<UtilityOptions>(stream,JsonStore.Options)??throw new IOException("任务记录不完整。")).Options,JsonStore.Options)??create();
 }
 /// <summary>
 /// Calls made while busy are silently ignored. Completion lets callers await the run that is
 /// currently active.
 /// </summary>
 protected void Begin(object options,Func<CancellationToken,Task> action){if(!Busy)Completion=RunAsync(options,action);}
 async Task RunAsync(object options,Func<CancellationToken,Task> action)
 {
  // Spending is scoped to the budget task only when BudgetTaskId is set.
  using var spendingScope=BudgetTaskId is {} spendingId?Spending.Scope(spendingId):null;
  // The run token is linked to lifetime, so closing the window cancels the run like a pause does.
  using var cancellation=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
  // operation is assigned before any await, so Busy and RequireIdle take effect immediately.
  operation=cancellation;Body.IsEnabled=false;progressUpdates.Clear();
  Exception? failure=null;var paused=false;var applyResult=true;string? pauseReason=null;
  try
  {
  Result=null;Directory.CreateDirectory(Folder);var path=Path.Combine(Folder,"制作任务.json");
  // The request is saved first, so the task record exists even if the run fails right after.
  await SaveRequestAsync(path,options,cancellation.Token);
  // An existing task is matched by its request path; otherwise a new utility task is created.
  var tasks=await StudioTasks.ListAsync();var task=tasks.FirstOrDefault(item=>item.Request==path)??new StudioTask{Name=Title,Kind="utility",Request=path,Folder=Folder};
  // A task that is already running throws IOException here, which is reported as a failure rather
  // than a pause.
  if(task.State=="进行中")throw new IOException("任务已经在运行。");
  task.Result="";
  operationProgress=OperationProgressSession.Start(DialogOwner,Title,cancellation.Cancel);
  operationProgress.SetCancelLabel(OperationCancelLabel);
  operationProgress.Report("正在准备处理");
  await StudioTasks.RunAsync(task,cancellation,async token=>{
   await action(token);
   progressUpdates.Clear();
   operationProgress.Report("正在保存制作任务与结果");
   await SaveRequestAsync(path,options,token);
   // The result is cloned before saving so that later edits cannot change the snapshot. Its path
   // is recorded in task.Result.
   if(StoredResult is {} result){var target=Path.Combine(Folder,"编辑结果.vwbproject");task.Result=target;var snapshot=result.Clone();await Task.Run(()=>JsonStore.SaveAsync(target,snapshot,token),token);}
  });
  }
  catch(OperationCanceledException){paused=true;}
  catch(BudgetNotSubmittedException budgetPause){paused=true;pauseReason=StudioUserText.Reason(budgetPause);}catch(Exception exception){failure=exception;}
  finally
  {
   progressUpdates.Clear();
   // The options are saved again with no token, so a pause or failure still keeps the user's
   // choices. A save failure here replaces any earlier failure.
   try{await SaveRequestAsync(Path.Combine(Folder,"制作任务.json"),options,CancellationToken.None);}
   catch(Exception exception){failure=new IOException("制作选择未能保存，请保留当前窗口并检查任务目录。",exception);}
   if(failure!=null)Message.Text=StudioUserText.Reason(failure);else if(paused)Message.Text=pauseReason??OperationPausedMessage;else Message.Text=OperationCompletedMessage;
   if(failure!=null)operationProgress?.Fail(failure);else if(paused)operationProgress?.Paused(Message.Text);else operationProgress?.Complete(Message.Text);
   // Only a clean run that produced a Result waits for acknowledgement, and the answer decides
   // whether the result is applied.
   if(failure==null&&!paused&&Result!=null&&operationProgress!=null)applyResult=await operationProgress.WaitForAcknowledgementAsync(cancellation.Token);
   operationProgress?.Dispose();operationProgress=null;
   // Clearing operation last re-enables Begin and the body only after the progress window is gone.
   operation=null;Body.IsEnabled=true;
  }
  // The dialog closes with success only if the run succeeded, a result exists, the user accepted
  // it, and the workspace is still open.
  if(failure==null&&!paused&&Result!=null&&applyResult&&!IsWorkspaceClosed)DialogResult=true;
 }
 /// <summary>
 /// Each stage goes both to the dialog's message line and to the progress window, if one is open.
 /// </summary>
 protected Action<string> Progress=>value=>{progressUpdates.Report(value);operationProgress?.Report(value);};
 protected void ReportOperationProgress(string stage,double? fraction=null,int? completed=null,int? total=null)=>operationProgress?.Report(stage,fraction,completed,total);
 protected Task PersistOptionsAsync(object options,CancellationToken token=default)=>SaveRequestAsync(Path.Combine(Folder,"制作任务.json"),options,token);
 Task SaveRequestAsync(string path,object options,CancellationToken token)
 {var request=new UtilityRequest{Entry=entry,Document=TaskDocument!.Clone(),Options=JsonSerializer.Serialize(options,JsonStore.Options)};return Task.Run(()=>JsonStore.SaveAsync(path,request,token),token);}
 protected void RequireIdle(){if(Busy)throw new IOException("请先暂停当前处理。");}
}
