/*
 * Lets the user reorder spoken content as cards, using a shared dialog window that can also be
 * embedded in a host window, and lists saved project versions for restoring. In StoryDialog,
 * caption cues or library clips become StoryCard items in options.Cards, which is the grid's
 * ItemsSource; every reorder, add or delete edits that list and then calls Refresh. StudioDialog
 * builds the header, scrolling body, status line and footer buttons, and turns command failures
 * into status text. Once EmbedWorkspace has moved its content into a host, Close, DialogResult and
 * the closed task go through the embedded fields and the host callback instead of the window.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace VideoWorkbench;

/// <summary>
/// Uncommitted cell edits are pushed to the cards before any command that reads them, so edited
/// start and end seconds are what get previewed or applied.
/// </summary>
internal sealed class StoryDialog:UtilityDialog {
 private readonly StoryOptions options;
 /// <summary>
 /// Set on each left press and compared against the pointer in MouseMove, so a drag starts only
 /// after enough travel from where the press began.
 /// </summary>
 private Point dragOrigin;
 private readonly DataGrid cards=StudioDialog.Table(310);private readonly ComboBox library=new();
 /// <summary>
 /// Manual loading means nothing plays until preview code calls Play; the media is closed when it
 /// unloads and again when the dialog closes.
 /// </summary>
 private readonly TextBox from=new(){Text="0"};private readonly TextBox end=new(){Text="3"};private readonly MediaElement preview=new(){Height=180,LoadedBehavior=MediaState.Manual,UnloadedBehavior=MediaState.Close};
 internal StoryDialog(CompositionDocument document,string? folder=null):base("按文字编排","把字幕中的内容变成卡片，拖动或上移、下移改变讲述顺序。可删掉不需要的内容，也可从素材库补充片段。先预览编排结果，确认后同步应用画面、声音和字幕。","story",document,folder){
  // Only start and end seconds are editable; the star widths give the content column five shares
  // and the source column two, against one for each time column. Extended selection is what lets
  // delete remove several cards, and AllowDrop enables the Drop handler.
  Height=830;options=LoadOptions(()=>new StoryOptions());StudioDialog.Column(cards,"内容","Text",true,5);StudioDialog.Column(cards,"来源","Origin",true,2);StudioDialog.Column(cards,"开始秒","Start",false);StudioDialog.Column(cards,"结束秒","End",false);cards.SelectionMode=DataGridSelectionMode.Extended;cards.AllowDrop=true;cards.ItemsSource=options.Cards;Body.Children.Add(cards);
  cards.PreviewMouseLeftButtonDown+=(_,e)=>dragOrigin=e.GetPosition(cards);
  // A drag needs an idle dialog, a held left button, a selected card and travel past the system
  // threshold on either axis; with a threshold of 4, a move of (3, 2) does nothing and (5, 0)
  // starts a move drag.
  cards.MouseMove+=(_,e)=>{if(Busy||e.LeftButton!=MouseButtonState.Pressed||cards.SelectedItem is not StoryCard c)return;var p=e.GetPosition(cards)-dragOrigin;if(Math.Abs(p.X)>=SystemParameters.MinimumHorizontalDragDistance||Math.Abs(p.Y)>=SystemParameters.MinimumVerticalDragDistance)DragDrop.DoDragDrop(cards,new DataObject(typeof(StoryCard),c),DragDropEffects.Move);};
  cards.Drop+=Drop;
  // Audio items are left out. If nothing remains, no item is selected, and adding a material card
  // reports the invalid-choice message.
  library.ItemsSource=Document.Library.Where(i=>i.Kind!=MediaKind.Audio).Select(i=>new StoryMediaChoice(i.Path)).ToArray();library.SelectedIndex=0;
  var material=new UniformGrid{Columns=3};StudioDialog.Field(material,"补充素材",library);StudioDialog.Field(material,"开始秒",from);StudioDialog.Field(material,"结束秒",end);Body.Children.Add(material);Body.Children.Add(preview);
  // Replaces the whole list with one card per timed caption, sorted by start, so earlier
  // reordering and added material cards are discarded.
  Command("从字幕建立卡片",()=>{RequireIdle();if(Document.Project.Captions.Cues.Count==0)throw new IOException("请先识别或提取字幕，再建立内容卡片。");options.Cards=CaptionTiming.Project(Document.Project).OrderBy(c=>c.Start).Select(c=>new StoryCard{Start=c.Start,End=c.End,Text=c.Cue.Text}).ToList();cards.ItemsSource=options.Cards;Message.Text="卡片已建立，拖动卡片或使用上移、下移调整顺序。";return Task.CompletedTask;});
  // The one-card build runs before the card joins the list, so if it throws, the list stays
  // unchanged and the error reaches the status line.
  Command("添加素材卡片",()=>{RequireIdle();if(library.SelectedItem is not StoryMediaChoice media||!double.TryParse(from.Text,out var start)||!double.TryParse(end.Text,out var finish))throw new IOException("请选择补充素材，填写有效起止时间。");var card=new StoryCard{Source=media.Path,Start=start,End=finish,Text="补充画面 · "+Path.GetFileName(media.Path)};StoryEditing.Build(Document,[card]);options.Cards.Add(card);Refresh(card);return Task.CompletedTask;});
  // Selected cards go into a set first so that RemoveAll checks each card in constant time;
  // Refresh then clears the selection.
  Command("上移",()=>Move(-1));Command("下移",()=>Move(1));Command("删除所选卡片",()=>{RequireIdle();var removed=cards.SelectedItems.Cast<StoryCard>().ToHashSet();options.Cards.RemoveAll(removed.Contains);Refresh();return Task.CompletedTask;});
  // The output name comes from the one-card project's key, so an existing file is played again
  // without rendering; the preview plan uses height 360.
  Command("预览所选卡片",()=>{RequireIdle();Commit();var card=cards.SelectedItem as StoryCard??throw new IOException("请选择内容卡片。");Begin(options,async token=>{var project=StoryEditing.Build(Document,[card]);string output=Path.Combine(Folder,"卡片预览_"+CreatorProduction.Key(project)+".mp4");if(!File.Exists(output))await CompositionRenderer.RenderAsync(project,CreationPipeline.PreviewPlan(project,Document.AspectRatio,360),output,(stage,_)=>Progress(stage),token);preview.Source=new Uri(output);preview.Play();});return Task.CompletedTask;});
  Command("保存编排任务",()=>{RequireIdle();Commit();Begin(options,token=>{token.ThrowIfCancellationRequested();Message.Text="卡片顺序和选择已保存，可在任务中心恢复。";return Task.CompletedTask;});return Task.CompletedTask;});
  // Builds from the full card list in its current order; this is the primary button.
  Command("应用编排",()=>{RequireIdle();Commit();Begin(options,token=>{token.ThrowIfCancellationRequested();Result=StudioStorage.Document(StoryEditing.Build(Document,options.Cards),Document.AspectRatio,0,Document.Library);return Task.CompletedTask;});return Task.CompletedTask;},true);
  var commandRow=new WrapPanel{Margin=new Thickness(0,4,0,16)};
  // ToArray copies the buttons first, because removing children while enumerating the live
  // collection would throw. Pause, close and apply stay in the footer.
  foreach(var button in Commands.Children.OfType<Button>().Where(b=>b.Content is string text&&text is not("暂停"or"关闭"or"应用编排")).ToArray()){Commands.Children.Remove(button);commandRow.Children.Add(button);}
  Body.Children.Insert(1,commandRow);
  Closed+=(_,_)=>preview.Close();
 }
 /// <summary>
 /// Commits the cell first and then the row, so a value still being typed lands in the bound card.
 /// </summary>
 private void Commit(){cards.CommitEdit();cards.CommitEdit(DataGridEditingUnit.Row,true);}
 /// <summary>
 /// Resetting ItemsSource picks up a list swapped in by rebuilding from captions, and Items.Refresh
 /// redraws, because a plain list raises no change events.
 /// </summary>
 private void Refresh(StoryCard? selected=null){cards.ItemsSource=options.Cards;cards.Items.Refresh();cards.SelectedItem=selected;}
 /// <summary>
 /// With cards [A,B,C], B selected and offset -1: index 1, destination 0, giving [B,A,C]. At either
 /// end the list is left untouched without an error.
 /// </summary>
 private Task Move(int offset){RequireIdle();Commit();var card=cards.SelectedItem as StoryCard??throw new IOException("请选择一张卡片。");int index=options.Cards.IndexOf(card),destination=index+offset;if(destination>=0&&destination<options.Cards.Count){options.Cards.RemoveAt(index);options.Cards.Insert(destination,card);Refresh(card);}return Task.CompletedTask;}
 /// <summary>
 /// The target index is read before the dragged card is removed. In [A,B,C,D], dropping A on C
 /// gives destination 2, then [B,C,D], then [B,C,A,D], so a card moved down lands after its target
 /// and a card moved up lands before it.
 /// </summary>
 private void Drop(object _,DragEventArgs e){if(Busy||e.Data.GetData(typeof(StoryCard))is not StoryCard dragged||(ItemsControl.ContainerFromElement(cards,e.OriginalSource as DependencyObject) as DataGridRow)?.Item is not StoryCard target||ReferenceEquals(dragged,target)||!options.Cards.Contains(dragged))return;int destination=options.Cards.IndexOf(target);options.Cards.Remove(dragged);options.Cards.Insert(Math.Min(destination,options.Cards.Count),dragged);Refresh(dragged);e.Handled=true;}
}

/// <summary>
/// Most dialogs run as ordinary windows; an embedded one keeps its window object only for events
/// and state.
/// </summary>
internal class StudioDialog:Window {
 private Window? embeddedOwner;
 private Action<bool?>? embeddedClosed;
 private bool embeddedLoaded,embeddedDisposed,closingWorkspaceWindow;
 private bool? embeddedResult;
 /// <summary>
 /// Continuations run asynchronously, so code awaiting WorkspaceClosed does not run inside the
 /// Closed handler.
 /// </summary>
 private readonly TaskCompletionSource<bool?> workspaceClosed=new(TaskCreationOptions.RunContinuationsAsynchronously);
 internal Window DialogOwner=>embeddedOwner??this;
 internal bool IsWorkspaceEmbedded=>embeddedOwner is not null;
 internal bool IsWorkspaceClosed=>embeddedDisposed||workspaceClosed.Task.IsCompleted;
 internal Task<bool?> WorkspaceClosed=>workspaceClosed.Task;
 /// <summary>
 /// Detaches the window content and returns it for the host to place. A second call finds Content
 /// null and throws.
 /// </summary>
 internal FrameworkElement EmbedWorkspace(Window owner,Action<bool?> closed){
  if(embeddedOwner!=null||Content is not FrameworkElement root)throw new InvalidOperationException("操作区已挂载。");
  embeddedOwner=owner;embeddedClosed=closed;Content=null;
  if(owner is MainWindow workbench){
   // When the host is the main workbench, the status line is hidden and each text change is
   // forwarded to it. The value-changed hook is removed on Closed so the descriptor stops
   // referencing this dialog.
   Message.Visibility=Visibility.Collapsed;Message.Margin=new Thickness(0);DependencyPropertyDescriptor descriptor=DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty,typeof(TextBlock));EventHandler changed=(_,_)=>workbench.MenuWorkspaceMessageChanged(this);descriptor.AddValueChanged(Message,changed);Closed+=(_,_)=>descriptor.RemoveValueChanged(Message,changed);
   }
  // The window resources are merged into the moved root because it no longer inherits them. The
  // window's Loaded event is raised once, the first time the root loads, so Loaded handlers still
  // run.
  root.Resources.MergedDictionaries.Add(Resources);if(root is Border border)border.Padding=new Thickness(22,14,22,18);root.Loaded+=(_,_)=>{if(!embeddedLoaded){embeddedLoaded=true;RaiseEvent(new RoutedEventArgs(LoadedEvent,this));}};
  return root;
 }
 /// <summary>
 /// Embedded, setting a value stores it and closes through the workspace path; reading returns the
 /// stored value.
 /// </summary>
 internal bool? DialogResult {
  get => embeddedOwner is null?base.DialogResult:embeddedResult;
  set {
   if(embeddedOwner is null)base.DialogResult=value;
   else {embeddedResult=value;Close();}
  }
 }
 /// <summary>
 /// This hides Window.Close, so only calls through a StudioDialog reference take the embedded path.
 /// There, Closing handlers run first and can cancel; the flag makes OnClosing skip a second round
 /// during base.Close, and the host callback then receives the stored result.
 /// </summary>
 public new void Close(){
  if(embeddedOwner is null){base.Close();return;}
  if(embeddedDisposed)return;
  var closing=new System.ComponentModel.CancelEventArgs();OnClosing(closing);if(closing.Cancel||embeddedDisposed)return;
  embeddedDisposed=true;closingWorkspaceWindow=true;
  try{base.Close();}finally{closingWorkspaceWindow=false;}embeddedClosed?.Invoke(embeddedResult);
 }
 /// <summary>
 /// Like the embedded close but without Closing handlers, which cannot veto; it reports null to the
 /// host.
 /// </summary>
 internal void DisposeUnusedWorkspace(){if(embeddedDisposed)return;embeddedDisposed=true;closingWorkspaceWindow=true;try{base.Close();}finally{closingWorkspaceWindow=false;}embeddedClosed?.Invoke(null);}
 protected override void OnClosing(System.ComponentModel.CancelEventArgs e){if(!closingWorkspaceWindow)base.OnClosing(e);}
 /// <summary>
 /// A line height of 19 with a maximum height of 38 keeps the status to two lines; the tooltip and
 /// click-through show the rest.
 /// </summary>
 internal StackPanel Body{get;}=new();internal WrapPanel Commands{get;}=new(){HorizontalAlignment=HorizontalAlignment.Right};internal TextBlock Message{get;}=new(){TextWrapping=TextWrapping.Wrap,LineHeight=19,MaxHeight=38,LineStackingStrategy=LineStackingStrategy.BlockLineHeight,Margin=new Thickness(0,6,0,6)};
 internal StudioDialog(string title,string help){
  StudioWizard.Register();Title=title;Width=1000;Height=740;MinWidth=620;MinHeight=440;WindowStartupLocation=WindowStartupLocation.CenterOwner;FontFamily=new FontFamily("Microsoft YaHei UI");FontSize=12;
  Background=DubbingDialog.Paint("#17191D");Foreground=DubbingDialog.Paint("#E6E8EE");Resources.MergedDictionaries.Add(new ResourceDictionary{Source=new Uri("EditorTheme.xaml",UriKind.Relative)});
  var root=new DockPanel{Background=Background};Content=new Border{Padding=new Thickness(26),Background=Background,Child=root};
  // The footer is docked first, so the scroll viewer, added last, fills the remaining space.
  var footer=new StackPanel();footer.Children.Add(Message);footer.Children.Add(Commands);DockPanel.SetDock(footer,Dock.Bottom);root.Children.Add(footer);root.Children.Add(new ScrollViewer{Content=Body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});Body.Children.Add(new FeatureHeader(title,help));
  Message.SetBinding(ToolTipProperty,new System.Windows.Data.Binding("Text"){Source=Message});Message.Cursor=System.Windows.Input.Cursors.Hand;System.Windows.Automation.AutomationProperties.SetHelpText(Message,"点击查看完整状态说明");Message.MouseLeftButtonUp+=(_,_)=>{if(!string.IsNullOrWhiteSpace(Message.Text))MessageBox.Show(DialogOwner,Message.Text,Title+" · 状态说明",MessageBoxButton.OK,MessageBoxImage.Information);};
  // Completes WorkspaceClosed with whichever result applies in the current mode.
  Closed+=(_,_)=>workspaceClosed.TrySetResult(embeddedOwner is null?base.DialogResult:embeddedResult);
  // Caps the size to the screen's working area in device-independent units, less 24. For a
  // 1040-pixel-high area at 150%, 1040/1.5-24 ≈ 669, so a height of 740 shrinks to about 669.
  SourceInitialized+=(_,_)=>{EditorWindowChrome.Apply(this);var area=System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(Owner??this).Handle).WorkingArea;var scale=VisualTreeHelper.GetDpi(Owner??this as Visual);MaxWidth=Math.Max(MinWidth,area.Width/scale.DpiScaleX-24);MaxHeight=Math.Max(MinHeight,area.Height/scale.DpiScaleY-24);Width=Math.Min(Width,MaxWidth);Height=Math.Min(Height,MaxHeight);};
 }
 /// <summary>
 /// Cancellation shows the paused message and any other exception becomes user text in the status
 /// line, so actions can throw to report problems.
 /// </summary>
 internal Button Command(string text,Func<Task> action,bool primary=false){var button=new Button{Content=text,Margin=new Thickness(8,8,0,0),Padding=new Thickness(14,10,14,10),MinHeight=40};if(primary){button.Background=DubbingDialog.Paint("#42D7CE");button.Foreground=DubbingDialog.Paint("#082B29");button.FontWeight=FontWeights.SemiBold;}button.Click+=async(_,_)=>{try{await action();}catch(OperationCanceledException){Message.Text="已暂停，完成的结果保留。";}catch(Exception error){Message.Text=StudioUserText.Reason(error);}};Commands.Children.Add(button);return button;}
 internal static DataGrid Table(double height=280)=>new(){AutoGenerateColumns=false,CanUserAddRows=false,CanUserDeleteRows=false,RowHeaderWidth=0,Height=height,GridLinesVisibility=DataGridGridLinesVisibility.None,Margin=new Thickness(0,10,0,12)};
 /// <summary>
 /// Editable cells write to the source on every keystroke, not only on losing focus.
 /// </summary>
 internal static void Column(DataGrid grid,string title,string property,bool readOnly=true,double width=1)=>grid.Columns.Add(new DataGridTextColumn{Header=title,Binding=new System.Windows.Data.Binding(property){UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged},IsReadOnly=readOnly,Width=new DataGridLength(width,DataGridLengthUnitType.Star)});
 internal static TextBlock Text(string text)=>UiSpacing.Copy(text,12,DubbingDialog.Paint("#E3E3E3"),new Thickness(0,8,0,14));
 internal static void Field(Panel parent,string label,Control control)=>DubbingDialog.Field(parent,label,control);
 /// <summary>
 /// The labelled row as an element of its own, for layouts that place rows themselves.
 /// </summary>
 internal static FrameworkElement Field(string label,Control control){var row=new StackPanel();Field(row,label,control);return row;}
 /// <summary>
 /// A button for the dialog body rather than the footer. Failures are shown like Command shows them,
 /// in the status line of the dialog that holds the button; outside one they open a message box.
 /// </summary>
 internal static Button Button(string text,Func<Task> action){var button=new Button{Content=text,Margin=new Thickness(0,4,8,4),Padding=new Thickness(14,8,14,8),MinHeight=36};button.Click+=async(_,_)=>{string reason;try{await action();return;}catch(OperationCanceledException){reason="已暂停，完成的结果保留。";}catch(Exception error){reason=StudioUserText.Reason(error);}var window=Window.GetWindow(button);if(window is StudioDialog dialog)dialog.Message.Text=reason;else if(window!=null)MessageBox.Show(window,reason);else MessageBox.Show(reason);};return button;}
 internal static WrapPanel Buttons(params UIElement[] items){var row=new WrapPanel{Margin=new Thickness(0,4,0,10)};foreach(var item in items)row.Children.Add(item);return row;}
 /// <summary>
 /// A multi-line text box; the hint names it for screen readers and shows as its tooltip.
 /// </summary>
 internal static TextBox Multi(string hint,double height=120,bool wrap=true){var box=new TextBox{AcceptsReturn=true,Height=height,TextWrapping=wrap?TextWrapping.Wrap:TextWrapping.NoWrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=wrap?ScrollBarVisibility.Disabled:ScrollBarVisibility.Auto,ToolTip=hint};System.Windows.Automation.AutomationProperties.SetName(box,hint);return box;}
 internal static TextBox Line(string hint,string text=""){var box=new TextBox{Text=text,ToolTip=hint};System.Windows.Automation.AutomationProperties.SetName(box,hint);return box;}
 internal static ScrollViewer Scroll(UIElement content)=>new(){Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
}

/// <summary>
/// Reports the chosen file through SelectedFile and a true DialogResult.
/// </summary>
internal sealed class HistoryDialog:StudioDialog {
 private readonly DataGrid grid=StudioDialog.Table(330);
 internal string SelectedFile{get;private set;}=string.Empty;
 internal HistoryDialog():base("历史版本","编辑时自动保留版本，处理前也会留下记录。选择一个版本恢复；当前编辑会先保存，原素材保持不变。素材被移动后，需先找回素材才能恢复。"){
  Column(grid,"保存时间","Time");Column(grid,"版本","Name",true,2);Column(grid,"画面时长","Duration");Body.Children.Add(grid);Command("刷新",LoadAsync);Command("取消",()=>{Close();return Task.CompletedTask;});
  // The pattern accepts only a selected version whose File is not null, so restoring without a
  // selection reports the prompt.
  Command("恢复所选版本",()=>{if(grid.SelectedItem is not HistoryVersion{File:{ } file})throw new ArgumentException("请选择版本。");SelectedFile=file;DialogResult=true;return Task.CompletedTask;},true);
  // Errors during the first load show the raw exception message rather than the user text that
  // Command produces.
  Loaded+=async(_,_)=>{try{await LoadAsync();}catch(Exception error){Message.Text=error.Message;}};
 }
 private async Task LoadAsync(){grid.ItemsSource=await ProjectHistory.AllAsync();Message.Text="自动保存最多保留当前项目的60个版本；恢复前也会保留当前编辑。";}
}
