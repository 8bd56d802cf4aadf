/*
 * Handles several jobs for the main window: signing out and exiting, loading thumbnails and
 * filmstrips for imported media in the background, and building the searchable media library with
 * drag support. It also links the menu home page to tools and actions, prepares media that phones
 * cannot play, and saves platform presets, which drive the safe-area overlay and the canvas-ratio
 * popup. The loggingOut and exiting flags are checked after each await, so background loads throw
 * away their results once either flag is set. The jobs collection is the shared record, and async
 * work checks that a job is still in it before writing back to that job.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
namespace VideoWorkbench{public sealed partial class MainWindow{async Task LogoutAsync(){if(loggingOut||exiting)return;loggingOut=true;licenseTimer.Stop();IsEnabled=false;ClearPreview();current?.Cancel();if(completion!=null){await completion.Task;}
// Sign-out goes on only after the utility workspaces drain, which happens after the current task
// has been cancelled and its completion awaited. If draining returns false or throws, the window
// is restored: loggingOut is cleared, the window is enabled and the license timer restarts. The
// user stays signed in and the reason is shown.
try{if(!await DrainUtilityWorkspacesAsync(false))throw new IOException("当前功能还没有保存关闭。");}catch(Exception ex){loggingOut=false;IsEnabled=true;licenseTimer.Start();status.Text="任务保存未完成，尚未退出登录："+StudioUserText.Reason(ex);return;}
// A failure in the account call does not stop sign-out: its message goes to the status bar and
// LoggedOut is still raised.
try{await AccountClient.LogoutAsync();}catch(Exception ex){status.Text="本地会话已清除："+ex.Message;}
// loggingOut is left true here, so any later call to this method returns at once.
LoggedOut?.Invoke();}}}
namespace VideoWorkbench{public sealed partial class MainWindow{internal void RequestExit(){exiting=true;importThumbnailLifetime.Cancel();updatePromptTimer.Stop();updateLifetime.Cancel();activeUpdateDialog?.Close();activeAdvancedDialog?.Close();activeExportDialog?.Close();activeCropDialog?.Close();activeFrameCropDialog?.Close();activeSettingsDialog?.Close();activeCreativeDialog?.Close();activeDubbingDialog?.Close();activeSemanticDialog?.Close();activeCoverDialog?.Close();activeWorkflowDialog?.Close();if(activeStudioDialog is not UtilityDialog)activeStudioDialog?.Close();current?.Cancel();FinishStudioExitAsync();}}}
namespace VideoWorkbench{public sealed partial class MainWindow{void QueueImportThumbnail(TranscodeJob job,bool filmstrip=false){var task=LoadImportThumbnailAsync(job,filmstrip);importThumbnailTasks.Add(task);_=RemoveImportThumbnailTaskAsync(task);}
/// <summary>
/// Removes the task from importThumbnailTasks once it finishes, so the set only tracks loads still
/// running; the caller discards this task.
/// </summary>
async Task RemoveImportThumbnailTaskAsync(Task task){await task;importThumbnailTasks.Remove(task);}
/// <summary>
/// importThumbnailGate limits how many loads run at once. entered records that the wait succeeded,
/// so finally releases only a slot that was really taken; a cancelled wait releases nothing. Info
/// is captured before awaiting, and the result is dropped if the job left jobs, its Info was
/// replaced (as PreparePhoneAssetAsync does) or the window is closing. The poster shows the
/// thumbnail only while this job is being previewed and neither a finished nor a composition
/// preview is shown.
/// </summary>
async Task LoadImportThumbnailAsync(TranscodeJob job,bool filmstrip){var token=importThumbnailLifetime.Token;var entered=false;var watch=System.Diagnostics.Stopwatch.StartNew();try{await importThumbnailGate.WaitAsync(token);entered=true;if(job.Info==null||!jobs.Contains(job)||exiting||loggingOut)return;var info=job.Info;var thumbnail=job.Thumbnail??await MediaAssets.ThumbnailAsync(info,token);if(!jobs.Contains(job)||job.Info!=info||exiting||loggingOut)return;job.Thumbnail=thumbnail;Refresh();if(beginnerMode)RefreshBeginnerMaterialCards();if(ReferenceEquals(previewJob,job)&&!previewCompleted&&!compositionPreviewActive)poster.Source=thumbnail;
// A filmstrip is built only when asked for and not yet present, with the same staleness checks.
// Cancellation through importThumbnailLifetime, which RequestExit cancels, is swallowed silently.
// Other failures are traced with the elapsed seconds and shown as a non-fatal job.Error, unless
// the job is gone or the window is closing.
if(filmstrip&&job.Filmstrip==null){var strip=await MediaAssets.FilmstripAsync(info,token);if(!jobs.Contains(job)||job.Info!=info||exiting||loggingOut)return;job.Filmstrip=strip;DrawTimeline();}}catch(OperationCanceledException) when(token.IsCancellationRequested){}catch(Exception ex){System.Diagnostics.Trace.TraceWarning("素材缩略图未生成（{0:0.##}秒）：{1}，{2}",watch.Elapsed.TotalSeconds,job.Source,ex);if(!jobs.Contains(job)||exiting||loggingOut)return;job.Error="缩略图暂未生成，素材仍可编辑和播放。";Refresh();}finally{if(entered)importThumbnailGate.Release();}}}}
namespace VideoWorkbench{public sealed partial class MainWindow{UIElement BuildMediaCards(){var host=new DockPanel();var searchHost=new Grid();searchHost.Children.Add(mediaSearch);var placeholder=new TextBlock{Text="搜索文件名",Foreground=Muted,FontSize=10,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(11,0,0,8),IsHitTestVisible=false};searchHost.Children.Add(placeholder);mediaSearch.TextChanged+=(_,_)=>placeholder.Visibility=string.IsNullOrEmpty(mediaSearch.Text)?Visibility.Visible:Visibility.Collapsed;DockPanel.SetDock(searchHost,Dock.Top);host.Children.Add(searchHost);
// A ListCollectionView gives the library its own filter over jobs. Each text change sets a new
// filter that compares the trimmed text, ignoring case, against DisplayName or else the file name
// without its extension. For example, "clip" matches a source MyClip01.mp4 that has no
// DisplayName, and empty text shows everything. Unselected items keep a 3-pixel border in a dark
// colour, and selection swaps only its colour, so cards do not shift when selected.
var view=new System.Windows.Data.ListCollectionView(jobs);mediaLibrary.ItemsSource=view;mediaSearch.TextChanged+=(_,_)=>{var text=mediaSearch.Text.Trim();view.Filter=item=>text.Length==0||item is TranscodeJob job&&(job.DisplayName??System.IO.Path.GetFileNameWithoutExtension(job.Source)).Contains(text,StringComparison.CurrentCultureIgnoreCase);};var wrap=new FrameworkElementFactory(typeof(WrapPanel));mediaLibrary.ItemsPanel=new ItemsPanelTemplate(wrap);mediaLibrary.ItemTemplate=(DataTemplate)Resources["MediaThumbnailCard"];var container=new Style(typeof(ListBoxItem));container.Setters.Add(new Setter(PaddingProperty,new Thickness(0)));container.Setters.Add(new Setter(MarginProperty,new Thickness(0,0,8,8)));container.Setters.Add(new Setter(BackgroundProperty,Brushes.Transparent));container.Setters.Add(new Setter(BorderBrushProperty,ColorBrush("#343434")));container.Setters.Add(new Setter(BorderThicknessProperty,new Thickness(3)));container.Setters.Add(new Setter(FocusVisualStyleProperty,null));var selected=new Trigger{Property=ListBoxItem.IsSelectedProperty,Value=true};selected.Setters.Add(new Setter(BorderBrushProperty,SelectedBorder));selected.Setters.Add(new Setter(BorderThicknessProperty,new Thickness(3)));selected.Setters.Add(new Setter(EffectProperty,SelectionGlow()));selected.Setters.Add(new Setter(BackgroundProperty,ColorBrush("#373737")));container.Triggers.Add(selected);mediaLibrary.ItemContainerStyle=container;
// The item template is a rounded Border bound to the container's Background, BorderBrush and
// BorderThickness, so the style setters and the selection trigger set the card's look. Both button
// styles build on the window's default Button style and are stored under AddTrackButton and
// DeleteMediaButton. Buttons in the library that use those keys raise AddButton_Click and
// DeleteMediaButton_Click.
var cardBorder=new FrameworkElementFactory(typeof(Border));cardBorder.SetValue(Border.CornerRadiusProperty,new CornerRadius(10));cardBorder.SetBinding(Border.BackgroundProperty,new Binding("Background"){RelativeSource=new RelativeSource(RelativeSourceMode.TemplatedParent)});cardBorder.SetBinding(Border.BorderBrushProperty,new Binding("BorderBrush"){RelativeSource=new RelativeSource(RelativeSourceMode.TemplatedParent)});cardBorder.SetBinding(Border.BorderThicknessProperty,new Binding("BorderThickness"){RelativeSource=new RelativeSource(RelativeSourceMode.TemplatedParent)});cardBorder.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));container.Setters.Add(new Setter(TemplateProperty,new ControlTemplate(typeof(ListBoxItem))
{VisualTree=cardBorder
}));var add=new Style(typeof(Button),(Style)Resources[typeof(Button)]);add.Setters.Add(new EventSetter(ButtonBase.ClickEvent,new RoutedEventHandler(AddButton_Click)));mediaLibrary.Resources["AddTrackButton"]=add;var delete=new Style(typeof(Button),(Style)Resources[typeof(Button)]);delete.Setters.Add(new Setter(FocusVisualStyleProperty,null));delete.Setters.Add(new EventSetter(ButtonBase.ClickEvent,new RoutedEventHandler(DeleteMediaButton_Click)));mediaLibrary.Resources["DeleteMediaButton"]=delete;
// A drag starts only when the left button is held, something is selected, editing is unlocked and
// the pointer has moved at least 8 pixels sideways from the press point. Vertical movement alone
// never starts a drag. The payload holds only the selected jobs that have Info. Double-click and
// the context menu both call AddClip_Click. With the horizontal scrollbar disabled, the WrapPanel
// wraps to the visible width. Selection changes in mediaLibrary and sourceGrid both go to
// MediaSelectionChanged.
Point dragStart=default;mediaLibrary.PreviewMouseLeftButtonDown+=(_,e)=>dragStart=e.GetPosition(mediaLibrary);mediaLibrary.MouseMove+=(_,e)=>{if(e.LeftButton!=System.Windows.Input.MouseButtonState.Pressed||mediaLibrary.SelectedItem==null||!EditUnlocked||Math.Abs(e.GetPosition(mediaLibrary).X-dragStart.X)<8)return;DragDrop.DoDragDrop(mediaLibrary,new DataObject("VideoWorkbench.TrackAssets",mediaLibrary.SelectedItems.Cast<TranscodeJob>().Where(j=>j.Info!=null).ToArray()),DragDropEffects.Copy|DragDropEffects.Move);};mediaLibrary.MouseDoubleClick+=(_,_)=>AddClip_Click(this,new RoutedEventArgs());mediaLibrary.MouseDown+=Library_MouseDown;var actions=new ContextMenu();var addTrack=new MenuItem{Header="加入主轨道"};addTrack.Click+=(_,_)=>AddClip_Click(this,new RoutedEventArgs());actions.Items.Add(addTrack);var delete2=new MenuItem{Header="从项目删除"};delete2.Click+=(_,_)=>DeleteMediaButton_Click(this,new RoutedEventArgs());actions.Items.Add(delete2);mediaLibrary.ContextMenu=actions;ScrollViewer.SetHorizontalScrollBarVisibility(mediaLibrary,ScrollBarVisibility.Disabled);mediaLibrary.SelectionChanged+=(_,_)=>MediaSelectionChanged();sourceGrid.SelectionChanged+=(_,_)=>MediaSelectionChanged();host.Children.Add(mediaLibrary);return host;}}}
namespace VideoWorkbench{public sealed partial class MainWindow{async Task RemoveLibraryAsync(IEnumerable<TranscodeJob> selected,bool confirm=true){var items=selected.ToArray();await RemoveJobsAsync(items,confirm);foreach(var job in items.Where(job=>!jobs.Contains(job)))job.Cancel.Cancel();}}}
namespace VideoWorkbench{public sealed partial class MainWindow{FrameworkElement BuildMenuHome(){menuWorkbench=new MenuWorkbench(this);return menuWorkbench.View;}
/// <summary>
/// The icon comes from Original.Tag when it is an ImageSource, and is null otherwise. DistinctBy
/// keeps the first entry when two keys share a display name.
/// </summary>
internal IEnumerable<(string Key,string Name,ImageSource?Icon,string Search)> MenuTools()=>guidedTools.Select(pair=>(pair.Key,Name:FeatureNames.Display(pair.Key),pair.Value.Original.Tag as ImageSource,ToolSearchText(pair.Key))).DistinctBy(item=>item.Name);
/// <summary>
/// Does nothing until BuildMenuHome has created menuWorkbench.
/// </summary>
internal void MenuWorkspaceMessageChanged(StudioDialog dialog){menuWorkbench?.UpdateWorkspaceMessage(dialog);}
/// <summary>
/// The editor and sound-pack entries are handled directly. Otherwise the method returns if an
/// existing workspace was brought to the front or the entry is already in openingMenuFeatures,
/// which blocks repeated clicks from opening it twice. Because of the short-circuit, Add runs only
/// when no workspace was activated. finally removes the entry even when opening fails.
/// </summary>
internal async Task MenuOpenAsync(WorkflowToolSpec spec){if(spec.Entry=="editor"){ShowProductEditor();return;}if(spec.Entry=="soundpack"){menuWorkbench?.ShowSoundOverview();return;}if((menuWorkbench?.ActivateExisting(spec.Entry)??false)||!openingMenuFeatures.Add(spec.Entry))return;try{if(spec.Entry=="drama"){await MenuExtraAsync("短剧解说");return;}await SafeAsync(()=>OpenHomeCardAsync(spec));}finally{openingMenuFeatures.Remove(spec.Entry);}}
/// <summary>
/// UpdateToolDetails runs before IsEnabled is read. A disabled tool sends the user to the editor
/// with the tool list filtered to this tool and a hint to import material first.
/// </summary>
internal Task MenuExtraAsync(string key)=>SafeAsync(async()=>{UpdateToolDetails();var card=guidedTools[key];if(!card.Original.IsEnabled){ShowProductEditor();toolCategories["全部"].IsChecked=true;toolSearch.Text=FeatureNames.Display(key);status.Text="请先导入素材并加入时间轴，然后使用"+FeatureNames.Display(key)+"。";return;}await card.Open();});
/// <summary>
/// An unknown action throws while the switch is evaluated, before SafeAsync is called, so the
/// exception reaches the caller directly.
/// </summary>
internal Task MenuActionAsync(string action)=>SafeAsync(action switch{"settings"=>OpenTornerexSettingsAsync,"tasks"=>OpenTasksAsync,"help"=>ShowProductHelpAsync,"account"=>ShowProductAccountAsync,"update"=>CheckUpdateAsync,"assistant"=>()=>{OpenSupportAssistant();return Task.CompletedTask;},"editor"=>()=>{ShowProductEditor();return Task.CompletedTask;},_=>throw new ArgumentOutOfRangeException(nameof(action))});
internal static string MenuCategory(string name)=>ProductToolCategory(name);
internal Button MenuAssistantEntry()=>BuildAssistantEntry();}}
namespace VideoWorkbench{public sealed partial class MainWindow{async Task PreparePhoneAssetAsync(TranscodeJob job,System.Threading.CancellationToken token){if(job.Info==null||!PhoneCompatibility.NeedsPreparation(job.Info))return;using var updates=new UiLatestProgress<string>(text=>status.Text=text);var original=job.Source;var info=await PhoneCompatibility.PrepareAsync(job.Info,updates.Report,token);updates.Flush();job.OriginalSource=original;job.DisplayName??=System.IO.Path.GetFileName(original);job.Source=info.Path;job.Info=info;job.Filmstrip=null;job.Thumbnail=null;if(job.Clips!=null)job.Clips=job.Clips.Select(c=>c with{End=Math.Min(c.End,info.Duration)}).ToList();QueueImportThumbnail(job);Replan();}
/// <summary>
/// Throws when editing is locked, so the preset dialog never opens while an operation is running.
/// </summary>
async Task OpenPlatformPresetAsync(){if(!EditUnlocked)throw new IOException("请先等待当前操作结束。");
var dialog=new PlatformPresetDialog(ReadOptions()){Owner=this};
// Applies only when the dialog is confirmed with non-null Options. The directory is created before
// saving. The plan and preview frame are refreshed, and an active composition preview is queued
// again at editCursor.
if(ShowStudioTool(dialog)!=true||dialog.Options==null)return;settings=dialog.Options;System.IO.Directory.CreateDirectory(StudioStorage.Root);await JsonStore.SaveAsync(System.IO.Path.Combine(StudioStorage.Root,"发布偏好.json"),settings);Replan();UpdatePreviewFrame();if(compositionPreviewActive)QueueCompositionPreview(editCursor);status.Text="发布预设已应用，仍可手动调整。";}
/// <summary>
/// With no file, settings keep their current value. A value is assigned only after Validate runs.
/// IO, JSON and argument errors are logged and leave settings as they were; other exceptions
/// propagate. UpdatePreviewFrame also runs when the file deserializes to null.
/// </summary>
async Task LoadPlatformPreferencesAsync(){var path=System.IO.Path.Combine(StudioStorage.Root,"发布偏好.json");if(!System.IO.File.Exists(path))return;try{var value=System.Text.Json.JsonSerializer.Deserialize<TranscodeOptions>(await System.IO.File.ReadAllTextAsync(path),JsonStore.Options);value?.Validate();if(value!=null)settings=value;UpdatePreviewFrame();}catch(Exception ex) when(ex is IOException or System.Text.Json.JsonException or ArgumentException){System.Diagnostics.Trace.TraceWarning("发布偏好未恢复：{0}",ex.Message);}}
/// <summary>
/// The overlay is rebuilt on every call at the preview's size. It is visible only when SafeAreas is
/// on and the preview is ready, but the shapes are drawn whenever SafeAreas is on. An unknown
/// platform id falls back to the first preset. The label sits 25 above the safe rectangle, clamped
/// at 0, so it stays inside the overlay: area.Y of 10 gives a top of 0.
/// </summary>
void UpdatePlatformOverlay(double width,double height){platformOverlay.Children.Clear();platformOverlay.Width=width;platformOverlay.Height=height;platformOverlay.Visibility=settings.SafeAreas&&previewReady?Visibility.Visible:Visibility.Collapsed;if(!settings.SafeAreas)return;var platform=PlatformPresets.All.FirstOrDefault(p=>p.Id==settings.Platform)??PlatformPresets.All[0];var area=platform.SafeRect(width,height);var border=new Rectangle{Width=area.Width,Height=area.Height,Stroke=ColorBrush("#A042D7CE"),StrokeThickness=1,StrokeDashArray=[5,4]};Canvas.SetLeft(border,area.X);Canvas.SetTop(border,area.Y);platformOverlay.Children.Add(border);var label=new TextBlock{Text="文字安全区 · 仅预览",Foreground=ColorBrush("#B242D7CE"),FontSize=10,Background=ColorBrush("#A00B1112"),Padding=new Thickness(5,3,5,3)};Canvas.SetLeft(label,area.X+5);Canvas.SetTop(label,Math.Max(0,area.Y-25));platformOverlay.Children.Add(label);}
/// <summary>
/// Clicking while this button's popup is open just closes it; any other open preview popup is
/// closed and replaced. Each swatch fits its longer side to 32: aspect 1.78 gives 32×18 and aspect
/// 0.5625 gives 18×32. The "source" value uses CompositionOriginalAspect. The current ratio is
/// drawn in Accent, and buttons are disabled while editing is locked. A click passes the popup and
/// the value to SelectCanvasRatioAsync.
/// </summary>
void OpenCanvasRatioMenu(){if(previewPopup!=null){bool closing=ReferenceEquals(previewPopup.PlacementTarget,ratioButton)&&previewPopup.IsOpen;previewPopup.IsOpen=false;if(closing)return;}var popup=new System.Windows.Controls.Primitives.Popup{PlacementTarget=ratioButton,Placement=System.Windows.Controls.Primitives.PlacementMode.Top,VerticalOffset=-6,AllowsTransparency=true,StaysOpen=false,PopupAnimation=System.Windows.Controls.Primitives.PopupAnimation.Fade};var stack=new StackPanel();stack.Children.Add(new TextBlock{Text="成品画布比例",FontSize=12,FontWeight=FontWeights.SemiBold,Margin=new Thickness(6,2,6,12)});var grid=new System.Windows.Controls.Primitives.UniformGrid{Columns=4};stack.Children.Add(grid);for(int i=0;i<CanvasRatios.Values.Length;i++){string value=CanvasRatios.Values[i];bool current=ReadOptions().AspectRatio==value;double aspect=CanvasRatios.Aspect(value,CompositionOriginalAspect);double w=aspect>=1?32:32*aspect;double h=aspect>=1?32/aspect:32;var content=new StackPanel();var shapeHost=new Grid{Height=36};shapeHost.Children.Add(new Border{Width=w,Height=h,CornerRadius=new CornerRadius(2),BorderThickness=new Thickness(1.5),BorderBrush=current?Accent:ColorBrush("#A6A6A6"),Background=current?ColorBrush("#636363"):Brushes.Transparent,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center});content.Children.Add(shapeHost);content.Children.Add(new TextBlock{Text=value=="source"?"原比例":value,FontSize=11,Foreground=current?Accent:Foreground,HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,5,0,0)});var button=new Button{Content=content,IsEnabled=EditUnlocked,MinHeight=70,Padding=new Thickness(4),Margin=new Thickness(3),Background=current?ColorBrush("#3D3D3D"):Brushes.Transparent,BorderBrush=current?Accent:Brushes.Transparent,BorderThickness=new Thickness(1),ToolTip=CanvasRatios.Labels[i]+" · 只改变画布，素材等比适应"};button.Click+=async(_,_)=>await SelectCanvasRatioAsync(popup,value);grid.Children.Add(button);}stack.Children.Add(new TextBlock{Text="素材保持等比显示。需要去掉黑边时，可用“画面适配 → 填满画布”或拖动画面手柄。",FontSize=10,Foreground=Muted,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(6,12,6,2)});popup.Child=new Border{Width=330,Background=ColorBrush("#292929"),BorderBrush=ColorBrush("#4C4C4C"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(12),Padding=new Thickness(10),Margin=new Thickness(6),Child=stack,Effect=new System.Windows.Media.Effects.DropShadowEffect{BlurRadius=14,ShadowDepth=3,Opacity=.25}};previewPopup=popup;popup.IsOpen=true;}}}
