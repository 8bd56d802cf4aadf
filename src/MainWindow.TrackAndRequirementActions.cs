/*
 * Handles track edits, the document-requirement guide and the loading of creative results into the
 * window's editors. Track edits run inside SafeAsync and change the project through
 * ApplyCompositionEdit. Guide actions write per-stage positions and per-requirement states into
 * beginnerSession.Plan, then refresh the guide and save the draft. Creative results replace the
 * composition, or the main track, with one clip that spans the whole source. The selection fields
 * and editCursor are shared with the rest of the window and are reset whenever a result is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VideoWorkbench;

public sealed partial class MainWindow : Window
{
    private async void createBlankTrack(CompositionTrack track)
    {
        await SafeAsync(() =>
        {
            // Only the track the command came from is checked for a lock; the new track is added
            // to the end of the list regardless of where that track sits.
            if (track.Locked) throw new ArgumentException("请先解锁轨道。");
            // The name number is counted before the add, so a project with 2 tracks gets a new
            // track numbered 3.
            ApplyCompositionEdit(p => p.Tracks.Add(new CompositionTrack { Name = "视频 " + (p.Tracks.Count + 1) }));
            return Task.CompletedTask;
        });
    }

    private async void moveTrack(CompositionTrack track, int direction)
    {
        await SafeAsync(() =>
        {
            if (track.Locked) throw new ArgumentException("请先解锁轨道。");
            ApplyCompositionEdit(p =>
            {
                int index = p.Tracks.FindIndex(t => t.Id == track.Id), target = index + direction;
                // A move past either end leaves the order unchanged, for example index 0 with
                // direction -1 gives target -1.
                if (target < 0 || target >= p.Tracks.Count) return;
                (p.Tracks[index], p.Tracks[target]) = (p.Tracks[target], p.Tracks[index]);
            });
            return Task.CompletedTask;
        });
    }

    private async void setTrackVolume(CompositionTrack track, int percent)
    {
        await SafeAsync(() =>
        {
            // Percent is stored as a fraction, so 75 becomes 0.75.
            ApplyCompositionEdit(p => p.Tracks.First(t => t.Id == track.Id).Volume = percent / 100d);
            return Task.CompletedTask;
        });
    }

    private static bool isClipSource(TranscodeJob job, CompositionClip clip) => job.Source == clip.Source;

    private void selectCompositionClip(CompositionTrack track, CompositionClip clip)
    {
        compositionSelectedClip = clip.Id;
        compositionSelectedTrack = track.Id;
    }

    private static bool requirementInStage(DocumentRequirement requirement, BeginnerStage stage) => requirement.Stage == stage.Id;

    private static bool requirementChecked(BeginnerPlan plan, DocumentRequirement requirement) => DocumentGuide.State(plan, requirement) == "用户已核对";

    private static DocumentProfile requirementProfile(BeginnerPlan plan, DocumentRequirement requirement)
        => new DocumentProfile(requirement.Id.ToString(), DocumentGuide.State(plan, requirement) + " · " + requirement.Title);

    private async void documentRequirementSelected(ComboBox pick, BeginnerStage stage)
    {
        // Selection changes that fire while refreshingDocumentGuide is set are ignored, so a guide
        // refresh doesn't write its own index back into the plan.
        if (pick.SelectedIndex < 0 || refreshingDocumentGuide) return;
        beginnerSession.Plan.RequirementPositions[stage.Id] = pick.SelectedIndex;
        RefreshDocumentGuide();
        await SaveBeginnerDraftSafelyAsync();
    }

    private async Task moveDocumentRequirementAsync(BeginnerStage stage, DocumentRequirement[] items, int position, int delta)
    {
        // The new position is clamped to the list bounds: with 5 items, position 4 and delta +1
        // stays at 4. items must be non-empty, because with an empty array the upper bound is -1
        // and Math.Clamp throws.
        beginnerSession.Plan.RequirementPositions[stage.Id] = Math.Clamp(position + delta, 0, items.Length - 1);
        RefreshDocumentGuide();
        UpdateGuidedSummary();
        await SaveBeginnerDraftSafelyAsync();
    }

    private Task previousDocumentRequirementAsync(BeginnerStage stage, DocumentRequirement[] items, int position)
        => moveDocumentRequirementAsync(stage, items, position, -1);

    private Task nextDocumentRequirementAsync(BeginnerStage stage, DocumentRequirement[] items, int position)
        => moveDocumentRequirementAsync(stage, items, position, 1);

    private async Task confirmDocumentRequirementAsync(BeginnerStage stage, DocumentRequirement[] items, DocumentRequirement item, int position)
    {
        // The state is written before the move, so the refresh and save inside
        // moveDocumentRequirementAsync already include it.
        beginnerSession.Plan.RequirementStates[item.Id] = "confirmed";
        await moveDocumentRequirementAsync(stage, items, position, 1);
    }

    private async Task skipDocumentRequirementAsync(BeginnerStage stage, DocumentRequirement[] items, DocumentRequirement item, int position)
    {
        beginnerSession.Plan.RequirementStates[item.Id] = "skipped";
        // Skipping also turns off the requirement's automatic setting, which confirming does not.
        DisableAutomatic(item.Automatic);
        await moveDocumentRequirementAsync(stage, items, position, 1);
    }

    private async Task resetDocumentRequirementAsync(DocumentRequirement item)
    {
        // Removing the entry returns the requirement to its default state, and the position stays
        // where it is.
        beginnerSession.Plan.RequirementStates.Remove(item.Id);
        RefreshDocumentGuide();
        await SaveBeginnerDraftSafelyAsync();
    }

    private async Task runDocumentToolAsync(string tool)
    {
        if (tool == "轨道编辑") OpenBeginnerEditor();
        else await RunGuidedToolAsync(tool);
        // No requirement state is changed here. A requirement is marked only when
        // confirmDocumentRequirementAsync or skipDocumentRequirementAsync runs.
        beginnerNotice.Text = "处理后请预览结果，确认符合本项要求，再点击“我已核对”。关闭窗口不会自动记为完成。";
    }

    private static bool isDialogResult(TranscodeJob job, CreativeDialog dialog) => job.Source == dialog.Result;

    private void resetCompositionToCreativeResult(CompositionProject project, TranscodeJob job)
    {
        // Captions and dubbing belonged to the old timeline, so they are cleared before the tracks
        // are replaced.
        project.Captions.Cues.Clear();
        project.Captions.Events.Clear();
        project.DubbingTask = "";
        project.DubbingTracks.Clear();
        project.Tracks =
        [
            new CompositionTrack
            {
                Name = "视频 1",
                Clips = [new CompositionClip(Guid.NewGuid(), job.Source, job.Info, 0, 0, job.Info.Duration, false, null, false, 1, 0, 0, 1, "none", null, default, 0, 0, default, null, null)]
            },
            new CompositionTrack { Name = "音频 1", AudioOnly = true }
        ];
        // The selection points at the new single clip, so no stale Id from the discarded tracks
        // remains.
        compositionSelectedClip = project.Tracks[0].Clips[0].Id;
        compositionSelectedTrack = project.Tracks[0].Id;
        editCursor = 0;
    }

    private async Task showCreativeResultAsync(TranscodeJob job, CancellationToken token)
    {
        job.Filmstrip = await MediaAssets.FilmstripAsync(job.Info, token);
        // The check comes after the filmstrip await, so a cancelled call returns before the canvas
        // or track is touched.
        token.ThrowIfCancellationRequested();
        SetCanvasRatio("source");
        // The whole main track is replaced with one segment that runs from 0 to the source's full
        // duration.
        ApplyTrackEdit(_ => [new TrackSegment(job.Source, job.Info, 0, job.Info.Duration, false, null, false)]);
        selectedClip = 0;
        editCursor = 0;
        await ShowTrackAtAsync(0, false);
        status.Text = "画面改编成品已加入主轨道 · 可预览、撤销或导出";
    }
}
