/*
 * Zooms the timeline with Ctrl and the mouse wheel, keeping the time under the pointer in place,
 * and fits long timelines to the viewport. It also lays out the preview frame with crop, mirror,
 * rotation and scale, and lets the user resize it proportionally by dragging corner handles. Those
 * handles are built by UpdateFrameVisual, and their drag events run BeginResizeFrame,
 * ResizeFrameDelta and EndResizeFrame in that order. All three share the resize fields and the
 * resizingFrame flag. While a drag is active, UpdateFrameVisual moves the existing handles instead
 * of rebuilding them. The file also builds and edits the custom cards on the home screen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VideoWorkbench;

public sealed partial class MainWindow : Window
{
    internal bool AllowExit { get; private set; }
    internal event Action? LoggedOut;
    private static Brush ColorBrush(string color) => ProductPalette.Paint(color);
    /// <summary>
    /// Leaves out tools whose display name matches a built-in home card or the two extra names, and
    /// keeps only the first tool for each display name.
    /// </summary>
    private IEnumerable<KeyValuePair<string, GuidedTool>> CustomHomeTools() { var defaults = ProductHomeSpecs.Select(spec => spec.Name).Concat(["重新转码", "使用帮助"]).ToHashSet(StringComparer.Ordinal); return guidedTools.Where(pair => !defaults.Contains(FeatureNames.Display(pair.Key))).DistinctBy(pair => FeatureNames.Display(pair.Key)); }
    /// <summary>
    /// Saved keys are shown, in saved order, only if they still match a custom tool, so keys for
    /// tools that no longer exist are dropped.
    /// </summary>
    private IEnumerable<WorkflowToolSpec> DisplayedHomeSpecs => ProductHomeSpecs.Concat(HomeCardPreferences.Load().Tools.Where(key => CustomHomeTools().Any(pair => pair.Key == key)).Select(key => new WorkflowToolSpec("tool:" + key, FeatureNames.Display(key), [ProductToolCategory(FeatureNames.Display(key)), "我的快捷工具"], "直接打开" + FeatureNames.Display(key) + "，接续当前工程进行处理。", "打开工具  →")));
    /// <summary>
    /// If the picker is cancelled, the stored preferences stay unchanged; the home screen is
    /// rebuilt only after the save finishes.
    /// </summary>
    private async Task EditHomeCardsAsync() { var preferences = HomeCardPreferences.Load(); var picker = new HomeCardPicker(CustomHomeTools().Select(pair => (pair.Key, FeatureNames.Display(pair.Key), pair.Value.Original.Tag as ImageSource)), preferences.Tools) { Owner = this }; if (picker.ShowDialog() != true) return; preferences.Tools = picker.Selected; await preferences.SaveAsync(); RebuildProductHome(); }
    /// <summary>
    /// Does nothing until the home panel exists; it swaps in a freshly built panel and clears the
    /// card list so old cards are not kept.
    /// </summary>
    private void RebuildProductHome() { if (productHost is null || productHome is null) return; productHost.Children.Remove(productHome); productCards.Clear(); productHome = BuildProductHome(); productHost.Children.Add(productHome); ShowProductHome(); }
    /// <summary>
    /// Returns false when the wheel event should scroll normally; it returns true whenever it
    /// handles zooming, even if the clamped zoom does not change.
    /// </summary>
    private bool TryZoomTimeline(int delta, ModifierKeys modifiers, double pointerX)
    {
        if (!modifiers.HasFlag(ModifierKeys.Control) || delta == 0 || !double.IsFinite(pointerX) ||
            timelineScroll is not { ViewportWidth: > 0 } || !timelineZoom.IsEnabled || trimDragActive || draggingPlayhead)
            return false;
        var oldZoom = timelineZoom.Value;
        // One wheel notch (delta 120) multiplies the zoom by 1.18; a delta of -240 divides it by
        // about 1.39.
        var newZoom = Math.Clamp(oldZoom * Math.Pow(1.18, delta / 120.0), timelineZoom.Minimum, timelineZoom.Maximum);
        if (Math.Abs(newZoom - oldZoom) < 0.0000001) return true;
        var axis = composition is null ? 16 : CompositionAxis;
        var viewportX = Math.Clamp(pointerX, 0, timelineScroll.ViewportWidth);
        // Example with offset 200, pointer 300, axis 16 and zoom 10: time = 48.4 s. At zoom 11.8
        // the new offset is 16 + 571.12 - 300 = 287.12, so 48.4 s stays under the pointer.
        var time = Math.Max(0, (timelineScroll.HorizontalOffset + viewportX - axis) / oldZoom);
        // Marking the timeline as fitted stops FitFirstLongTimeline from overriding a manual zoom
        // on timelines longer than 60 s.
        var vertical = timelineScroll.VerticalOffset; fittedLongTimeline = TimelineDuration > 60;
        // The layout is refreshed first so the scroll extent reflects the new zoom; otherwise the
        // new offset could be clamped to the old, shorter extent.
        timelineZoom.Value = newZoom; timelineScroll.UpdateLayout();
        timelineScroll.ScrollToHorizontalOffset(Math.Max(0, axis + time * newZoom - viewportX));
        timelineScroll.ScrollToVerticalOffset(vertical); return true;
    }
    /// <summary>
    /// Uses the composition first, then the track segments, then the editing job, and 0 if none of
    /// these exists.
    /// </summary>
    private double TimelineDuration => composition is not null ? composition.Duration : trackSegments.Count > 0 ? TrackDuration : EditingJob is not null ? ClipEditing.Duration(EditingJob) : 0;
    private void FitTimeline()
    {
        var duration = TimelineDuration;
        if (duration <= 0) return;
        var viewport = timelineScroll?.ViewportWidth ?? 0;
        // Before the first layout the viewport width is 0, so the window width is used instead,
        // with a floor of 500.
        if (viewport <= 0) viewport = Math.Max(500, ActualWidth - 48);
        var axis = composition is null ? 16 : CompositionAxis;
        // Leaves an 80 px right margin. Example: viewport 1000, axis 16 and 120 s give about 7.53
        // px per second before clamping.
        fittedTimelineZoom = Math.Clamp((viewport - axis - 80) / duration, timelineZoom.Minimum, timelineZoom.Maximum);
        timelineZoom.Value = fittedTimelineZoom; timelineScroll?.ScrollToHorizontalOffset(0);
        fittedLongTimeline = duration > 60; DrawTimeline();
    }
    private bool FitFirstLongTimeline()
    {
        var duration = TimelineDuration;
        // A duration of zero resets the flag, so the next timeline longer than 60 s is fitted
        // again.
        if (duration == 0) fittedLongTimeline = false;
        if (duration <= 60 || fittedLongTimeline) return false;
        fittedLongTimeline = true; FitTimeline(); return true;
    }
    private void UpdateFrameVisual()
    {
        if (compositionPreviewActive) { UpdateCompositionFrameVisual(); return; }
        var info = previewJob?.Info;
        // With no media, or once the preview has finished, the layers get an untransformed
        // full-size layout and no handles.
        if (info is null || previewCompleted) { resizeOverlay.Children.Clear(); previewCropSurface.RenderTransform = Transform.Identity; previewImageLayer.Width = previewFrame.Width; previewImageLayer.Height = previewFrame.Height; previewCropSurface.Width = previewFrame.Width; previewCropSurface.Height = previewFrame.Height; Canvas.SetLeft(previewImageLayer, 0); Canvas.SetTop(previewImageLayer, 0); return; }
        var frame = CurrentFrame; displayedFrame = frame;
        // During a drag, the live scale is shown instead of the scale stored on the frame.
        var liveScale = resizingFrame ? resizeLive : frame.Scale;
        var aspect = frame.Aspect(info.DisplayAspect);
        var maxWidth = Math.Max(1, previewFrame.Width);
        var maxHeight = Math.Max(1, previewFrame.Height);
        var baseWidth = maxWidth; var baseHeight = baseWidth / aspect;
        // Letterbox fit. Example: a 640x360 area with aspect 4/3 gives 640x480 at first; that is
        // too tall, so the size becomes 480x360.
        if (baseHeight > maxHeight) { baseHeight = maxHeight; baseWidth = baseHeight * aspect; }
        // At 90 or 270 degrees the width and height are swapped, so after the rotate transform the
        // visible box matches the fitted size.
        var visibleWidth = frame.Rotation is 90 or 270 ? baseHeight : baseWidth;
        var visibleHeight = frame.Rotation is 90 or 270 ? baseWidth : baseHeight;
        previewCropSurface.Width = visibleWidth; previewCropSurface.Height = visibleHeight;
        // The image layer is enlarged and shifted left and up so only the uncropped part fills the
        // surface. Example: crop 0.1 on the left and right with a visible width of 480 gives a 600
        // px layer placed at -60.
        previewImageLayer.Width = visibleWidth / (1 - frame.Left - frame.Right);
        previewImageLayer.Height = visibleHeight / (1 - frame.Top - frame.Bottom);
        Canvas.SetLeft(previewImageLayer, -previewImageLayer.Width * frame.Left);
        Canvas.SetTop(previewImageLayer, -previewImageLayer.Height * frame.Top);
        // All transforms act around the centre: mirror first, then rotate, then apply the uniform
        // scale.
        previewCropSurface.RenderTransformOrigin = new(.5, .5);
        var transforms = new TransformGroup();
        transforms.Children.Add(new ScaleTransform(frame.Mirrored ? -1 : 1, 1));
        transforms.Children.Add(new RotateTransform(frame.Rotation));
        transforms.Children.Add(new ScaleTransform(liveScale, liveScale));
        previewCropSurface.RenderTransform = transforms;
        // The handles are not rebuilt during a drag, because removing the thumb being dragged
        // would end that drag.
        if (resizingFrame) { PositionResizeHandles(baseWidth * liveScale, baseHeight * liveScale); return; }
        resizeOverlay.Children.Clear(); if (!EditUnlocked) return;
        var outline = new System.Windows.Controls.Border { Tag = "outline", BorderBrush = ColorBrush("#E4E4E4"), BorderThickness = new(1), IsHitTestVisible = false };
        resizeOverlay.Children.Add(outline);
        for (int index = 0; index < 4; index++)
        {
            var corner = index;
            // Index 0 is top-left, 1 top-right, 2 bottom-left and 3 bottom-right, matching
            // PositionResizeHandles; 0 and 3 lie on the NW–SE diagonal.
            var thumb = new System.Windows.Controls.Primitives.Thumb { Tag = index, Width = 22, Height = 22, Cursor = index is 0 or 3 ? Cursors.SizeNWSE : Cursors.SizeNESW, ToolTip = "拖动等比缩放画面 · Esc取消" };
            var dot = new FrameworkElementFactory(typeof(System.Windows.Shapes.Ellipse)); dot.SetValue(System.Windows.Shapes.Shape.FillProperty, ColorBrush("#ECECEC")); dot.SetValue(FrameworkElement.WidthProperty, 8.0); dot.SetValue(FrameworkElement.HeightProperty, 8.0);
            var templateRoot = new FrameworkElementFactory(typeof(System.Windows.Controls.Grid)); templateRoot.SetValue(System.Windows.Controls.Panel.BackgroundProperty, Brushes.Transparent); templateRoot.AppendChild(dot);
            thumb.Template = new ControlTemplate(typeof(System.Windows.Controls.Primitives.Thumb)) { VisualTree = templateRoot };
            // The unscaled base size is captured when the handles are built and becomes the
            // reference for the drag projection.
            thumb.DragStarted += (_, _) => BeginResizeFrame(corner, baseWidth, baseHeight);
            thumb.DragDelta += (_, e) => ResizeFrameDelta(e.HorizontalChange, e.VerticalChange);
            thumb.DragCompleted += (_, e) => EndResizeFrame(e.Canceled);
            resizeOverlay.Children.Add(thumb);
        }
        PositionResizeHandles(baseWidth * liveScale, baseHeight * liveScale);
    }
    private void PositionResizeHandles(double width, double height)
    {
        var maxWidth = Math.Max(1, previewFrame.Width); var maxHeight = Math.Max(1, previewFrame.Height);
        // The box stays centred in the preview, and its edges are clamped to stay at least 6 px
        // inside it so the handles remain reachable.
        var left = Math.Clamp((maxWidth - width) / 2, 6, Math.Max(6, maxWidth / 2)); var top = Math.Clamp((maxHeight - height) / 2, 6, Math.Max(6, maxHeight / 2));
        var right = Math.Clamp((maxWidth + width) / 2, left, Math.Max(left, maxWidth - 6)); var bottom = Math.Clamp((maxHeight + height) / 2, top, Math.Max(top, maxHeight - 6));
        if (resizeOverlay.Children.OfType<System.Windows.Controls.Border>().FirstOrDefault() is { } outline) { outline.Width = Math.Max(0, right - left); outline.Height = Math.Max(0, bottom - top); Canvas.SetLeft(outline, left); Canvas.SetTop(outline, top); }
        foreach (var item in resizeOverlay.Children.OfType<System.Windows.Controls.Primitives.Thumb>())
        {
            // Subtracting 11, half of the 22 px thumb, centres each thumb on its corner.
            var index = (int)item.Tag!; Canvas.SetLeft(item, (index % 2 == 0 ? left : right) - 11); Canvas.SetTop(item, (index < 2 ? top : bottom) - 11);
        }
    }
    private Point resizeStartPoint;
    private void BeginResizeFrame(int corner, double width, double height)
    {
        if (!EditUnlocked || resizingFrame) return;
        // The resize target is the playing track segment, or else the clip at the edit cursor; it
        // is fixed here so the change applies there even if playback moves.
        resizeOnTrack = trackPreviewActive && trackSegments.Count > 0; resizeTarget = resizeOnTrack ? trackPlayingIndex : EditingJob is null ? 0 : ClipEditing.At(EditingJob, editCursor).Item1;
        resizeCorner = corner; resizeWidth = width; resizeHeight = height; resizeBefore = CurrentFrame.Scale; resizeLive = resizeBefore; resizeX = 0; resizeY = 0; resizingFrame = true;
        // Pointer movement is measured from this overlay position rather than from the thumb,
        // because the thumbs move while the frame scales.
        resizeStartPoint = Mouse.GetPosition(resizeOverlay);
        media.Pause(); previewPlaying = false; play.Content = "▶";
    }
    private void ResizeFrameDelta(double x, double y)
    {
        if (!resizingFrame) return;
        var pointer = Mouse.GetPosition(resizeOverlay); resizeX = pointer.X - resizeStartPoint.X; resizeY = pointer.Y - resizeStartPoint.Y;
        // The signs are flipped per corner so that dragging away from the centre is positive at
        // every corner.
        var signedX = resizeX * (resizeCorner % 2 == 0 ? -1 : 1); var signedY = resizeY * (resizeCorner < 2 ? -1 : 1);
        // Projects the drag onto the box diagonal; the factor 2 accounts for the centred box
        // growing on both sides. Example: base 400x300 dragged outward by (40, 30) gives
        // 2·25000/250000 = 0.2, a 20% increase.
        var projection = 2 * (signedX * resizeWidth + signedY * resizeHeight) / Math.Max(1, resizeWidth * resizeWidth + resizeHeight * resizeHeight);
        // The scale stays between 10% and 300%.
        resizeLive = Math.Clamp(resizeBefore + projection, .10, 3.0); UpdateFrameVisual(); status.Text = $"画面大小 {resizeLive * 100:0}% · 拖动等比缩放 · Esc取消";
    }
    private void EndResizeFrame(bool canceled)
    {
        if (!resizingFrame) return;
        // The flag is cleared before redrawing so the handles are rebuilt at their normal
        // positions.
        resizingFrame = false;
        // The change is stored, undoably, only if the drag was not cancelled and the scale really
        // changed; a cancelled drag just redraws the frame at its old scale.
        if (!canceled && Math.Abs(resizeLive - resizeBefore) > .0001) ChangeFrame(frame => frame with { Scale = resizeLive }, resizeTarget);
        UpdateFrameVisual(); status.Text = canceled ? "已取消画面大小调整。" : "画面大小已保存到片段，可撤销或导出。";
    }
}
