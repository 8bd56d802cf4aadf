using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace VideoWorkbench;

/// <summary>
/// The smart assistant's round face, drawn in the product accent so it scales to any button size.
/// </summary>
internal static class AssistantAvatar
{
    internal static UIElement Create(double size)
    {
        var face = new Canvas { Width = 24, Height = 24 };
        face.Children.Add(new Ellipse { Width = 24, Height = 24, Fill = ProductVisuals.Accent });
        face.Children.Add(new Path
        {
            Data = Geometry.Parse("M8.5,9.5 L8.5,11.5 M15.5,9.5 L15.5,11.5 M8,15 Q12,18.5 16,15"),
            Stroke = Brushes.White, StrokeThickness = 1.8,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
        });
        return new Viewbox { Width = size, Height = size, Child = face, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center };
    }
}
