/*
 * Builds shared frozen brushes, navigation rows that put a stroked icon beside a label, and
 * 64-unit tile images. Navigation and Icon each turn a key string into WPF path data through a
 * switch, and any key not listed falls to a default path. Navigation's icon takes its stroke
 * colour from the enclosing button through a binding. Icon paints white strokes on a gradient tile
 * and bakes the result into a frozen DrawingImage. Freezing makes each brush and drawing
 * immutable, so one instance can be shared and used from other threads.
 */
using System.CodeDom.Compiler;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using WinForms = System.Windows.Forms;
using Path = System.Windows.Shapes.Path;

namespace VideoWorkbench;

internal static class ProductVisuals
{
    /// <summary>
    /// The palette is created once, when the type is first used, and each brush goes through Brush,
    /// so every consumer shares the same frozen instance.
    /// </summary>
    internal static readonly System.Windows.Media.Brush Background = Brush("#E9ECF5");
    internal static readonly System.Windows.Media.Brush Text = Brush("#343B54");
    internal static readonly System.Windows.Media.Brush Muted = Brush("#6C7690");
    internal static readonly System.Windows.Media.Brush Accent = Brush("#626AC4");
    /// <summary>The white surface of input controls, as EditorSurface in EditorTheme.xaml.</summary>
    internal static readonly System.Windows.Media.Brush Control = Brush("#FFFFFF");
    /// <summary>
    /// ColorConverter parses the text, so "#E9ECF5" becomes an opaque RGB colour. The brush is
    /// frozen before it is returned, so callers cannot change its colour later.
    /// </summary>
    internal static SolidColorBrush Brush(string color) { var b = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color)); b.Freeze(); return b; }

    /// <summary>
    /// Returns a horizontal row with a 17-unit icon and the title text. Any kind not listed, null
    /// included, matches the discard arm and gets the fallback path.
    /// </summary>
    internal static FrameworkElement Navigation(string title, string kind)
    {
        // These paths use coordinates from about 2 to 22 on a 24-unit grid. Stretch.Uniform later
        // scales them to 17 units, so only their proportions matter here.
        string d = kind switch
        {
            "creation" => "M3,4 L21,4 L21,20 L3,20 Z M3,9 L21,9 M8,4 L11,9 M15,4 L18,9 M10,12 L10,17 L15,14.5 Z",
            "tools" => "M3,3 L10,3 L10,10 L3,10 Z M14,3 L21,3 L21,10 L14,10 Z M3,14 L10,14 L10,21 L3,21 Z M14,14 L21,14 L21,21 L14,21 Z",
            "edit" => "M4,5 L13,5 M4,5 L4,20 L19,20 L19,12 M10,14 L11,10 L18,3 L21,6 L14,13 L10,14 Z",
            "tasks" => "M5,3 L19,3 L19,21 L5,21 Z M9,8 L15,8 M9,12 L15,12 M9,16 L13,16",
            "settings" => "M10,3 L14,3 L15,6 L18,7 L21,10 L19,13 L19,17 L16,19 L13,18 L10,21 L7,19 L7,16 L4,14 L3,10 L6,8 L7,5 Z M8,12 A4,4 0 1 0 16,12 A4,4 0 1 0 8,12",
            "help" => "M2,12 A10,10 0 1 0 22,12 A10,10 0 1 0 2,12 M9,8 C9,4 17,5 15,10 C14,12 12,11 12,14 M12,17 L12,17.2",
            "update" => "M20,8 A9,9 0 0 0 4,6 M4,2 L4,7 L9,7 M4,16 A9,9 0 0 0 20,18 M15,17 L20,17 L20,22",
            "back" => "M20,12 L4,12 M10,5 L3,12 L10,19",
            _ => "M8,7 A4,4 0 1 0 16,7 A4,4 0 1 0 8,7 M4,21 L4,19 C4,12 20,12 20,19 L20,21"
        };
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The path sets no Fill, so closed Z shapes render as outlines. Round caps are what make a
        // near-zero segment visible; for example, "M12,17 L12,17.2" in the help icon shows as a
        // dot only because of them.
        var icon = new Path { Data = System.Windows.Media.Geometry.Parse(d), Width = 17, Height = 17, Stretch = Stretch.Uniform, StrokeThickness = 1.6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) };
        // Stroke follows the Foreground of the nearest ButtonBase ancestor (AncestorLevel 1), so
        // the icon recolours whenever that button's Foreground changes. If the row sits outside
        // any button, the binding finds no source, Stroke stays unset and the icon draws nothing.
        icon.SetBinding(Path.StrokeProperty, new System.Windows.Data.Binding("Foreground") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(System.Windows.Controls.Primitives.ButtonBase), 1) });
        row.Children.Add(icon);
        row.Children.Add(new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    /// <summary>
    /// Maps a key to a 64x64 tile image. A and B are the gradient's start and end colours, and D is
    /// the white glyph path on the 64-unit grid. Unknown keys get a grey fallback tile. Every call
    /// parses the path and draws from scratch; nothing is cached.
    /// </summary>
    internal static System.Windows.Media.ImageSource Icon(string entry)
    {
        (string A, string B, string D) = entry switch
        {
            "add" => ("#B2B9DF", "#8A96C4", "M32,18 L32,46 M18,32 L46,32"),
            "watermarkremove" => ("#959FE0", "#6470BF", "M17,21 L46,21 L46,45 L17,45 Z M22,37 L29,30 L35,36 M40,24 L48,32 L40,40 L32,32 Z M37,44 L49,44 M47,14 L47,20 M44,17 L50,17"),
            "character" => ("#98A2E5", "#6875BE", "M26,18 A7,7 0 1 0 26,32 A7,7 0 1 0 26,18 M14,48 C14,33 37,33 37,48 M39,19 L50,19 M45,14 L50,19 L45,24 M42,31 A5,5 0 1 0 42,41 M41,43 Q51,42 51,49"),
            "transcode" => ("#91A4DB", "#6176B9", "M17,25 L43,25 M37,19 L43,25 L37,31 M47,39 L21,39 M27,33 L21,39 L27,45"),
            "dramamix" => ("#929ADB", "#626AC4", "M18,21 L46,21 L46,45 L18,45 Z M18,27 L46,27 M24,21 L28,27 M34,21 L38,27 M28,32 L28,41 L37,36.5 Z"),
            "drama" => ("#A590E3", "#7757BF", "M19,20 L45,20 L45,42 L19,42 Z M24,26 L35,26 M24,32 L33,32 M35,36 L42,36 M29,45 L36,45 M32,15 L32,20 M44,44 L51,44 M47.5,40.5 L47.5,47.5"),
            "editor" => ("#8E9BDA", "#6275BD", "M16,20 L48,20 L48,44 L16,44 Z M16,28 L48,28 M24,32 L32,32 L32,36 L24,36 Z M20,39 L35,39 M39,16 L39,49 M35,16 L43,16 L39,21 Z"),
            "smartmix" => ("#A590F0", "#7961CD", "M20,24 L39,24 L39,43 L20,43 Z M25,19 L44,19 L44,38 M26,29 L26,38 L34,33.5 Z M46,40 L46,49 M41.5,44.5 L50.5,44.5"),
            "effects" => ("#EEAE68", "#D78034", "M21,45 L39,27 M25,41 L29,45 M20,18 L20,27 M15.5,22.5 L24.5,22.5 M42,16 L42,25 M37.5,20.5 L46.5,20.5 M44,38 L44,48 M39,43 L49,43"),
            "videomix" => ("#6EA8F4", "#477DD8", "M17,22 L47,22 L47,43 L17,43 Z M17,28 L47,28 M24,22 L24,28 M33,22 L33,28 M42,22 L42,28 M28,32 L28,39 L36,35.5 Z"),
            "categorymix" => ("#68C6D4", "#3297AB", "M17,20 L27,20 L27,30 L17,30 Z M36,20 L46,20 L46,30 L36,30 Z M17,38 L27,38 L27,48 L17,48 Z M36,38 L46,38 L46,48 L36,48 Z M27,25 L36,25 M22,30 L22,38 M41,30 L41,38"),
            "textrewrite" => ("#E898B6", "#C9658C", "M20,18 L39,18 L44,23 L44,45 L20,45 Z M27,26 L37,26 M27,32 L34,32 M31,42 L45,28 L49,32 L35,46 L30,47 Z"),
            "contentextract" => ("#91B986", "#658D5C", "M19,18 L43,18 L43,46 L19,46 Z M26,25 L36,25 M26,31 L34,31 M26,37 L32,37 M41,35 L41,48 M35,41.5 L47,41.5"),
            "soundpack" => ("#9573DE", "#674BB3", "M27,17 C27,11 37,11 37,17 L37,32 C37,38 27,38 27,32 Z M20,29 L20,34 C20,48 44,48 44,34 L44,29 M32,44 L32,51 M25,51 L39,51 M49,21 L49,39 M54,27 L54,33"),
            "snapshot" => ("#8B95D6", "#626AC4", "M17,21 L27,21 L31,16 L42,16 L46,21 L49,21 L49,46 L17,46 Z M27,33 A8,8 0 1 0 43,33 A8,8 0 1 0 27,33 M21,51 L49,51 M21,55 L36,55"),
            "materialpick" => ("#87B5C3", "#56859D", "M17,20 L39,20 L39,41 L17,41 Z M26,29 L47,29 L47,49 L26,49 Z M32,39 L37,44 L45,34"),
            "keyframe" => ("#A1AAE2", "#6775BD", "M17,18 L47,18 L47,45 L17,45 Z M24,37 L29,27 L37,35 L43,26 M23,51 L41,51"),
            "angle" => ("#A1AAE2", "#6775BD", "M17,28 L40,28 L40,44 L17,44 Z M40,32 L49,27 L49,46 L40,41 M21,21 C25,12 40,12 44,20 M40,15 L45,20 L40,24"),
            "bridge" => ("#A1AAE2", "#6775BD", "M13,20 L25,20 L25,44 L13,44 Z M39,20 L51,20 L51,44 L39,44 Z M28,32 L36,32 M32,27 L37,32 L32,37 M22,51 L43,51"),
            "assetremake" => ("#A1AAE2", "#6775BD", "M19,22 L32,15 L45,22 L45,43 L32,50 L19,43 Z M19,22 L32,30 L45,22 M32,30 L32,50"),
            "diagram" => ("#A1AAE2", "#6775BD", "M16,18 L29,18 L29,29 L16,29 Z M35,35 L49,35 L49,47 L35,47 Z M22,29 L22,41 L35,41 M35,21 L48,21 M43,16 L48,21 L43,26"),
            "repaint" => ("#B7A0DE", "#8465B9", "M17,17 L47,17 L47,47 L17,47 Z M25,39 L29,28 L44,15 L51,22 L36,36 L25,39 Z M19,53 L45,53"),
            "broll" => ("#A08CDC", "#7560BC", "M14,18 L50,18 L50,46 L14,46 Z M21,25 L31,25 L31,37 L21,37 Z M36,25 L45,25 M36,32 L45,32 M23,51 L42,51"),
            "reuseavoid" => ("#96A3DE", "#6270BC", "M15,18 L41,18 L41,43 L15,43 Z M23,26 L49,26 L49,51 L23,51 Z M29,45 L45,29 M34,54 L49,54"),
            "shotflow" => ("#8CA8DE", "#5875BE", "M15,22 L27,22 L27,43 L15,43 Z M36,22 L48,22 L48,43 L36,43 Z M24,51 L42,51 M36,46 L42,51 L36,56 M31,18 L31,46"),
            _ => ("#8C9CAF", "#64768D", "M21,22 L43,22 L43,44 L21,44 Z M26,29 L38,29 M26,36 L35,36")
        };
        // Disposing the context at the end of the using block commits what was drawn into the
        // group. That is why Freeze has to come after the block and not inside it.
        var drawing = new DrawingGroup();
        using (var context = drawing.Open())
        {
            // This transparent square pins the drawing's bounds to the full 0..64 tile. Without it
            // the image would size to the painted content, which spans about 5..59 across and
            // 4..59 down, and the tile would shift and scale inside its slot.
            context.DrawRectangle(System.Windows.Media.Brushes.Transparent, null, new Rect(0, 0, 64, 64));
            // The soft shadow is drawn at alpha 20 of 255 (about 8%). It sits at (7,9) with size
            // 50, so its bottom edge is at 59 while the tile above ends at 58. That leaves a
            // 1-unit sliver visible under the tile, and on the right it stays hidden inside.
            context.DrawRoundedRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(20, 35, 57, 84)), null, new Rect(7, 9, 50, 50), 15, 15);
            // The gradient runs from A at relative (0,0) to B at (0.8,1), so the colour shifts
            // mostly downward with a slight diagonal. The tile has a corner radius of 16.
            context.DrawRoundedRectangle(new System.Windows.Media.LinearGradientBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(A), (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(B), new Point(0, 0), new Point(0.8, 1)), null, new Rect(5, 4, 54, 54), 16, 16);
            // Draws a 1-unit highlight ring in white at alpha 72 (about 28%). It is inset 1 unit
            // inside the 54-unit tile and uses radius 15 so it follows the tile's corners.
            context.DrawRoundedRectangle(null, new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(72, 255, 255, 255)), 1), new Rect(6, 5, 52, 52), 15, 15);
            // The glyph is only stroked, with a 1.8-unit round pen. Crossing segments such as
            // "M44,17 L50,17" therefore read as small plus marks, and closed shapes stay hollow.
            context.DrawGeometry(null, new System.Windows.Media.Pen(System.Windows.Media.Brushes.White, 1.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, System.Windows.Media.Geometry.Parse(D));
        }
        // Once frozen, the returned image can be shared across elements and used off the thread
        // that created it.
        drawing.Freeze();
        return new DrawingImage(drawing);
    }
}
