/*
 * Fits a frame adjustment to a canvas aspect by resetting its scale and, in fill mode, trimming
 * its crop margins evenly on both sides of one axis.
 */
namespace VideoWorkbench;

internal static class CanvasFit
{
 /// <summary>Preserves the displayed image's source aspect for a new timeline
 /// ratio by keeping its visible center and cropping or padding the excess.</summary>
 internal static FrameAdjustment Apply(FrameAdjustment frame,double originalAspect,
  double canvasAspect,bool fill)
 {
  frame.Validate();
  if(!double.IsFinite(originalAspect)||originalAspect<=0||
   !double.IsFinite(canvasAspect)||canvasAspect<=0) throw new ArgumentException("画幅比例无效。");
  var result=frame with{Scale=1};
  if(!fill) return result;
  double displayed=frame.Aspect(originalAspect);
  bool turned=frame.Rotation is 90 or 270;
  if(displayed>canvasAspect)
  {
   // With a displayed aspect of 16/9 on a square canvas, crop is 0.4375, so each side gives up
   // 0.21875 of the remaining width. On a 90° or 270° rotation, the source's top and bottom are
   // trimmed instead.
   double crop=1-canvasAspect/displayed;
   if(turned)
   {
    double delta=(1-frame.Top-frame.Bottom)*crop/2;
    result=result with{Top=frame.Top+delta,Bottom=frame.Bottom+delta};
   }
   else
   {
    double delta=(1-frame.Left-frame.Right)*crop/2;
    result=result with{Left=frame.Left+delta,Right=frame.Right+delta};
   }
  }
  else
  {
   // Here the image is narrower than the canvas, so the other axis is trimmed, keeping only a
   // displayed/canvasAspect fraction of it.
   double pad=1-displayed/canvasAspect;
   if(turned)
   {
    double delta=(1-frame.Left-frame.Right)*pad/2;
    result=result with{Left=frame.Left+delta,Right=frame.Right+delta};
   }
   else
   {
    double delta=(1-frame.Top-frame.Bottom)*pad/2;
    result=result with{Top=frame.Top+delta,Bottom=frame.Bottom+delta};
   }
  }
  result.Validate();return result;
 }
}
