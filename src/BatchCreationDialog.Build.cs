/*
 * Builds the batch dialog's body from top to bottom: the batch record picker, the recipe options,
 * the voice, ratio, packaging and output fields, the video list grid and the command row. It then
 * hooks the refresh timer and the window events, and calls Bind last.
 */
namespace VideoWorkbench;

using System.Windows;
using System.Windows.Controls;

sealed partial class BatchCreationDialog
{
 readonly string? saved;

 /// <summary>
 /// saved is a 批量制作.json to reopen (from the task centre); without it a new batch starts.
 /// </summary>
 internal BatchCreationDialog(string? saved=null):base("批量制作","一次添加1至100个视频（每个1秒至10分钟），统一选择字幕、配音、改写、封面与转码，逐个制作并保存成品。开始后方案保留，暂停后可继续，未完成的视频可单独重试。")
 {
  // The job starts empty even when saved is given; saved is only stored here.
  this.saved=saved;job=new BatchCreationJob();Width=1100;Height=820;MinWidth=720;
  Button Link(string text,RoutedEventHandler click){var button=new Button{Content=text,Margin=new Thickness(0,4,8,4),Padding=new Thickness(12,6,12,6)};button.Click+=click;return button;}
  var records=new WrapPanel{Margin=new Thickness(0,0,0,10)};records.Children.Add(history);records.Children.Add(Link("打开记录",Load));records.Children.Add(Link("新建批次",New));
  Field(Body,"批量记录",history);Body.Children.Add(records);
  voice.ItemsSource=MultiRoleProduction.Voices();voice.SelectedIndex=0;
  // SelectedItem is matched against the items in CanvasRatios.Values, so nothing is selected
  // unless "source" is among them.
  ratio.ItemsSource=CanvasRatios.Values;ratio.SelectedItem="source";
  var recipe=new WrapPanel{Margin=new Thickness(0,4,0,10)};foreach(var box in new[]{captions,dubbing,rewrite,cover,transcode}){box.Margin=new Thickness(0,0,18,0);recipe.Children.Add(box);}
  Body.Children.Add(Text("制作方案"));Body.Children.Add(recipe);
  Field(Body,"配音声音",voice);Field(Body,"画面比例",ratio);Field(Body,"包装模板",packaging);
  // Shows the new job's default output folder.
  output.Text=job.OutputFolder;Field(Body,"保存位置",output);Body.Children.Add(Link("选择保存位置",ChooseOutput));
  var items=new WrapPanel{Margin=new Thickness(0,10,0,0)};items.Children.Add(Link("添加视频",Choose));items.Children.Add(Link("移除所选",Remove));Body.Children.Add(items);
  grid.AutoGenerateColumns=false;grid.CanUserAddRows=false;grid.CanUserDeleteRows=false;grid.Height=300;grid.Margin=new Thickness(0,8,0,12);
  Column(grid,"标题",nameof(BatchCreationItem.Title),false,2);Column(grid,"视频",nameof(BatchCreationItem.Name),true,2);Column(grid,"状态",nameof(BatchCreationItem.State));Column(grid,"步骤",nameof(BatchCreationItem.Stage),true,2);Column(grid,"说明",nameof(BatchCreationItem.Error),true,3);
  Body.Children.Add(grid);
  Command("保存方案",Save);Command("暂停",Pause);Command("重试所选",Retry);Command("打开成品",Play);
  // The async lambda awaits Run, so an exception from Run surfaces on the UI dispatcher.
  start.Content="开始制作";start.Margin=new Thickness(8,8,0,0);start.Padding=new Thickness(14,10,14,10);start.MinHeight=40;start.Click+=async(_,_)=>await Run();Commands.Children.Add(start);
  refresh.Tick+=DataChanged;Loaded+=View;base.Closing+=Closing;base.Closed+=Closed;
  // Bind runs last, once every control above exists and is set up.
  Bind();
 }
}
