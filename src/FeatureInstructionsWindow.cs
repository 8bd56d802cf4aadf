/*
 * Hosts a FeatureEntryGuideView in a resizable dialog that opens centred on its owner and uses the
 * editor theme. The editor chrome is applied once the window handle exists. The view's first
 * action only closes this dialog, and its video action is passed in by the caller. The third
 * action does nothing and finishes at once.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VideoWorkbench;

/// <summary>
/// Presents the how-it-works and video guidance without running the actual workflow.
/// </summary>
internal sealed class FeatureInstructionsWindow : Window
{
    internal FeatureInstructionsWindow(EntryGuide guide, Func<Task> showVideo)
    {
        Title = guide.Title + " · 操作说明";
        Width = 1000;
        Height = 760;
        MinWidth = 720;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Microsoft YaHei UI");
        FontSize = 13;
        Background = ProductVisuals.Background;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("EditorTheme.xaml", UriKind.Relative) });
        var view = new FeatureEntryGuideView(guide, () => { Close(); return Task.CompletedTask; }, showVideo, () => Task.CompletedTask, "关闭说明", false, null, true);
        Content = new Border { Child = view, Padding = new Thickness(12), Background = Brushes.White };
        // Waits for Loaded so that the view is in the visual tree before section 1 is selected.
        Loaded += (_, _) => view.SetSection(1);
        SourceInitialized += (_, _) => EditorWindowChrome.Apply(this);
    }
}
