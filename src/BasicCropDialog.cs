/*
 * Trims a fixed head and tail from each clip and drops a short gap after every minute kept,
 * showing the result before it is applied. Each input change re-reads the three fields, validates
 * them through BasicCropOptions and recomputes kept durations per target with BasicCropping.Apply.
 * When a track is given, ApplyTrack also runs so that its errors disable confirmation.
 * BasicCropping works in whole frames: Windows builds the kept windows for one source, and Apply
 * and ApplyTrack intersect existing ranges or segments with them.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Windows; using System.Windows.Controls; using System.Windows.Media; using System.Windows.Media.Imaging; namespace VideoWorkbench;
internal sealed class BasicCropDialog:Window{
 /// <summary>
 /// The order of the gap items must match the 1.0, 1.5 and 2.0 array in Read, because the selected
 /// index picks the gap seconds.
 /// </summary>
 readonly IReadOnlyList<CropTarget> targets;readonly IReadOnlyList<TrackSegment>?track;readonly TextBox head=new(){Text="3",Height=36},tail=new(){Text="3",Height=36};readonly ComboBox gap=new(){ItemsSource=new[]{"1 秒","1.5 秒（推荐）","2 秒"},SelectedIndex=1,Height=36};readonly DataGrid preview=new(){AutoGenerateColumns=false,CanUserAddRows=false,CanUserDeleteRows=false,IsReadOnly=true,RowHeaderWidth=0,RowHeight=58,MinHeight=116,MaxHeight=230};readonly TextBlock message=new(){TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,0)};readonly Button confirm=new(){Content="应用裁剪",IsDefault=true,Padding=new Thickness(20,8,20,8),MinWidth=112};
 /// <summary>
 /// Stays null until a confirm succeeds, so read it only after the dialog returns true.
 /// </summary>
 internal BasicCropOptions Options{get;private set;}=null!;
 internal BasicCropDialog(IReadOnlyList<CropTarget> targets,IReadOnlyList<TrackSegment>? track){this.targets=targets;this.track=track;Title="基础裁剪";Width=610;Height=620;MinWidth=460;MinHeight=380;WindowStartupLocation=WindowStartupLocation.CenterOwner;ShowInTaskbar=false;FontFamily=new FontFamily("Microsoft YaHei UI");FontSize=12;Background=Brush("#17191D");Foreground=Brush("#E6E8EE");UseLayoutRounding=true;Resources.MergedDictionaries.Add(new ResourceDictionary{Source=new Uri("EditorTheme.xaml",UriKind.Relative)});Icon=new BitmapImage(Brand.IconUri);
  var layout=new DockPanel{Margin=new Thickness(24)};var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new Thickness(0,16,0,0)};
  // Confirm runs the preview again, so Options is taken only from inputs that currently validate.
  buttons.Children.Add(new Button{Content="取消",IsCancel=true,MinWidth=80,Margin=new Thickness(0,0,10,0)});confirm.Background=Brush("#42D7CE");confirm.Foreground=Brush("#082B29");confirm.FontWeight=FontWeights.SemiBold;confirm.Click+=(_,_)=>{if(UpdatePreview()){Options=Read();DialogResult=true;}};buttons.Children.Add(confirm);DockPanel.SetDock(buttons,Dock.Bottom);layout.Children.Add(buttons);
  var header=new StackPanel{Margin=new Thickness(0,0,0,18)};header.Children.Add(new FeatureHeader("基础裁剪","裁掉素材首尾，并按设定的时间间隔删去中间短片段。先查看裁剪预览，再应用到轨道；原文件保留，结果可调整或撤销。自动裁剪按时间执行，需要核对剧情。"));header.Children.Add(Text(track is null?$"处理 {targets.Count} 条素材 · 保留原片":$"处理当前主轨道 · {track.Count} 个片段 · 保留排列顺序",11,new Thickness(0,8,0,0)));DockPanel.SetDock(header,Dock.Top);layout.Children.Add(header);
  var content=new StackPanel();var row=new System.Windows.Controls.Primitives.UniformGrid{Columns=3};
  foreach(var item in new[]{("片头裁掉（秒）",(FrameworkElement)head),("片尾裁掉（秒）",tail),("中间每次裁掉",gap)}){var field=new StackPanel{Margin=new Thickness(0,0,10,0)};field.Children.Add(Text(item.Item1,11));item.Item2.Margin=new Thickness(0,8,0,0);field.Children.Add(item.Item2);row.Children.Add(field);}
  content.Children.Add(row);
  content.Children.Add(Text("片头、片尾各至少 3 秒；中间每保留 60 秒，裁掉随后 1–2 秒。",11,new Thickness(0,14,0,0)));content.Children.Add(Text("自动裁剪按时间位置执行，不判断剧情是否冗余。应用后请在时间轴核对，重要内容可拖动调整或撤销。",11,new Thickness(0,8,0,0)));
  content.Children.Add(Text("裁剪预览",12,new Thickness(0,20,0,9)));AddColumn("素材","Name",140);AddColumn("当前时长","Before",76);AddColumn("裁剪后","After",76);AddColumn("说明","Detail",0);content.Children.Add(preview);content.Children.Add(message);content.Children.Add(Text("沿用现有剪辑与片段静音，裁掉的内容不会重新加入。重复应用同一配置不会继续累加裁剪。应用完成后，再点“导出视频”生成成品。",10,new Thickness(0,12,0,0)));
  // Once a handle exists, the maximum size is capped to the owner's monitor working area,
  // converted from pixels by the DPI scale, less 24 units and never below the minimum. The last
  // call fills the grid with the default values.
  layout.Children.Add(new ScrollViewer{Content=content,Style=(Style)Resources["EditorScrollViewer"],VerticalScrollBarVisibility=ScrollBarVisibility.Auto});Content=layout;head.TextChanged+=(_,_)=>UpdatePreview();tail.TextChanged+=(_,_)=>UpdatePreview();gap.SelectionChanged+=(_,_)=>UpdatePreview();SourceInitialized+=(_,_)=>{EditorWindowChrome.Apply(this);var bounds=System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(Owner??this).Handle).WorkingArea;var scale=VisualTreeHelper.GetDpi(Owner??this);MaxWidth=Math.Max(MinWidth,bounds.Width/scale.DpiScaleX-24);MaxHeight=Math.Max(MinHeight,bounds.Height/scale.DpiScaleY-24);Width=Math.Min(Width,MaxWidth);Height=Math.Min(Height,MaxHeight);};UpdatePreview();}
 /// <summary>
 /// Text of size 12 and up gets the bright foreground, and smaller captions get the muted one.
 /// </summary>
 static System.Windows.Media.SolidColorBrush Brush(string value)=>ProductPalette.Paint(value);static TextBlock Text(string value,double size,Thickness?margin=null)=>UiSpacing.Copy(value,size,Brush(size>=12?"#E6E8EE":"#A7A7A7"),margin??new Thickness(0,0,0,12));
 /// <summary>
 /// Parses with the invariant culture, so a decimal point is expected. A parse or Validate failure
 /// becomes an ArgumentException, which UpdatePreview shows as a message.
 /// </summary>
 BasicCropOptions Read(){if(!double.TryParse(head.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out var h)||!double.TryParse(tail.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out var t))throw new ArgumentException("请输入有效的片头、片尾秒数。");var options=new BasicCropOptions(h,t,new[]{1.0,1.5,2.0}[gap.SelectedIndex]);options.Validate();return options;}
 /// <summary>
 /// A width of 0 gives star sizing, so the column takes the remaining space.
 /// </summary>
 void AddColumn(string header,string binding,double width){DataGridColumn column=new DataGridTextColumn{Header=header,Binding=new System.Windows.Data.Binding(binding),ElementStyle=new Style(typeof(TextBlock)){Setters={new Setter(TextBlock.TextWrappingProperty,TextWrapping.Wrap),new Setter(TextBlock.FontSizeProperty,10.0)}},Width=width==0?new DataGridLength(1,DataGridLengthUnitType.Star):new(width)};preview.Columns.Add(column);}
 /// <summary>
 /// Each target's failure is caught inside the loop, so an unusable clip gets its own failed row
 /// while the others still preview. Bad input or a track error reaches the outer catch. The
 /// ApplyTrack result is discarded, since it runs only to surface errors. Durations within 0.0001 s
 /// of each other are reported as already matching the settings.
 /// </summary>
 bool UpdatePreview(){var rows=new List<CropPreview>();var problems=new List<string>();try{var options=Read();foreach(var target in targets){try{var whole=BasicCropping.Apply(target.Info,target.Ranges,options);var before=target.Ranges.Sum(range=>range.Duration);var after=whole.Sum(range=>range.Duration);rows.Add(new CropPreview(target.Name,$"{before:0.###} 秒",$"{after:0.###} 秒",Math.Abs(before-after)<0.0001?"已符合当前配置":$"保留 {whole.Count} 段，裁掉 {before-after:0.###} 秒"));}catch(Exception exception){problems.Add(target.Name+"："+exception.Message);rows.Add(new CropPreview(target.Name,$"{target.Ranges.Sum(range=>range.Duration):0.###} 秒","不能应用",exception.Message));}}if(track is not null)BasicCropping.ApplyTrack(track,options);if(targets.Count==0)problems.Add("请先导入素材。");}catch(Exception exception){problems.Add(exception.Message);}
  // Only the first problem is shown, with a count when there are several, and confirm is enabled
  // exactly when there are none.
  preview.ItemsSource=rows;confirm.IsEnabled=problems.Count==0;message.Text=problems.Count>0?problems[0]+(problems.Count>1?$"\n共 {problems.Count} 项需要调整。":""):"应用后可预览、调整或撤销；原文件不会被修改。";message.Foreground=Brush(problems.Count==0?"#42D7CE":"#FF9EAA");return problems.Count==0;
 }
}
public sealed record BasicCropOptions(double HeadSeconds=3,double TailSeconds=3,double GapSeconds=1.5){
 /// <summary>
 /// Head and tail must be 3–3600 s and the gap 1–2 s. NaN and infinity fail the finiteness checks.
 /// </summary>
 public void Validate(){if(!double.IsFinite(HeadSeconds)||!double.IsFinite(TailSeconds)||HeadSeconds<3||TailSeconds<3||HeadSeconds>3600||TailSeconds>3600)throw new ArgumentException("片头、片尾各至少裁掉 3 秒，最多 3600 秒。");if(!double.IsFinite(GapSeconds)||GapSeconds is<1 or>2)throw new ArgumentException("中间每次裁掉 1 至 2 秒。");}
}
public static class BasicCropping
{
 /// <summary>
 /// Positions are frame indices, and the tiny epsilons stop exact products from rounding to the
 /// next frame. Each window keeps up to 60 s of frames and then skips gap frames, clamped to 1–2 s
 /// of frames. A remainder shorter than gap+1 frames is absorbed into the window. Example at 30
 /// fps, 200 s, head 3, tail 3, gap 1.5: start 90, end 5910, keep 1800, gap 45, giving windows of
 /// 3–63, 64.5–124.5, 126–186 and 187.5–197 s.
 /// </summary>
 public static List<ClipRange> Windows(VideoInfo info,BasicCropOptions options){options.Validate();if(!double.IsFinite(info.Duration)||!double.IsFinite(info.Fps)||info.Fps<=0||info.Duration<=0)throw new IOException("素材时长或帧率无效，请重新导入。");var start=Math.Ceiling(options.HeadSeconds*info.Fps-.0000001);var end=Math.Floor((info.Duration-options.TailSeconds)*info.Fps+.0000001);if(end-start<1)throw new ArgumentException("素材太短，剪掉片头和片尾后至少需要保留一帧。");var keep=Math.Ceiling(60*info.Fps);var gap=Math.Clamp(Math.Round(options.GapSeconds*info.Fps,MidpointRounding.AwayFromZero),Math.Ceiling(info.Fps),Math.Floor(2*info.Fps));var windows=new List<ClipRange>();for(var position=start;position<end;){var next=Math.Min(position+keep,end);if(end-next<gap+1)next=end;windows.Add(new(position/info.Fps,next/info.Fps));if(windows.Count>200)throw new ArgumentException("基础裁剪后超过 200 个片段，请先分成较短的素材。");position=next+gap;}return windows;}
 /// <summary>
 /// Intersects each range with every window and keeps pieces of at least one frame. Reversed ranges
 /// walk the windows backwards, so the pieces stay in playback order. Because intersecting again
 /// with the same windows changes nothing, reapplying does not trim further.
 /// </summary>
 public static List<ClipRange> Apply(VideoInfo info,IEnumerable<ClipRange> existing,BasicCropOptions options){var windows=Windows(info,options);var result=new List<ClipRange>();foreach(var range in existing){if(!double.IsFinite(range.Start)||!double.IsFinite(range.End)||range.Start<0||range.End>info.Duration+.001||range.Duration<1/info.Fps-.001)throw new ArgumentException("现有剪辑范围无效，请撤销后重试。");foreach(var window in range.Reversed?windows.AsEnumerable().Reverse():windows){var from=Math.Max(range.Start,window.Start);var to=Math.Min(range.End,window.End);if(to-from>=1/info.Fps-0.000001)result.Add(range with{Start=from,End=to});}}if(result.Count==0)throw new ArgumentException("现有片段全部位于待裁掉的区域，无法保留成品内容。");if(result.Count>200)throw new ArgumentException("裁剪后超过 200 个片段，请分批制作。");return result;}
 /// <summary>
 /// Windows are built once per distinct path, compared case-insensitively. Segments are looked up
 /// by Source, which must match one of those paths.
 /// </summary>
 public static List<TrackSegment> ApplyTrack(IReadOnlyList<TrackSegment> existing,BasicCropOptions options){var windows=existing.Select(segment=>segment.Info).DistinctBy(info=>info.Path,StringComparer.OrdinalIgnoreCase).ToDictionary(info=>info.Path,info=>Windows(info,options),StringComparer.OrdinalIgnoreCase);
  // Uses the same intersection rule as Apply, with each segment's own frame rate setting the
  // one-frame minimum.
  var result=new List<TrackSegment>();foreach(var segment in existing){foreach(var window in segment.Reversed?windows[segment.Source].AsEnumerable().Reverse():windows[segment.Source]){var from=Math.Max(segment.Start,window.Start);var to=Math.Min(segment.End,window.End);if(to-from>=1/segment.Info.Fps-0.000001)result.Add(segment with{Start=from,End=to});}}
  // The whole result is checked as one job built around the first segment's source.
  if(result.Count==0)throw new ArgumentException("轨道片段全部位于待裁掉的区域，无法保留成品内容。");if(result.Count>200)throw new ArgumentException("裁剪后主轨道超过 200 个片段，请分项目制作。");TrackEditing.Validate(new TranscodeJob{Source=result[0].Source,Info=result[0].Info,Segments=result});return result;}
}
