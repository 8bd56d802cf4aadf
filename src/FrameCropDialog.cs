using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VideoWorkbench;

/// <summary>
/// Crops the edges of the selected clip. Each side is a share of the source picture (0–45%);
/// scale, mirror and rotation of the frame are kept. The frame on the thumbnail shows what stays.
/// </summary>
internal sealed class FrameCropDialog : StudioDialog
{
    private readonly FrameAdjustment original;
    private readonly double aspect;
    private readonly Grid picture;
    private readonly Border kept = new() { BorderBrush = DubbingDialog.Paint("#42D7CE"), BorderThickness = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
    private readonly Slider[] sides;

    internal FrameAdjustment? Result { get; private set; }

    internal FrameCropDialog(FrameAdjustment frame, double displayAspect, ImageSource? thumbnail)
        : base("画面裁剪", "裁掉画面四周的边缘，保留中间部分。裁剪只影响成品画面，原素材不会被修改，可撤销。")
    {
        original = frame;
        aspect = double.IsFinite(displayAspect) && displayAspect > 0 ? displayAspect : 16d / 9;
        double width = aspect >= 1 ? 420 : 420 * aspect;
        picture = new Grid { Width = width, Height = width / aspect, HorizontalAlignment = HorizontalAlignment.Left, Background = Brushes.Black, Margin = new Thickness(0, 0, 0, 12) };
        if (thumbnail is not null) picture.Children.Add(new Image { Source = thumbnail, Stretch = Stretch.Fill });
        picture.Children.Add(kept);
        Body.Children.Add(picture);
        var names = new[] { "左侧", "上方", "右侧", "下方" };
        var values = new[] { frame.Left, frame.Top, frame.Right, frame.Bottom };
        sides = names.Select((name, i) =>
        {
            Slider slider = new() { Minimum = 0, Maximum = 45, Value = Math.Clamp(values[i] * 100, 0, 45), TickFrequency = 1, IsSnapToTickEnabled = true };
            Body.Children.Add(Text(name + "裁掉（%）"));
            Body.Children.Add(slider);
            slider.ValueChanged += (_, _) => Update();
            return slider;
        }).ToArray();
        Command("取消", () => { DialogResult = false; return Task.CompletedTask; });
        Command("应用裁剪", () =>
        {
            var result = Read();
            result.Validate();
            Result = result;
            DialogResult = true;
            return Task.CompletedTask;
        }, true);
        Update();
    }

    private FrameAdjustment Read() => original with { Left = sides[0].Value / 100, Top = sides[1].Value / 100, Right = sides[2].Value / 100, Bottom = sides[3].Value / 100 };

    private void Update()
    {
        if (sides is null) return;
        var frame = Read();
        kept.Margin = new Thickness(frame.Left * picture.Width, frame.Top * picture.Height, 0, 0);
        kept.Width = Math.Max(0, picture.Width * (1 - frame.Left - frame.Right));
        kept.Height = Math.Max(0, picture.Height * (1 - frame.Top - frame.Bottom));
        Message.Text = $"裁剪后画面宽高比约 {frame.Aspect(aspect):0.##} : 1";
    }
}
