/*
 * Nested records carried by the main window: drag sources for composition clips and track
 * segments, preview menu choices, snapshots of track state, transcode progress updates and
 * workflow tool descriptions.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace VideoWorkbench;

public sealed partial class MainWindow : Window
{
    private sealed partial record CompositionDragSource
    {
        /// <summary>
        /// Lets a drag source be split into parts, as in var (owner, clip, offset) = source.
        /// </summary>
        public void Deconstruct(out MainWindow Owner, out Guid Clip, out double Offset)
        {
            Owner = this.Owner;
            Clip = this.Clip;
            Offset = this.Offset;
        }
    }

    private sealed record PreviewChoice(string Name, string Description, bool Selected, bool Enabled,
        Func<Task> Choose);

    private sealed record TrackDragSource(MainWindow Owner, int Index, TrackSegment Segment);

    /// <summary>
    /// Callers may pass only segments, selection, cursor and active flag, leaving the remaining
    /// members null or empty.
    /// </summary>
    private sealed record TrackSnapshot(List<TrackSegment> Segments, int Selected, double Cursor, bool Active,
        List<TranscodeJob>? Library = null, string Preview = "", CompositionProject? Composition = null,
        Guid? CompositionClip = null, Guid? CompositionTrack = null,
        string? AspectRatio = null);

    private sealed record TranscodeUiUpdate(string File, string Stage, double Value, int Completed);
    /// <summary>
    /// When ActionText is omitted, the fixed button label is used.
    /// </summary>
    internal sealed record WorkflowToolSpec(string Entry, string Name, string[] Tags, string Description,
        string ActionText = "开始创作  →");
}
