/*
 * Holds fixed brand text and pack URIs for the embedded logo and icon, and builds a square WPF
 * image control showing that logo at a requested size.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using WpfImage = System.Windows.Controls.Image;
using WpfStretch = System.Windows.Media.Stretch;

namespace VideoWorkbench;

/// <summary>应用品牌资源。</summary>
internal static class Brand
{
    internal const string Name = "evralix V5";
    internal const string Descriptor = "让每一段，都焕然一新";
    internal const string FullName = "evralix V5";

    /// <summary>双行 slogan（工程内部保持 ASCII 换行符）。</summary>
    internal const string Tagline = "整理素材\n讲好故事";

    /// <summary>
    /// The "application:,,," pack authority resolves these paths against resources compiled into
    /// the application itself, not against files on disk.
    /// </summary>
    internal static readonly Uri LogoUri = new("pack://application:,,,/Assets/mashang-indigo.png", UriKind.Absolute);
    internal static readonly Uri IconUri = new("pack://application:,,,/Assets/mashang-indigo.ico", UriKind.Absolute);

    /// <summary>创建 Logo 控件；size 为边长（像素）。</summary>
    internal static WpfImage CreateLogo(double size)
    {
        // Uniform stretch keeps the logo's aspect ratio inside the size-by-size box, so a
        // non-square image leaves empty space instead of distorting.
        var img = new WpfImage
        {
            Source              = new BitmapImage(LogoUri),
            Width               = size,
            Height              = size,
            Stretch             = WpfStretch.Uniform,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };
        // Snapping edges to device pixels keeps small logo renderings from blurring across pixel
        // boundaries.
        img.SnapsToDevicePixels = true;
        return img;
    }
}
