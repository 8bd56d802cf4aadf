/*
 * Builds an engineering snapshot from a clone of the given document, so the caller's document is
 * never modified by this dialog. On load, or after a video is imported, it prepares candidate
 * frames into a fresh folder and shows each as a radio card; the checked card drives a preview
 * drawn with the current title. Every button added through AddAction runs through Begin and
 * RunAsync, which allow one run at a time, lock the actions and settings, and expose the run as
 * Completion. Pause cancels the current run's token, and exporting records the folder that
 * OpenFolder later opens.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;

namespace VideoWorkbench;

// Source video → reviewed visual candidates → editable engineering project and verifiable delivery.
internal sealed class EngineeringSnapshotDialog:StudioDialog
{
	/// <summary>
	/// Starts as a clone of the constructor's document and is replaced when Source imports a video.
	/// </summary>
	private CompositionDocument source;
	/// <summary>
	/// Stays null until preparation finishes; the export buttons are enabled only while it is
	/// non-null.
	/// </summary>
	private EngineeringSession session;
	private EngineeringFrame selected;
	private readonly TextBox projectTitle;
	private readonly TextBox output;
	private readonly CheckBox pack;
	private readonly UniformGrid candidates;
	private readonly Image preview;
	private readonly TextBlock sourceSummary;
	private readonly ProgressBar progress;
	private readonly List<Button> actions=[];
	private readonly Button single;
	private readonly Button all;
	private readonly Button cancel;
	/// <summary>
	/// Non-null only while RunAsync is in progress; it gates new runs and supplies the token that
	/// action methods read, so those methods must run inside RunAsync.
	/// </summary>
	private CancellationTokenSource running;

	internal Task Completion{get;private set;}
	internal string ExportedFolder{get;private set;}="";

	internal EngineeringSnapshotDialog(CompositionDocument document):base("工程快照","从当前工程选出一张代表画面，生成带轨道说明的工程图，并另存一份可继续编辑的工程；可同时打包全部素材。原工程不变。")
	{
		source=document.Clone();
		Completion=Task.CompletedTask;
		Width=1100;Height=880;
		Resources.MergedDictionaries.Add(new ResourceDictionary{Source=new Uri("EditorTheme.xaml",UriKind.Relative)});
		sourceSummary=new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=ProductVisuals.Muted,Margin=new Thickness(0,0,0,12)};
		// Defaults the title to the file name, without extension, of the first non-audio clip; for
		// example "clips/beach.mp4" gives "beach". Otherwise it falls back to a fixed title.
		projectTitle=new TextBox{Text=document.Project.Clips.FirstOrDefault(clip=>clip.Info.Kind!=MediaKind.Audio) is {} first?Path.GetFileNameWithoutExtension(first.Source):"工程快照",MaxLength=80};
		output=new TextBox{Text=ProductPreferences.Load().OutputFolder};
		pack=new CheckBox{Content="同时导出完整素材工程包（含全部素材，文件较大）",Margin=new Thickness(0,8,0,12)};
		candidates=new UniformGrid{Columns=3};
		preview=new Image{Height=320,Stretch=Stretch.Uniform,Margin=new Thickness(0,8,0,8)};
		progress=new ProgressBar{IsIndeterminate=true,Height=6,Visibility=Visibility.Collapsed,Margin=new Thickness(0,0,0,10)};
		Body.Children.Add(sourceSummary);
		Field(Body,"项目标题",projectTitle);
		Field(Body,"保存位置",output);
		Body.Children.Add(pack);
		Body.Children.Add(progress);
		Body.Children.Add(Text("候选画面"));
		Body.Children.Add(candidates);
		Body.Children.Add(Text("工程图预览"));
		Body.Children.Add(preview);
		AddAction("选择视频",Source);
		AddAction("选择保存位置",OutputFolder);
		AddAction("打开导出位置",OpenFolder);
		all=AddAction("导出全部候选",AllFrames);
		single=AddAction("导出所选画面",SingleFrame,true);
		// Pausing must stay usable while a run has disabled every action, so it is not one of them.
		cancel=Command("暂停",Pause);cancel.IsEnabled=false;
		AddAction("完成",Add);
		// Export needs a prepared session, so both export buttons start disabled; RunAsync's
		// finally and RefreshSource reapply this rule.
		single.IsEnabled=all.IsEnabled=false;
		// The title is drawn into the preview image, so editing it redraws the preview.
		Loaded+=OnLoaded;Closed+=OnClosed;SizeChanged+=Resize;projectTitle.TextChanged+=SettingChanged;
	}

	private Button AddAction(string name,Func<Task> action,bool accent=false)
	{
		// The click handler only starts the run and returns at once; RunAsync reports errors in
		// Message instead of throwing them to the button.
		Button button=Command(name,()=>{Begin(action);return Task.CompletedTask;},accent);
		actions.Add(button);
		return button;
	}

	private void Begin(Func<Task> action)
	{
		// A click during a run is ignored, not queued.
		if(running is not null)return;
		Completion=RunAsync(action);
	}

	private async Task RunAsync(Func<Task> action)
	{
			using CancellationTokenSource cancellation=new();
		try
		{
			running=cancellation;
			foreach(Button item in actions)item.IsEnabled=false;
			projectTitle.IsEnabled=pack.IsEnabled=false;cancel.IsEnabled=true;progress.Visibility=Visibility.Visible;
			await action();
		}
		catch(OperationCanceledException)
		{
			// Cancellation is caught first so it shows its own message rather than the general
			// failure reason.
			Message.Text="处理已取消。原工程保留；未完成导出不会写入完成记录。";
		}
		catch(Exception error)
		{
			Message.Text="这次处理未完成："+StudioUserText.Reason(error);
		}
		finally
		{
			// The loop enables every action, including the export buttons, so the session rule has
			// to be applied after it.
			running=null;foreach(Button item in actions)item.IsEnabled=true;single.IsEnabled=all.IsEnabled=session is not null;
			projectTitle.IsEnabled=pack.IsEnabled=true;cancel.IsEnabled=false;progress.Visibility=Visibility.Collapsed;
		}
	}

	private void RefreshSource()
	{
		sourceSummary.Text=source.Project.Clips.Any()?$"当前工程 · {source.Project.Tracks.Count} 条轨道 · {source.Project.Clips.Count()} 个片段 · {source.Project.Duration:0.##} 秒 · {source.Project.Captions.Cues.Count} 条字幕":"当前时间轴没有素材。可以选择视频，建立一条可继续编辑的视频轨道，再生成工程快照。";
		if(single is not null)single.IsEnabled=all.IsEnabled=session is not null;
	}

	private async Task PrepareAsync()
	{
		session=null;selected=null;candidates.Children.Clear();preview.Source=null;
		// Each preparation writes to a new folder named by a GUID, so images from an earlier
		// preparation are not overwritten.
		string folder=Path.Combine(StudioStorage.Root,"engineering-frames",Guid.NewGuid().ToString("N"));
		using(UiLatestProgress<string> update=new(value=>Message.Text=value))
			session=await EngineeringSnapshot.PrepareAsync(source,folder,update.Report,running.Token);
		foreach(EngineeringFrame frame in session.Frames)
		{StackPanel card=new();
			card.Children.Add(new Image{Source=EngineeringSnapshot.LoadImage(frame.File),Height=92,Stretch=Stretch.Uniform});
			card.Children.Add(new TextBlock{Text=EngineeringSnapshot.Time(frame.Time),Foreground=ProductVisuals.Muted,FontSize=11,HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,8,0,0)});
			RadioButton button=new(){Content=card,GroupName="EngineeringFrames",Style=(Style)Resources["EngineeringFrameButton"],Padding=new Thickness(10),Margin=new Thickness(0,0,10,12),VerticalContentAlignment=VerticalAlignment.Top};
			AutomationProperties.SetName(button,"候选画面 · "+EngineeringSnapshot.Time(frame.Time));
			// Cards share one GroupName, so checking one unchecks the others, and its handler
			// becomes the only place that sets selected.
			button.Checked+=(_,_)=>{selected=frame;RefreshPreview();};candidates.Children.Add(button);
		}
		// Checking the first card fires its Checked handler, which sets selected and the preview
		// without a user click. With zero frames, selected stays null and export throws.
		if(candidates.Children.Count>0)((RadioButton)candidates.Children[0]).IsChecked=true;
		Message.Text=$"已准备 {session.Frames.Count} 张候选画面。选择一张后导出，也可批量导出全部候选。";
	}

	private void RefreshPreview()
	{
		if(session is null||selected is null)return;
		// The preview uses the raw title text, while export trims it.
		preview.Source=EngineeringSnapshot.Draw(session.Document,EngineeringSnapshot.LoadImage(selected.File),selected.Time,projectTitle.Text);
	}

	private async Task ExportAsync(bool multiple)
	{
		// The IOException reaches RunAsync, which shows it as the failure reason.
		if(session is null||selected is null)throw new IOException("请先准备并选择候选画面。");
		using UiLatestProgress<string> update=new(value=>Message.Text=value);
		// A single export wraps the selected frame in a one-element collection, so both modes use
		// the same export call.
		ExportedFolder=await EngineeringSnapshot.ExportAsync(session,multiple?session.Frames:[selected],projectTitle.Text.Trim(),output.Text,pack.IsChecked==true,update.Report,running.Token);
		Message.Text="已导出工程图、可编辑工程与完成记录："+ExportedFolder;
	}

	private async Task Source()
	{
		OpenFileDialog picker=new(){Title="选择用于工程快照的视频",Filter="视频文件|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.m4v;*.ts|所有文件|*.*"};
		// Cancelling the picker leaves the source, the session and the candidates as they were.
		if(picker.ShowDialog(this)!=true)return;
		// Importing replaces the working document, then clears the old session before preparing
		// new candidates within the same run.
		source=await EngineeringSnapshot.ImportVideoAsync(picker.FileName,running.Token);
		projectTitle.Text=Path.GetFileNameWithoutExtension(picker.FileName);
		session=null;selected=null;candidates.Children.Clear();preview.Source=null;RefreshSource();
		await PrepareAsync();
	}

	private Task OutputFolder()
	{
		OpenFolderDialog dialog=new(){Title="选择工程快照保存位置"};
		if(dialog.ShowDialog(this)==true)output.Text=dialog.FolderName;
		return Task.CompletedTask;
	}
	private Task SingleFrame()=>ExportAsync(false);
	private Task AllFrames()=>ExportAsync(true);
	/// <summary>
	/// With no run in progress, running is null and Pause does nothing.
	/// </summary>
	private Task Pause(){running?.Cancel();return Task.CompletedTask;}

	private Task OpenFolder()
	{
		// Before any export, ExportedFolder is empty, so this throws, and RunAsync shows the
		// message.
		if(ExportedFolder.Length==0)throw new IOException("请先导出工程快照。");
		Process.Start(new ProcessStartInfo("explorer.exe"){ArgumentList={ExportedFolder},UseShellExecute=true});
		return Task.CompletedTask;
	}

	private Task Add()
	{
		Close();
		return Task.CompletedTask;
	}
	private void SettingChanged(object _,TextChangedEventArgs _1)=>RefreshPreview();
	/// <summary>
	/// Closing the dialog cancels any run still in progress.
	/// </summary>
	private void OnClosed(object _,EventArgs _1)=>running?.Cancel();
	private void OnLoaded(object _,RoutedEventArgs _1)
	{
		RefreshSource();
		// Preparation starts automatically only when the timeline has a non-audio clip; otherwise
		// the user must choose a video.
		if(source.Project.Clips.Any(clip=>clip.Info.Kind!=MediaKind.Audio))
			Begin(PrepareAsync);
	}
	/// <summary>
	/// Below 850 px of grid width the grid shows 3 columns, and from 850 px it shows 5.
	/// </summary>
	private void Resize(object _,SizeChangedEventArgs _1)=>candidates.Columns=candidates.ActualWidth<850?3:5;
}
