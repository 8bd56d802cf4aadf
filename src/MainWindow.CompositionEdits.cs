/*
 * Edits a multi-track timeline project in the main window: dropping onto the timeline, moving
 * clips, trimming clip edges with thumbs, adding tracks and adding imported assets. Most edits go
 * through ApplyCompositionEdit. It runs the change on a clone, clamps fades, reconciles caption
 * timing and validates, and only then pushes the prior state onto undo and swaps the clone in.
 * CompositionChanged then refreshes selection, job flags, timeline and preview. Trimming works
 * differently: it changes the live project during the drag against a snapshot in
 * compositionTrimBefore, and FinishCompositionTrim either restores that snapshot or commits it to
 * undo. ActivateComposition must create the project before any of these edits.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Linq;
using System.Media;
using NAudio.Wave;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using SysTextJson = System.Text.Json;
using DIO = System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Windows.Interop;
using System.Threading.Tasks;
using System.IO.Pipes;
using WpfPoint = System.Windows.Point;
using WpfCursors = System.Windows.Input.Cursors;
using WpfCursor = System.Windows.Input.Cursor;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfKeyEventHandler = System.Windows.Input.KeyEventHandler;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseButtonEventHandler = System.Windows.Input.MouseButtonEventHandler;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseEventHandler = System.Windows.Input.MouseEventHandler;
using WpfMouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using WpfMouseWheelEventHandler = System.Windows.Input.MouseWheelEventHandler;

namespace VideoWorkbench;

public sealed partial class MainWindow : Window
{
/// <summary>
/// The track is found from the pointer's Y. A clip dragged within this window is moved, and any
/// other drop adds assets at the pointer's X.
/// </summary>
private async Task CompositionDropAsync(DragEventArgs e)
{
    var track = CompositionDropTrack(e.GetPosition(timeline).Y);
    ClearCompositionDropMarker();
    // Drops are ignored silently when editing is locked, no track is under the pointer, or the
    // target track is locked.
    if (!EditUnlocked || track == null || track.Locked) return;
    if (e.Data.GetData(CompositionDragFormat) is CompositionDragSource moving)
    {
        var existing = composition!.Clips.FirstOrDefault(c => c.Id == moving.Clip);
        // A CompositionDragSource owned by another window is ignored, because its clip id refers
        // to that window's project.
        if (!ReferenceEquals(moving.Owner, this) || existing == null) return;
        // These are the same checks MoveCompositionClipTo makes, but here failures return quietly
        // instead of throwing.
        if (composition.Tracks.First(t => t.Clips.Any(c => c.Id == existing.Id)).Locked ||
            track.AudioOnly != (existing.Info.Kind == MediaKind.Audio)) return;
        // Subtracting the grab offset keeps the point where the clip was grabbed under the cursor;
        // negative times are clamped to 0 before snapping.
        var snappedPosition = SnapCompositionTime(track, Math.Max(0, (e.GetPosition(timeline).X - CompositionAxis)
            / timelineZoom.Value - moving.Offset), existing);
        MoveCompositionClipTo(existing.Id, track.Id, snappedPosition);
        return;
    }
    // The time is rounded to the nearest 1/30: a pointer 150 px right of the axis at zoom 70 gives
    // 2.142857, times 30 is 64.29, rounded to 64, so the position is 2.1333.
    var position = Math.Max(0, Math.Round((e.GetPosition(timeline).X - CompositionAxis)
        / timelineZoom.Value * 30) / 30);
    if (e.Data.GetData("VideoWorkbench.TrackAssets") is TranscodeJob[] assets)
        await AddToCompositionAsync(assets, track.Id, position);
    else if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
    {
        // Jobs are snapshotted before import so that new jobs can be told apart; files that were
        // already imported are matched by full path, ignoring case.
        var previous = jobs.ToHashSet();
        await AddPathsAsync(files);
        var paths = files.Where(File.Exists).Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        await AddToCompositionAsync(jobs.Where(j => !previous.Contains(j) || paths.Contains(j.Source)).ToArray(), track.Id, position);
    }
}

/// <summary>
/// Errors throw ArgumentException. A clip that is part of a multi-selection shifts the whole group;
/// a single clip is either placed at the time or, when it overlaps clips on its own track, repacked
/// into order.
/// </summary>
private void MoveCompositionClipTo(Guid clipId, Guid trackId, double at)
{
    var clip = composition!.Clips.First(c => c.Id == clipId);
    var source = composition.Tracks.First(t => t.Clips.Any(c => c.Id == clipId));
    var track = composition.Tracks.First(t => t.Id == trackId);
    if (source.Locked || track.Locked) throw new ArgumentException("请先解锁轨道。");
    if (track.AudioOnly != (clip.Info.Kind == MediaKind.Audio))
        throw new ArgumentException("视频/图片和音频需要放在对应类型的轨道。");
    var selected = SelectedGroupClips;
    if (selected.Contains(clipId) && selected.Count > 1)
    {
        if (source.Id != trackId) throw new ArgumentException("多选或编组内容请在原轨道水平拖动；取消编组后可单独换轨道。");
        var group = composition.Clips.Where(c => selected.Contains(c.Id)).ToArray();
        var minStart = group.Min(c => c.At);
        var maxEnd = group.Max(c => c.TimelineEnd);
        // This keeps the group between 0 and 7200. With minStart 2, maxEnd 10 and the clip at 5,
        // the allowed range is 3 to 7195, so delta stays between -2 and 7190.
        at = Math.Clamp(at, clip.At - minStart, 7200 - maxEnd + clip.At);
        var delta = at - clip.At;
        ApplyCompositionEdit(p => SelectionGroups.Move(p, selected, delta));
        editCursor = at;
        return;
    }
    ApplyCompositionEdit(project =>
    {
        var oldTrack = project.Tracks.First(t => t.Id == source.Id);
        var destination = project.Tracks.First(t => t.Id == track.Id);
        // The clip is removed first so the overlap test and the repacking don't see its old
        // position.
        oldTrack.Clips.RemoveAll(c => c.Id == clip.Id);
        // The .001 tolerance stops clips whose edges only touch from counting as overlaps.
        // Repacking happens only when the clip stays on its own track; a clip moved onto another
        // track is added as is and left to Validate.
        if (destination.Clips.Any(c => c.At < at + clip.Duration - .001 && c.TimelineEnd > at + .001) && source.Id == track.Id)
        {
            var group = destination.Clips.OrderBy(c => c.At).ToList();
            // The clip goes before the first clip whose midpoint is later than the time. With
            // clips at 0 and 4, each 4 long, a drop at 5 passes midpoint 2 but not 6, so it lands
            // at index 1.
            var insertIndex = group.FindIndex(c => at < c.At + c.Duration / 2);
            if (insertIndex < 0) insertIndex = group.Count;
            group.Insert(insertIndex, clip);
            // Packing starts at the earlier of the drop time and the first clip, then places clips
            // end to end, which closes any gaps on the track.
            var gapStart = Math.Min(at, group.Min(c => c.At));
            destination.Clips.Clear();
            foreach (var item in group)
            {
                destination.Clips.Add(item with { At = gapStart });
                gapStart += item.Duration;
            }
        }
        else
            destination.Clips.Add(clip with { At = at });
        // The selection is set inside the edit; if the edit throws, ApplyCompositionEdit restores
        // it.
        compositionSelectedTrack = track.Id;
        compositionSelectedClip = clip.Id;
        // The cursor is read back from the track because repacking may have moved the clip away
        // from the requested time.
        editCursor = destination.Clips.First(c => c.Id == clip.Id).At;
    });
}

/// <summary>
/// Adds one thumb for the left edge and one for the right; the Tag records the clip and the side.
/// DragStarted takes the snapshot that UpdateCompositionTrim and FinishCompositionTrim rely on.
/// </summary>
private void AddCompositionTrimHandles(Grid grid, CompositionClip clip, CompositionTrack track)
{
    foreach (var left in new[] { true, false })
    {
        var thumb = new Thumb
        {
            Width = 8, HorizontalAlignment = left ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            Cursor = WpfCursors.SizeWE, IsEnabled = EditUnlocked && !track.Locked, Tag = (clip.Id, left)
        };
        var face = new FrameworkElementFactory(typeof(Border));
        face.SetValue(Border.BackgroundProperty, ColorBrush("#D2D2D2"));
        face.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 8, 2, 8));
        face.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
        thumb.Template = new ControlTemplate(typeof(Thumb)) { VisualTree = face };
        thumb.DragStarted += (_, _) =>
        {
            if (!EditUnlocked) return;
            // The TrackState snapshot is both the base every drag step is computed from and the
            // undo entry.
            compositionTrimBefore = TrackState(); compositionTrimClip = clip.Id; compositionTrimLeft = left;
            compositionTrimDelta = 0; compositionSelectedClip = clip.Id; compositionSelectedTrack = track.Id;
            trimDragActive = true;
            CancelCompositionPreview();
            // Zoom is disabled so that every pixel step in the drag is converted to time at the
            // same scale.
            media.Pause(); previewPlaying = false; timelineZoom.IsEnabled = false;
        };
        thumb.DragDelta += (_, args) => UpdateCompositionTrim(args.HorizontalChange);
        thumb.DragCompleted += (_, args) => FinishCompositionTrim(args.Canceled);
        grid.Children.Add(thumb);
    }
}

/// <summary>
/// The drag total is accumulated in time, and the trimmed clip is rebuilt from the snapshot on each
/// step, so rounding and clamping don't add up across steps.
/// </summary>
private void UpdateCompositionTrim(double pixels)
{
    if (!trimDragActive || compositionTrimBefore?.Composition == null) return;
    compositionTrimDelta += pixels / timelineZoom.Value;
    var before = compositionTrimBefore.Composition.Clips.First(c => c.Id == compositionTrimClip);
    var track = composition!.Tracks.First(t => t.Clips.Any(c => c.Id == before.Id));
    var delta = Math.Round(compositionTrimDelta * 30) / 30;
    // minAt is the end of the nearest other clip that ends before this clip's original start, or 0
    // if there is none; maxEnd is the start of the nearest other clip after its original end, or
    // 7200 if there is none.
    var minAt = track.Clips.Where(c => c.Id != before.Id && c.TimelineEnd <= before.At + .001)
        .Select(c => c.TimelineEnd).DefaultIfEmpty(0).Max();
    var maxEnd = track.Clips.Where(c => c.Id != before.Id && c.At >= before.TimelineEnd - .001)
        .Select(c => c.At).DefaultIfEmpty(7200).Min();
    // Images are given a source length of 7200 so they can be stretched up to the timeline limit.
    var sourceDuration = before.Info.Kind == MediaKind.Image ? 7200 : before.Info.Duration;
    CompositionClip changed;
    if (compositionTrimLeft)
    {
        // The left edge can't pass the previous clip or the start of the source. A reversed clip
        // takes its source from End, so its limit is End - sourceDuration. Example: a clip at 10
        // with Start 3 and a neighbour ending at 8 gives max(-2, -3), so it can extend by 2.
        var leftMinimum = Math.Max(minAt - before.At, before.Reversed ? before.End - sourceDuration : -before.Start);
        // At least 1/30 of the clip always remains.
        var leftMaximum = before.Duration - 1.0 / 30;
        delta = Math.Clamp(delta, leftMinimum, leftMaximum);
        changed = before with
        {
            At = before.At + delta,
            Start = before.Reversed ? before.Start : before.Start + delta,
            End = before.Reversed ? before.End - delta : before.End,
            Animation = before.Animation?.Slice(delta, before.Duration)
        };
    }
    else
    {
        // The right edge is limited by the gap to the next clip and by the source left to use. A
        // reversed clip extends by lowering Start toward 0.
        var rightMaximum = Math.Min(maxEnd - before.TimelineEnd,
            before.Reversed ? before.Start : sourceDuration - before.End);
        delta = Math.Clamp(delta, 1.0 / 30 - before.Duration, rightMaximum);
        changed = before with
        {
            Start = before.Reversed ? before.Start - delta : before.Start,
            End = before.Reversed ? before.End : before.End + delta
        };
    }
    changed = SelectionGroups.ClampFades(changed);
    track.Clips[track.Clips.FindIndex(c => c.Id == before.Id)] = changed;
    // Captions are reset from the snapshot and then reconciled, so caption shifts reflect the
    // whole drag instead of adding up step by step.
    composition.Captions = compositionTrimBefore.Composition.Clone().Captions;
    CaptionTiming.Reconcile(compositionTrimBefore.Composition, composition);
    // Only the positions and widths of the existing tiles (tagged with a clip Guid) are updated,
    // with a minimum width of 4 px, instead of redrawing the whole timeline.
    foreach (var tile in timeline.Children.OfType<Border>().Where(t => t.Tag is Guid))
    {
        var item = composition.Clips.First(c => c.Id == (Guid)tile.Tag);
        tile.Width = Math.Max(4, item.Duration * timelineZoom.Value);
        Canvas.SetLeft(tile, CompositionAxis + item.At * timelineZoom.Value);
    }
    timelineHint.Text = $"拖动调整 · 开始{changed.Start:0.000} · 结束{changed.End:0.000} · 片段{changed.Duration:0.000}秒";
}

/// <summary>
/// A canceled drag restores a clone of the snapshot. A drag that changed something is validated and
/// pushed onto undo. A drag that changed nothing leaves no undo entry, and the timeline is redrawn
/// in every case.
/// </summary>
private void FinishCompositionTrim(bool canceled)
{
    if (compositionTrimBefore?.Composition == null) return;
    trimDragActive = false; timelineZoom.IsEnabled = true;
    if (canceled) composition = compositionTrimBefore.Composition.Clone();
    else if (!composition!.SameAs(compositionTrimBefore.Composition))
    {
        composition.Validate(true);
        trackUndo.Push(compositionTrimBefore); trackRedo.Clear();
    }
    compositionTrimBefore = null;
    CompositionChanged();
}

private CompositionClip? SelectedCompositionClip =>
    composition?.Clips.FirstOrDefault(c => c.Id == compositionSelectedClip);
/// <summary>
/// The first track that either has the selected track id or contains the selected clip is returned.
/// </summary>
private CompositionTrack? SelectedCompositionTrack => composition?.Tracks.FirstOrDefault(t =>
    t.Id == compositionSelectedTrack || t.Clips.Any(c => c.Id == compositionSelectedClip));

/// <summary>
/// Converts the flat trackSegments list once into a one-track project, placing segments end to end
/// from 0; later calls do nothing while a project exists.
/// </summary>
private void ActivateComposition()
{
    if (composition != null) return;
    var project = new CompositionProject();
    double at = 0;
    foreach (var segment in trackSegments)
    {
        project.Tracks[0].Clips.Add(new CompositionClip(Guid.NewGuid(), segment.Source, segment.Info,
            at, segment.Start, segment.End, segment.Muted, segment.Frame, segment.Reversed, 1, 0, 0, 1, "none", null,
            default, 0, 0, default, null, null));
        at += segment.Duration;
    }
    project.Engaged = at > 0;
    composition = project; trackSegments.Clear();
    compositionSelectedTrack = project.Tracks[0].Id;
    compositionSelectedClip = project.Tracks[0].Clips.FirstOrDefault()?.Id;
    CancelTrackSeek();
    DrawTimeline();
}

/// <summary>
/// The edit receives a clone. If it or validation throws, the live project is untouched, the
/// selection ids are restored and the exception is passed on. An edit with no effect adds no undo
/// entry and causes no redraw.
/// </summary>
private void ApplyCompositionEdit(Action<CompositionProject> edit)
{
    if (!EditUnlocked || composition == null)
        throw new ArgumentException("请先新建批次，再编辑多轨道。");
    var before = TrackState();
    var project = composition.Clone();
    try
    {
        edit(project);
        foreach (var track in project.Tracks)
            track.Clips = track.Clips.Select(SelectionGroups.ClampFades).ToList();
        CaptionTiming.Reconcile(composition, project);
        project.Engaged = true;
        project.Validate(true);
    }
    catch
    {
        compositionSelectedClip = before.CompositionClip;
        compositionSelectedTrack = before.CompositionTrack;
        throw;
    }
    if (composition.SameAs(project)) return;
    // When the edit changed the selected clip, the multi-selection is reduced to that clip, if it
    // still exists.
    if (before.CompositionClip != compositionSelectedClip)
    {
        compositionSelection.Clear();
        if (compositionSelectedClip is Guid selected && project.Clips.Any(c => c.Id == selected)) compositionSelection.Add(selected);
    }
    trackUndo.Push(before); trackRedo.Clear();
    composition = project;
    CompositionChanged();
}

/// <summary>
/// Runs after every committed change: it drops stale selection ids, cancels seek and preview,
/// recomputes InTrack by matching sources, and clamps the cursor to the project length.
/// </summary>
private void CompositionChanged()
{
    if (composition == null) return;
    compositionSelection.RemoveWhere(id => !composition.Clips.Any(c => c.Id == id));
    CancelTrackSeek();
    CancelCompositionPreview();
    foreach (var job in jobs)
        job.InTrack = composition.Clips.Any(c => c.Source == job.Source);
    if (SelectedCompositionClip == null) compositionSelectedClip = null;
    if (!composition.Tracks.Any(t => t.Id == compositionSelectedTrack))
        compositionSelectedTrack = composition.Tracks.FirstOrDefault()?.Id;
    editCursor = Math.Clamp(editCursor, 0, composition.Duration);
    DrawTimeline(); Refresh(); chapterNavigation?.Refresh(); reviewNotes?.Refresh();
    if (!composition.Clips.Any()) ClearPreview();
    else QueueCompositionPreview(editCursor);
}

/// <summary>
/// Video tracks are inserted at the top and audio tracks appended. The name number counts tracks of
/// the same kind plus one, so two video tracks give 3. The 32-track cap throws inside the edit, so
/// nothing changes.
/// </summary>
private Task AddCompositionTrackAsync(bool audio)
{
    if (!EditUnlocked)
        throw new ArgumentException("当前批次已固定，请先新建批次。");
    ActivateComposition();
    ApplyCompositionEdit(project =>
    {
        if (project.Tracks.Count >= 32) throw new ArgumentException("每个项目最多32条轨道。");
        var track = new CompositionTrack
        {
            AudioOnly = audio,
            Name = (audio ? "音频 " : "视频 ") + (project.Tracks.Count(t => t.AudioOnly == audio) + 1)
        };
        if (audio) project.Tracks.Add(track);
        else project.Tracks.Insert(0, track);
        compositionSelectedTrack = track.Id;
    });
    return Task.CompletedTask;
}

/// <summary>
/// Refuses while another operation is running, then clears the current batch so that the next
/// export creates a new one.
/// </summary>
private Task ContinueCompositionEditingAsync()
{
    if (current != null || loggingOut || exiting || primaryPending)
        throw new ArgumentException("请等待当前操作结束再继续编辑。");
    batch = null; trackBatch = null; queuePath = ""; resultGrid.ItemsSource = jobs;
    ActivateComposition();
    CompositionChanged(); Replan();
    if (editorTabs != null) editorTabs.SelectedIndex = 0;
    status.Text = "已回到项目编辑，已有成品和原导出任务保留；下次导出创建新批次。";
    return Task.CompletedTask;
}

/// <summary>
/// Asset preparation and filmstrips run in WorkAsync before the edit, so the edit itself stays
/// synchronous and can be rolled back.
/// </summary>
private async Task AddToCompositionAsync(IEnumerable<TranscodeJob> selected, Guid? target = null, double? position = null)
{
    if (!EditUnlocked)
        throw new ArgumentException("当前批次已固定，请先新建批次。");
    ActivateComposition();
    var assets = selected.Distinct().ToArray();
    if (!assets.Any()) return;
    if (assets.Any(j => j.Info == null))
        throw new ArgumentException("素材未读取成功，请重新导入。");
    await WorkAsync(async token =>
    {
        foreach (var asset in assets) await PreparePhoneAssetAsync(asset, token);
        foreach (var asset in assets.Where(j => j.Filmstrip == null))
            asset.Filmstrip = await MediaAssets.FilmstripAsync(asset.Info!, token);
    }, "处理当前工程");
    var additions = new List<(TranscodeJob Job, Guid Guid)>();
    compositionSelection.Clear();
    ApplyCompositionEdit(project =>
    {
        foreach (var asset in assets)
        {
        var audio = asset.Info!.Kind == MediaKind.Audio;
        // The chosen track is the target or selected track if it matches the asset's kind and is
        // unlocked, otherwise the first unlocked track of that kind; failing both, a new track is
        // appended at the end.
        var track = project.Tracks.FirstOrDefault(t =>
            t.Id == (target ?? compositionSelectedTrack) && t.AudioOnly == audio && !t.Locked)
            ?? project.Tracks.FirstOrDefault(t => t.AudioOnly == audio && !t.Locked);
        if (track == null)
        {
            if (project.Tracks.Count >= 32)
                throw new ArgumentException("已达到32条轨道，请先移除空轨道。");
            track = new CompositionTrack { AudioOnly = audio, Name = (audio ? "音频 " : "视频 ") +
                (project.Tracks.Count(t => t.AudioOnly == audio) + 1) };
            project.Tracks.Add(track);
        }
        // Placement starts at the given position, or else after the last clip on the track;
        // FindCompositionSpace adjusts it for the asset's length.
        double audioStart = position ?? track.Clips.Select(c => c.TimelineEnd).DefaultIfEmpty(0).Max();
        // This value is a length: 5 for images, otherwise ClipEditing.Duration.
        var at = asset.Info.Kind == MediaKind.Image ? 5 : ClipEditing.Duration(asset);
        audioStart = FindCompositionSpace(track, audioStart, at);
        // Each range becomes its own clip, placed end to end: ranges 0–2 and 5–6 starting at 10
        // give clips at 10 and 12.
        foreach (var range in ClipEditing.Ranges(asset))
        {
            var clip = new CompositionClip(Guid.NewGuid(), asset.Source, asset.Info,
                audioStart, range.Start, range.End, range.Muted, range.Frame, range.Reversed, 1, 0, 0, 1, "none", null,
                default, 0, 0, default, null, null);
            track.Clips.Add(clip);
            audioStart += clip.Duration;
            compositionSelectedClip = clip.Id;
            additions.Add((asset, clip.Id));
        }
        compositionSelectedTrack = track.Id;
        // Stepping back by the placement length puts the cursor at the start of the asset's block
        // when the ranges add up to that length.
        editCursor = Math.Max(0, audioStart - at);
        }
    });
    if (editorTabs != null) editorTabs.SelectedIndex = 0;
    AnimateTrackAdditions(additions);
    status.Text = $"已加入多轨道 · {composition!.Tracks.Count}条轨道 · {composition.Clips.Count()}个片段";
}
}
