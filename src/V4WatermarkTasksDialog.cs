/*
 * Modal window that lets the user either resume an existing watermark-removal task or start
 * processing the current video. Each task's label combines its local creation time, whether its
 * base fingerprint matches the given one, and whether a result is already stored. The caller reads
 * DialogResult together with SelectedTask: true with a task means resume, true with null means
 * start new, and false means cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VideoWorkbench;

internal sealed class V4WatermarkTasksDialog : Window
{
    /// <summary>
    /// Stays null when the user chooses to process the current video or cancels.
    /// </summary>
    internal V4WatermarkTask SelectedTask { get; private set; }

    internal V4WatermarkTasksDialog(IReadOnlyList<V4WatermarkTask> tasks, string fingerprint)
    {
        Title = "去水印任务";
        Width = 720;
        Height = 360;
        MinWidth = 620;
        MinHeight = 340;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        UseLayoutRounding = true;
        Background = ProductVisuals.Brush("#EFF2FB");
        Foreground = ProductVisuals.Brush("#34425F");
        FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI");
        FontSize = 13;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("EditorTheme.xaml", UriKind.Relative) });
        var root = new DockPanel { Margin = new Thickness(24) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        var choices = tasks.Select(task => new Choice(task, task.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + " · " + (task.BaseFingerprint == fingerprint ? "当前编辑版本" : "其他编辑版本") + (task.Result is null ? " · 可恢复任务" : " · 结果已保存"))).ToArray();
        // With an empty task list nothing is selected, so the resume button leaves the dialog
        // open.
        var list = new ComboBox { ItemsSource = choices, DisplayMemberPath = nameof(Choice.Display), SelectedIndex = 0, MinHeight = 42, Margin = new Thickness(0, 14, 0, 12) };
        // Buttons are appended in call order, so the right-aligned row reads cancel, resume, then
        // the primary action.
        Button Add(string text, Action action)
        {
            var button = new Button { Content = text, MinHeight = 40, Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(8, 0, 0, 0) };
            button.Click += (_, _) => action();
            actions.Children.Add(button);
            return button;
        }
        Add("取消", () => DialogResult = false);
        // Closes the dialog only when an item is selected; otherwise the click does nothing.
        Add("恢复所选任务", () => { if (list.SelectedItem is Choice choice) { SelectedTask = choice.Task; DialogResult = true; } });
        var primary = Add("处理当前视频", () => { SelectedTask = null; DialogResult = true; });
        primary.Background = ProductVisuals.Brush("#626AC4");
        primary.Foreground = ProductVisuals.Brush("#FFFFFF");
        // The action row is docked to the bottom before main is added, so main, as the last child,
        // fills the remaining space.
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        var main = new StackPanel();
        main.Children.Add(new TextBlock { Text = "继续已有处理，或处理当前视频", FontSize = 23, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
        main.Children.Add(new TextBlock { Text = "恢复会沿用原报价、提交记录和下载结果。不同编辑版本的结果会保留在各自任务中，不会直接覆盖当前内容。", TextWrapping = TextWrapping.Wrap, LineHeight = 22 });
        main.Children.Add(list);
        main.Children.Add(new TextBlock { Text = "新处理仍需重新获取报价，并在确认费用后才提交。", Foreground = ProductVisuals.Brush("#7A86A3") });
        root.Children.Add(main);
        Content = root;
        // Chrome is applied on SourceInitialized, when the window's native handle first exists.
        SourceInitialized += (_, _) => EditorWindowChrome.Apply(this);
    }

    /// <summary>
    /// Pairs a task with the label shown in the combo box through DisplayMemberPath.
    /// </summary>
    private sealed record Choice(V4WatermarkTask Task, string Display);
}
