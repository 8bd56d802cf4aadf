/*
 * Lets the user describe a shot in one sentence and search the document's imported media through
 * CreatorProduction.SearchAsync. Candidates appear in a grid with a still picture, a short preview
 * clip can be rendered on request, and the chosen match is added to the composition. Provider and
 * model come from the saved task options and stay fixed for the dialog, except that the local-CPU
 * command switches the shared saved options to local for later searches. Every command calls
 * RequireIdle first, and the longer ones run their work through Begin with a cancellation token.
 */
namespace VideoWorkbench;

using System; using System.Collections.Concurrent; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Net.Http; using System.Net.Http.Headers; using System.Net; using System.Reflection; using System.Runtime.InteropServices; using System.Security.Cryptography; using System.Security.Principal; using System.Runtime.CompilerServices; using System.Text; using System.Text.Json; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using System.Diagnostics.CodeAnalysis; using System.ComponentModel; using System.Windows; using System.Windows.Controls; using System.Windows.Data; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Navigation; using System.Windows.Shapes; using System.Windows.Documents; using Forms = System.Windows.Forms; using Drawing = System.Drawing;

sealed class MediaSearchDialog : UtilityDialog {
 readonly TextBox query; readonly ComboBox detail; readonly DataGrid matches;
 readonly System.Windows.Controls.Image picture; readonly MediaElement preview;
 internal MediaSearchDialog(CompositionDocument document, string folder = null)
 : base("按内容找素材", "用一句话描述要找的画面，从已导入的视频和图片中选择候选。在线方式只分析代表帧，候选排序不是重复度；本机方式使用CPU匹配。请播放核对整段，再选择加入轨道。", "search", document, folder) { query=new TextBox(); detail=new ComboBox{ItemsSource=new[]{"细致查找","均衡查找","快速查找"},SelectedIndex=1}; matches=StudioDialog.Table(220); picture=new System.Windows.Controls.Image{Height=180,Stretch=System.Windows.Media.Stretch.Uniform}; preview=new MediaElement{Height=180,LoadedBehavior=System.Windows.Controls.MediaState.Manual,UnloadedBehavior=System.Windows.Controls.MediaState.Close,Stretch=System.Windows.Media.Stretch.Uniform,Visibility=Visibility.Collapsed};
  // Saved intervals map onto the three detail choices: 3 selects the first, 12 the third, and any
  // other value the middle one. Commands map back to 3, 12 or 6, so a saved interval of 8 becomes
  // 6 on the next search.
  var saved=LoadOptions(MediaSearchOptions.NewTask); query.Text=saved.Query; detail.SelectedIndex=saved.Interval==3?0:saved.Interval==12?2:1;
  StudioDialog.Field(Body,"想找什么画面",query); StudioDialog.Field(Body,"查找细致程度",detail);
  // Opening fails unless the saved provider is "local" or "tornerex" and the saved model resolves
  // to an analysis model; the saved task is kept so a new search can be started.
  if(saved.Provider!="local"&&saved.Provider!="tornerex"||TornerexCatalog.Resolve(saved.Model)?.Purpose!="analysis")throw new IOException("保存的素材查找方式无效，请保留任务并新建查找。");
  // The hint is kept in a variable so the local-CPU command can rewrite its text after switching
  // providers.
  var modeHint=StudioDialog.Text(TornerexVisualSearch.ProviderLabel(saved.Provider)+" · 已保存任务保留原方式。在线最多96个代表帧，未逐帧检查素材，稀疏抽样会标明实际范围。"); Body.Children.Add(modeHint);
  StudioDialog.Column(matches,"素材","Name",true,2);StudioDialog.Column(matches,"画面范围","Time",true); Body.Children.Add(matches); Body.Children.Add(picture); Body.Children.Add(preview);
  // A new selection stops and hides any playing preview and shows the match's still; the still is
  // cleared when nothing is selected or the picture file is not on disk.
  matches.SelectionChanged += (_,_)=>{preview.Stop();preview.Visibility=Visibility.Collapsed;picture.Visibility=Visibility.Visible;var match=matches.SelectedItem as MediaMatch;picture.Source=match!=null&&File.Exists(match.Picture)?CreatorControls.Picture(match.Picture):null;};
  // Progress texts are collected so that, after the search, the last one containing either range
  // phrase can be appended to the result message. Results replace the grid contents, and the first
  // candidate is selected, or none when the list is empty.
  Command("查找画面",()=>{RequireIdle();var options=new MediaSearchOptions{Query=query.Text.Trim(),Interval=detail.SelectedIndex==0?3:detail.SelectedIndex==2?12:6,Provider=saved.Provider,Model=saved.Model};Begin(options,async token=>{var updates=new List<string>();var found=await CreatorProduction.SearchAsync(Document,options.Query,options.Interval,Folder,text=>{updates.Add(text);Progress(text);},token,TornerexVisualSearch.SettingsFor(options.Provider,options.Model));matches.ItemsSource=found;matches.SelectedIndex=found.Count>0?0:-1;var limit=updates.LastOrDefault(text=>text.Contains("代表范围",StringComparison.Ordinal)||text.Contains("完整时长均匀抽样",StringComparison.Ordinal));Message.Text=TornerexVisualSearch.ProviderLabel(options.Provider)+(found.Count>0?" · 找到候选，请播放核对整段再使用。":" · 没有明确候选，请调整描述或补充素材。")+(limit==null?"":"\n"+limit);});return Task.CompletedTask;});
  // Nothing runs unless the user answers Yes, and the count returned by AllowReviewedRetryAsync
  // decides the message, with zero meaning no request was waiting.
  Command("核对后重新分析",()=>{RequireIdle();if(System.Windows.MessageBox.Show(DialogOwner,"请先到典名核对上次分析记录。同步请求不能继续查询，再次分析可能产生新费用。确认已核对并允许重新分析未确认或未通过检查的请求？","核对在线分析",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return Task.CompletedTask;var options=new MediaSearchOptions{Query=query.Text.Trim(),Interval=detail.SelectedIndex==0?3:detail.SelectedIndex==2?12:6,Provider=saved.Provider,Model=saved.Model};Begin(options,async token=>{var allowed=await TornerexVisualSearch.AllowReviewedRetryAsync(Folder,token);Message.Text=allowed>0?"已允许重新分析，请再点击“查找画面”；成功结果保留。":"没有待重新分析的请求。";});return Task.CompletedTask;});
  // Setting saved.Provider matters because every command builds its options from saved, so later
  // searches use the local provider; the options object already handed to Begin is changed too.
  Command("使用本机CPU继续",()=>{RequireIdle();var options=new MediaSearchOptions{Query=query.Text.Trim(),Interval=detail.SelectedIndex==0?3:detail.SelectedIndex==2?12:6,Provider=saved.Provider,Model=saved.Model};Begin(options,async token=>{await TornerexVisualSearch.UseLocalAsync(Folder,token);saved.Provider=options.Provider="local";modeHint.Text=TornerexVisualSearch.ProviderLabel("local")+" · 已显式选择，首次需准备CLIP组件。";Message.Text="本任务改用本机CPU，点击“查找画面”继续；原工程与已加入的镜头保留。";});return Task.CompletedTask;});
  // Selected() runs before Begin, so a missing selection throws at once rather than inside the
  // task. The preview file is named from the project key and reused if it already exists in
  // Folder.
  Command("播放所选片段",()=>{RequireIdle();var match=Selected();var options=new MediaSearchOptions{Query=query.Text.Trim(),Interval=detail.SelectedIndex==0?3:detail.SelectedIndex==2?12:6,Provider=saved.Provider,Model=saved.Model};Begin(options,async token=>{var project=CreatorProduction.MatchPreview(Document,match);var output=System.IO.Path.Combine(Folder,"查找预览_"+CreatorProduction.Key(project)+".mp4");if(!File.Exists(output))await CompositionRenderer.RenderAsync(project,new TranscodePlan(256,144,"30",2,2),output,(stage,_)=>Progress(stage),token);picture.Visibility=Visibility.Collapsed;preview.Visibility=Visibility.Visible;preview.Source=new Uri(output);preview.Play();});return Task.CompletedTask;});
  // Closing the dialog also closes the preview media.
  Command("加入当前位置",()=>Apply(false));Command("追加到主轨道",()=>Apply(true),true);Closed+=(_,_)=>preview.Close();
 }
 /// <summary>
 /// Throws when nothing is selected, giving the play and add commands one guard for a missing
 /// choice.
 /// </summary>
 MediaMatch Selected()=>matches.SelectedItem as MediaMatch??throw new IOException("请先查找并选择一个画面。");
 /// <summary>
 /// Stores the added match as the result and sets DialogResult, which closes the dialog; append is
 /// true only for the main-track command.
 /// </summary>
 Task Apply(bool append){RequireIdle();Result=CreatorProduction.AddMatch(Document,Selected(),append);DialogResult=true;return Task.CompletedTask;} }
