/*
 * Draws the recorded inspection regions as translucent outlined rectangles over the displayed
 * comparison image, so the saved picture stays unchanged and only the view shows where local
 * checks were made.
 */
using System; using System.Collections.Generic; using System.Windows; 
using System.Windows.Controls; using System.Windows.Media;
namespace VideoWorkbench;
/// <summary>结果图上覆盖的真实检查范围。不会改动保存的图片，只是提示局部比较的空间位置。</summary>
sealed class ComparisonResultPicture:Image
{
    IReadOnlyList<MediaComparisonRect> regions=Array.Empty<MediaComparisonRect>();
    internal IReadOnlyList<MediaComparisonRect> Regions
    {
        get=>regions;
        // Assigning a new list forces a redraw so the overlay always follows the current result.
        set{regions=value;InvalidateVisual();}
    }
    protected override void OnRender(DrawingContext context)
    {
        base.OnRender(context);
        if(Source is null||Source.Width<=0||Source.Height<=0||regions.Count==0)return;
        // Regions are stored as fractions of the image, so they are mapped into the fitted,
        // centered image box: an 800x400 source in a 400x300 control gives scale 0.5, a 400x200
        // box at top 50, and X 0.25 lands at 100.
        double scale=Math.Min(RenderSize.Width/Source.Width,RenderSize.Height/Source.Height);
        double width=Source.Width*scale,height=Source.Height*scale;
        double left=(RenderSize.Width-width)/2,top=(RenderSize.Height-height)/2;
        var brush=new SolidColorBrush(Color.FromArgb(14,61,220,200));brush.Freeze();
        var pen=new Pen(new SolidColorBrush(Color.FromRgb(80,223,202)),1.2);pen.Freeze();
        foreach(var item in regions)
            context.DrawRectangle(brush,pen,new Rect(left+item.X*width,top+item.Y*height,item.Width*width,item.Height*height));
    }
}
