/*
 * Shows a modal window for editing one composition clip: its volume, and for clips that are not
 * audio, its scale, position and opacity. The constructor adds one captioned slider row per
 * setting to a shared stack panel, so rows appear in call order, with the buttons added last.
 * Applying copies the clip with the slider values divided by 100 into Result and closes with a
 * true dialog result. Cancelling leaves Result unset.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using Button = System.Windows.Controls.Button;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace VideoWorkbench;

internal sealed class CompositionClipDialog : Window
{
    private StackPanel root;

    internal CompositionClip Result { get; private set; }

    internal CompositionClipDialog(CompositionClip clip)
    {
        // Audio clips get a shorter window because they show only the volume row.
        Title = "片段设置"; Width = 420; Height = clip.Info.Kind == MediaKind.Audio ? 235 : 465; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false; Background = Brush("#1D1D1D"); Foreground = Brush("#E6E8EE"); FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI");
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("EditorTheme.xaml", UriKind.Relative) });
        root = new StackPanel { Margin = new Thickness(24) };
        root.Children.Add(new TextBlock { Text = "片段设置", FontSize = 20, Margin = new Thickness(0,0,0,16) });
        var volume = Row("音量", clip.Volume*100, 0, 200, "%");
        // These stay null for audio clips, and the apply handler then keeps the clip's own values.
        Slider? x=null,y=null,opacity=null,scale=null;
        if (clip.Info.Kind != MediaKind.Audio) { scale = Row("画面大小", (clip.Frame?.Scale ?? 1)*100, 10, 300, "%"); x = Row("横向位置", clip.X*100, -100, 100, "%"); y = Row("纵向位置", clip.Y*100, -100, 100, "%"); opacity = Row("不透明度", clip.Opacity*100, 0, 100, "%"); }
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0,8,0,0) };
        var cancel = new Button { Content = "取消", IsCancel = true, Margin = new Thickness(0,0,8,0) }; var ok = new Button { Content = "应用", IsDefault = true };
        // Sliders work in percent, so a slider at 150 stores 1.5. A clip with no frame adjustment
        // gets a default one in which only Scale is changed.
        ok.Click += (_,_) => { Result = clip with { Volume = volume.Value/100, X = x is null ? clip.X : x.Value/100, Y = y is null ? clip.Y : y.Value/100, Opacity = opacity is null ? clip.Opacity : opacity.Value/100, Frame = scale is null ? clip.Frame : (clip.Frame ?? new FrameAdjustment(1, false, 0, 0, 0, 0, 0)) with { Scale = scale.Value/100 } }; DialogResult = true; };
        buttons.Children.Add(cancel); buttons.Children.Add(ok); root.Children.Add(buttons); Content = root;
        SourceInitialized += (_, _) => EditorWindowChrome.Apply(this);
    }

    /// <summary>
    /// Appends the caption and slider to root, so root must already be created before any call.
    /// </summary>
    private Slider Row(string label, double value, double minimum, double maximum, string suffix)
    {
        var caption = new TextBlock { Margin = new Thickness(0,5,0,6) };
        var slider = new Slider { Minimum = minimum, Maximum = maximum, Value = value, IsMoveToPointEnabled = true, TickFrequency = 1, IsSnapToTickEnabled = true, Margin = new Thickness(0,0,0,9) };
        // Shows the value with no decimals, e.g. the label, two spaces, then 150%.
        void Update() => caption.Text = label + "  " + slider.Value.ToString("0") + suffix;
        slider.ValueChanged += (_, _) => Update(); Update(); root.Children.Add(caption); root.Children.Add(slider); return slider;
    }
    private static System.Windows.Media.Brush Brush(string color) => new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(color));
}
