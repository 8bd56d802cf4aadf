/*
 * Runs the window's single-video guided creation flow and reads and writes its multi-track project
 * files. The guided flow restores a saved session or a workspace plan. It turns one imported video
 * into a new one-clip composition, builds a recipe from the form, checks it and queues it on the
 * studio queue. It then publishes the completed task into a result folder that is cached in the
 * session. Shared fields such as beginnerTask, beginnerActionBusy, beginnerReady and current
 * decide which controls are enabled. Opening a project re-verifies every library file before the
 * live state is replaced in one step behind an undo snapshot, and the preview helpers derive
 * reduced plans, hash-named proxy paths and a cancellable background preparation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VideoWorkbench;

public sealed partial class MainWindow
{
    /// <summary>
    /// Puts three spaces between the step number and its text and renders the result at size 14 in
    /// light grey.
    /// </summary>
    private static TextBlock StepLabel(string number, string text) =>
        StartupModeDialog.Copy($"{number}   {text}", 14, "#E5E5E5");

    /// <summary>
    /// Dark rounded card with a thin border, placed 18 units below the element before it.
    /// </summary>
    private static Border BeginnerCard(UIElement content) => new()
    {
        Child = content,
        Padding = new Thickness(23),
        Margin = new Thickness(0, 18, 0, 0),
        CornerRadius = new CornerRadius(16),
        Background = ColorBrush("#1F1F1F"),
        BorderBrush = ColorBrush("#3C3C3C"),
        BorderThickness = new Thickness(1)
    };

    /// <summary>
    /// A task in "进行中" always counts as running, but one in "等待" counts only while the studio queue
    /// has not completed. A waiting task left behind by a finished queue therefore reads as idle
    /// and can be resumed. A null task gives false.
    /// </summary>
    private bool BeginnerRunning =>
        beginnerTask?.State == "进行中" || (beginnerTask?.State == "等待" && !studioQueue.Completion.IsCompleted);

    /// <summary>
    /// Fills the guided form from workspace-plan.json when workspaceOnly is set and that file
    /// exists, and otherwise from the normal saved session. A failed read is logged and shown as a
    /// notice, but initialisation still continues with the form's defaults.
    /// </summary>
    private async Task InitializeCreationModesAsync(bool workspaceOnly = false)
    {
        workspacePlanSession = workspaceOnly;
        try
        {
            beginnerSession = workspaceOnly && File.Exists(Path.Combine(StudioStorage.Root, "workspace-plan.json"))
                ? await StudioStorage.ReadAsync(Path.Combine(StudioStorage.Root, "workspace-plan.json"), () => new BeginnerSession())
                : await BeginnerSession.LoadAsync();
            if (workspaceOnly)
            {
                // A workspace plan must not resume or show an earlier task, so the task link,
                // result folder and in-memory task are all cleared.
                beginnerSession.TaskId = null;
                beginnerSession.ResultFolder = "";
                beginnerTask = null;
            }
            beginnerTitle.Text = beginnerSession.Title;
            // Index 1 means replacing the voice and index 0 keeps the original;
            // UpdateBeginnerRecipe and StartBeginnerAsync read the same index.
            beginnerRecipe.SelectedIndex = beginnerSession.ReplaceVoice ? 1 : 0;
            RefreshBeginnerVoices(beginnerSession.VoiceId);
            // Falls back to the first ratio entry when no entry matches the saved id.
            beginnerRatio.SelectedItem = beginnerRatio.Items
                .OfType<BeginnerRatio>()
                .FirstOrDefault(r => r.Id == beginnerSession.Ratio) ?? beginnerRatio.Items[0];
        }
        catch (Exception exception)
        {
            beginnerNotice.Text = "上次制作记录未能读取，可在任务中心查看。";
            Trace.TraceWarning("小白模式恢复失败：{0}", exception);
        }
        // Runs even after a failed read, so the plan area is always loaded.
        LoadBeginnerPlan();
        // Set only after the form is filled, because SetCreationMode, RequireBeginnerIdle and
        // UpdateBeginnerControls all check this flag.
        beginnerReady = true;
        if (beginnerMode && !diagnostic) WindowState = WindowState.Maximized;
        await RefreshBeginnerAsync();
        // The timer is started only for a full session, not for a workspace-only plan.
        if (!workspaceOnly)
        {
            beginnerTimer.Start();
        }
    }

    /// <summary>
    /// A null guide counts as not visible, so this call shows it; a visible guide is hidden.
    /// </summary>
    private Task ChooseCreationModeAsync() => SetWorkspaceGuideVisibleAsync(workspaceGuide?.Visibility != Visibility.Visible);

    /// <summary>
    /// Switches between the editor view and the guided view. Entering guided mode pauses preview
    /// playback. If the composition proxy was playing, its position is first copied into
    /// editCursor, clamped to 0 through the duration.
    /// </summary>
    private void SetCreationMode(bool beginner)
    {
        if (beginnerInlineEditor) CloseBeginnerEditor();
        beginnerMode = beginner;
        if (editorModeView is not null)
            editorModeView.Visibility = beginner ? Visibility.Collapsed : Visibility.Visible;
        if (beginnerModeView is not null)
            beginnerModeView.Visibility = beginner ? Visibility.Visible : Visibility.Collapsed;
        if (beginner)
        {
            if (beginnerReady) SyncBeginnerRatio();
            if (previewPlaying && compositionProxyPlaying && composition is not null)
            {
                editCursor = Math.Clamp(media.Position.TotalSeconds, 0, composition.Duration);
            }
            media.Pause();
            previewPlaying = false;
            previewPendingPlay = false;
            play.Content = "▶";
            if (IsLoaded && !diagnostic)
                WindowState = WindowState.Maximized;
        }
    }

    /// <summary>
    /// The selected id is the preferred argument, else the brand style's preferred voice, else the
    /// voice in the saved settings, and the first listed voice is used if none of these match. If
    /// the list cannot be read, or is empty so that First throws, the built-in catalog voices are
    /// shown instead and the first is selected.
    /// </summary>
    private void RefreshBeginnerVoices(string? preferred = null)
    {
        try
        {
            var voices = MultiRoleProduction.Voices();
            beginnerVoice.ItemsSource = voices;
            string selected = preferred ?? BrandStyles.PreferredVoice()?.Id ?? TornerexSettings.Load().Voice;
            beginnerVoice.SelectedItem = voices.FirstOrDefault(v => v.Id == selected) ?? voices.First();
        }
        catch (Exception exception)
        {
            beginnerVoice.ItemsSource = TornerexCatalog.Voices
                .Select(v => new DubbingVoice(v.Id, v.Name, false))
                .ToArray();
            beginnerVoice.SelectedIndex = 0;
            beginnerNotice.Text = "已保存的声音暂时无法读取，可以先使用列表中的声音。";
            Trace.TraceWarning("小白声音列表读取失败：{0}", exception);
        }
    }

    private void UpdateBeginnerRecipe()
    {
        beginnerVoiceFields.Visibility = beginnerRecipe.SelectedIndex == 1
            ? Visibility.Visible : Visibility.Collapsed;
        UpdateGuidedSummary();
    }

    /// <summary>
    /// Throws an IOException when the mode is not ready, editing is locked, or a task counts as
    /// running.
    /// </summary>
    private void RequireBeginnerIdle()
    {
        if (!beginnerReady || !EditUnlocked || BeginnerRunning)
            throw new IOException("请先等待当前制作完成，或暂停后再操作。");
    }

    /// <summary>
    /// Accepts exactly one path, and it must not be a folder. The file is imported through
    /// AddPathsAsync and must turn out to be a video lasting 1 to 600 seconds. It becomes the only
    /// clip on the first track of a new engaged project, and the session, task and pending publish
    /// are all reset.
    /// </summary>
    private async Task ImportBeginnerAsync(string[] paths)
    {
        RequireBeginnerIdle();
        if (paths.Length != 1 || Directory.Exists(paths[0]))
            throw new IOException("小白模式一次制作一个视频，请选择一个视频文件。");
        // The studio is saved before the current material is replaced.
        await SaveStudioAsync("小白模式换素材前", true);
        beginnerNotice.Text = "正在检查视频，请稍候。";
        await AddPathsAsync(paths);
        string source = Path.GetFullPath(paths[0]);
        // Matches the job's Source to the full path without regard to case. If no job matches,
        // info stays null and the video check below rejects the file.
        VideoInfo? info = jobs.FirstOrDefault(j => string.Equals(j.Source, source, StringComparison.OrdinalIgnoreCase))?.Info;
        if (info is not { Kind: MediaKind.Video })
            throw new IOException("这个文件不是可用的视频，请重新选择。");
        if (info.Duration is < 1 or > 600)
            throw new IOException("小白模式支持1秒到10分钟的视频，更长的内容请先在大师模式分段。");
        var project = new CompositionProject { Engaged = true };
        project.Tracks[0].Clips.Add(new CompositionClip(
            Guid.NewGuid(), info.Path, info, 0, 0, info.Duration, false, null));
        await ApplyPreparedCompositionAsync(project, project.Tracks[0].Id, "已选择小白模式素材。");
        beginnerSession = new BeginnerSession();
        beginnerTask = null;
        beginnerPublishing = null;
        LoadBeginnerPlan();
        // The title is the file name without its extension, cut to at most 40 characters, so a
        // 55-character name keeps only its first 40.
        beginnerTitle.Text = Path.GetFileNameWithoutExtension(info.Path)[..Math.Min(40, Path.GetFileNameWithoutExtension(info.Path).Length)];
        beginnerNotice.Text = "视频已就绪。标题会用于制作封面，可以直接修改。";
        await beginnerSession.SaveAsync();
        await SaveStudioAsync("小白模式选择素材", true);
    }

    /// <summary>
    /// A task in "已暂停", "未完成" or "等待" is resumed by setting it back to waiting and restarting the
    /// queue, and a task in "已完成" is refused. Otherwise a recipe is built from the form, checked
    /// and queued inside WorkAsync. A new session then records the task id and form values.
    /// </summary>
    private async Task StartBeginnerAsync()
    {
        RequireBeginnerIdle();
        if (beginnerInlineEditor) CloseBeginnerEditor();
        await SaveBeginnerDraftAsync();
        if (beginnerTask is { State: "已暂停" or "未完成" or "等待" })
        {
            var task = beginnerTask;
            if (!File.Exists(task.Request))
                throw new IOException("制作记录已找不到，请点击“新建制作”重新开始。");
            task.State = "等待";
            task.Error = "";
            await StudioTasks.SaveAsync(task);
            studioQueue.Start();
            beginnerNotice.Text = "正在继续制作，已经完成的步骤会保留。";
            return;
        }
        if (beginnerTask?.State == "已完成")
            throw new IOException("这条作品已经完成。需要另一条作品时，请点击“新建制作”。");
        var document = StudioDocument();
                // Falls back to the first catalog voice when no voice is selected.
                var voice = beginnerVoice.SelectedItem as DubbingVoice
            ?? new DubbingVoice(TornerexCatalog.Voices[0].Id, TornerexCatalog.Voices[0].Name, false);
        // Uses "source" when no ratio is selected.
        var ratio = (beginnerRatio.SelectedItem as BeginnerRatio)?.Id ?? "source";
        var recipe = BeginnerProduction.Recipe(
            document, beginnerTitle.Text,
            beginnerRecipe.SelectedIndex == 1, voice, ratio,
            ReadBeginnerPlan());
        beginnerNotice.Text = "正在检查视频和制作条件，请稍候。";
        await SaveStudioAsync("小白模式制作前", true);
        // queued is set only at the end of the body. If WorkAsync returns without finishing the
        // body, the check after the call reports that nothing started.
        bool queued = false;
        await WorkAsync(async token =>
        {
            await BeginnerProduction.CheckAsync(document, recipe, token, true);
            // Cancellation is checked after the recipe check and before anything is queued, so a
            // cancelled run adds no task.
            token.ThrowIfCancellationRequested();
            var workspaceTask = await StudioQueue.AddCreationAsync(document, recipe);
            beginnerTask = workspaceTask;
            beginnerSession = new BeginnerSession
            {
                TaskId = beginnerTask.Id,
                Title = recipe.Title,
                ReplaceVoice = recipe.Dubbing,
                VoiceId = recipe.Voice.Voice.Id,
                Ratio = recipe.Output.AspectRatio,
                Plan = ReadBeginnerPlan()
            };
            await beginnerSession.SaveAsync();
            queued = true;
        }, "处理当前工程");
        if (!queued) throw new IOException("制作未开始，请在当前操作结束后重新点击开始制作。");
        studioQueue.Start();
        beginnerNotice.Text = "已开始制作。可以留在这里查看进度，也能切换到大师模式。";
    }

    /// <summary>
    /// Asks StudioTasks to pause the task. If that returns false while the task is still waiting,
    /// the task is marked "已暂停" here and saved.
    /// </summary>
    private async Task PauseBeginnerAsync()
    {
        if (beginnerTask is null) return;
        var paused = StudioTasks.Pause(beginnerTask.Id);
        if (!paused && beginnerTask.State == "等待")
        {
            beginnerTask.State = "已暂停";
            await StudioTasks.SaveAsync(beginnerTask);
        }
        beginnerNotice.Text = "正在暂停，完成的内容会保留。";
    }

    /// <summary>
    /// Returns the cached result folder while its 视频.mp4 still exists. Otherwise the completed task
    /// is published, and beginnerPublishing lets repeated calls share one publish. The folder is
    /// stored only if the session was not replaced during the await, so a newer session is never
    /// given an older result.
    /// </summary>
    private async Task<string> BeginnerResultAsync()
    {
        if (beginnerTask is not { State: "已完成" })
            throw new IOException("请等制作完成后查看成品。");
        if (beginnerSession.ResultFolder.Length > 0 &&
            File.Exists(Path.Combine(beginnerSession.ResultFolder, "视频.mp4"))) return beginnerSession.ResultFolder;
        var session = beginnerSession;
        beginnerPublishing ??= BeginnerProduction.PublishAsync(beginnerTask);
        string folder = await beginnerPublishing;
        if (ReferenceEquals(session, beginnerSession))
        {
            session.ResultFolder = folder;
            await session.SaveAsync();
        }
        return folder;
    }

    /// <summary>
    /// Posts the refresh to the window's dispatcher without awaiting it, so the refresh runs on the
    /// UI thread and the caller is not held up.
    /// </summary>
    private void BeginnerTasksChanged() => _ = Dispatcher.BeginInvoke(RefreshBeginnerAsync);

    /// <summary>
    /// Recomputes the enabled state of every guided control. Idle requires readiness and no guided
    /// action, no current operation, and no logout or exit in progress. Form fields can be edited
    /// only until a task exists.
    /// </summary>
    private void UpdateBeginnerControls()
    {
        UpdateGuidedControls();
        bool idle = beginnerReady && !beginnerActionBusy && current == null && !loggingOut && !exiting;
        bool running = BeginnerRunning;
        bool has = beginnerTask != null;
        bool done = beginnerTask?.State == "已完成";
        beginnerAdd.IsEnabled = idle && !running && !has;
        beginnerNew.IsEnabled = idle && has && !running;
        beginnerRecipe.IsEnabled = beginnerTitle.IsEnabled =
            beginnerVoiceFields.IsEnabled = beginnerRatio.IsEnabled = idle && !has;
        beginnerStart.Content = has && !done ? "继续制作" : "一键开始制作";
        // Example: a task in "已暂停" that is not running gives has=true and done=false, so Start is
        // enabled and reads 继续制作.
        beginnerStart.IsEnabled = idle && !running && !done && (composition?.Clips.Any() == true || has);
        beginnerPause.IsEnabled = idle && running;
        beginnerPreview.IsEnabled = beginnerFolder.IsEnabled = idle && done;
        // Refine needs either clips in the composition or a task whose result is not empty; a null
        // task counts as having no result.
        beginnerRefine.IsEnabled = idle && !running && (composition?.Clips.Any() == true || beginnerTask?.Result.Length > 0);
        RefreshWizardPresentation();
        beginnerBusy.IsIndeterminate = running || beginnerActionBusy;
        beginnerBusy.Visibility = running || beginnerActionBusy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Runs one guided action at a time and returns at once if another is busy or the window is
    /// exiting. A cancellation shows a paused notice. Any other exception becomes user text, which
    /// is also copied into the workspace plan dialog when that dialog is open. The busy flag is
    /// cleared in finally.
    /// </summary>
    private async Task BeginnerActionAsync(Func<Task> action)
    {
        if (beginnerActionBusy || exiting) return;
        beginnerActionBusy = true;
        UpdateBeginnerControls();
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
            beginnerNotice.Text = "操作已暂停，已经完成的内容保留。";
        }
        catch (Exception exception)
        {
            beginnerNotice.Text = StudioUserText.Reason(exception);
            if (workspacePlanDialog is not null) workspacePlanDialog.Message.Text = beginnerNotice.Text;
        }
        finally
        {
            beginnerActionBusy = false;
            UpdateBeginnerControls();
            UpdateGuidedSummary();
        }
    }

    /// <summary>
    /// Refused while an operation is running. Only the project description is written, and the
    /// media files stay where they are.
    /// </summary>
    private async Task SaveCompositionProjectAsync()
    {
        if (current is not null) throw new ArgumentException("请等待当前操作结束。");
        ActivateComposition();
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "保存多轨道项目",
            Filter = "多轨道项目|*.vwbproject",
            FileName = "视频项目.vwbproject",
            AddExtension = true
        };
        if (dialog.ShowDialog(this) is true)
        {
            await WriteCompositionProjectAsync(dialog.FileName);
            status.Text = "项目已保存，素材文件保留在原位置。";
        }
    }

    /// <summary>
    /// Records a clone of the composition, the probed library entries, aspect ratio, cursor, export
    /// options and waveform flag, then validates the document. The target path is refused if it
    /// equals any library file's full path, compared without regard to case, so a project file can
    /// never overwrite a source.
    /// </summary>
    private Task WriteCompositionProjectAsync(string path)
    {
        var document = new CompositionDocument
        {
            Project = composition!.Clone(),
            Library = jobs.Where(j => j.Info is not null).Select(j => j.Info!).ToList(),
            AspectRatio = ReadOptions().AspectRatio,
            Cursor = editCursor,
            ExportOptions = ReadOptions(),
            Waveforms = showWaveforms
        };
        document.Validate();
        if (document.Library.Any(i => string.Equals(
            Path.GetFullPath(i.Path), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)))
            throw new IOException("项目文件不能覆盖素材。");
        return JsonStore.SaveAsync(path, document);
    }

    private Task OpenCompositionProjectAsync()
    {
        if (!EditUnlocked) throw new ArgumentException("请先新建批次或等待当前操作结束。");
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "打开多轨道项目",
            Filter = "多轨道项目|*.vwbproject"
        };
        // Cancelling the dialog completes without doing anything.
        return dialog.ShowDialog(this) is true ? ReadCompositionProjectAsync(dialog.FileName) : Task.CompletedTask;
    }

    /// <summary>
    /// Reads a project of at most 10 MB (10,485,760 bytes), parsing and validating it off the UI
    /// thread. If any referenced file is missing, a TransportDialog offers a repaired document, and
    /// declining returns false. Each library entry is re-verified inside WorkAsync before any
    /// window state changes, so a failed check leaves the current project as it was.
    /// </summary>
    private async Task<bool> ReadCompositionProjectAsync(string path)
    {
        if (new FileInfo(path).Length > 10 * 1024 * 1024)
            throw new IOException("项目文件超过10MB限制。");
        var document = await Task.Run(async () =>
        {
            var parsed = JsonSerializer.Deserialize<CompositionDocument>(await File.ReadAllTextAsync(path).ConfigureAwait(false), JsonStore.Options)
                ?? throw new IOException("项目文件为空。");
            parsed.Validate();
            return parsed;
        });
        if (ProjectTransport.Files(document).Any(p => !File.Exists(p)))
        {
            var recover = new TransportDialog(document) { Owner = this };
            activeStudioDialog = recover;
            try
            {
                bool accepted = recover.ShowDialog() == true;
                // Completion is awaited after the modal closes and before Result is read.
                await recover.Completion;
                if (!accepted || recover.Result is not { } repaired)
                    return false;
                document = repaired;
            }
            finally
            {
                activeStudioDialog = null;
            }
        }
        var loaded = new List<TranscodeJob>();
        // The undo snapshot is taken before anything changes and includes a copy of the library
        // list and the preview path.
        var before = TrackState() with
        {
            Library = [.. jobs], Preview = previewPath
        };
        var known = jobs.Where(j => j.Info is not null)
            .ToDictionary(j => j.Source, StringComparer.OrdinalIgnoreCase);
        bool verifiedLibrary = false;
        await WorkAsync(async token =>
        {
            foreach (var info in document.Library)
            {
                var existing = known.GetValueOrDefault(info.Path);
                // An entry skips probing only when it equals the existing job's info and the
                // file's size and UTC write ticks match the saved values. Any other entry is
                // probed again and must equal the saved info exactly.
                bool unchanged = await Task.Run(() =>
                {
                    var file = new FileInfo(info.Path);
                    return existing?.Info == info && file.Exists &&
                        file.Length == info.Bytes && file.LastWriteTimeUtc.Ticks == info.ModifiedTicks;
                }, token);
                if (!unchanged && await new Transcoder().ProbeAsync(info.Path, token) != info)
                    throw new IOException("素材已更改或丢失：" + Path.GetFileName(info.Path));
                // The original source, thumbnail and filmstrip are reused only for unchanged
                // entries; the others get new images below.
                loaded.Add(new TranscodeJob
                {
                    Source = info.Path, Info = info, Status = "已就绪",
                    OriginalSource = unchanged ? existing!.OriginalSource : "",
                    Thumbnail = unchanged ? existing!.Thumbnail : null,
                    Filmstrip = unchanged ? existing!.Filmstrip : null
                });
            }
            verifiedLibrary = true;
        }, "处理当前工程");
        // Reached when WorkAsync returned without running the verification to its end.
        if (!verifiedLibrary) throw new IOException("已有其他操作正在进行，原工程未改变；请在操作结束后重新应用结果。");
        ClearPreview();
        trackUndo.Push(before);
        trackRedo.Clear();
        // From here the live state is swapped: redo history and segments are dropped, the library
        // is replaced, and the selection moves to the first track and first clip.
        trackSegments.Clear();
        jobs.Clear();
        foreach (var job in loaded) jobs.Add(job);
        compositionSelection.Clear();
        composition = document.Project.Clone();
        compositionSelectedTrack = composition.Tracks[0].Id;
        compositionSelectedClip = composition.Clips.FirstOrDefault()?.Id;
        // Jobs that lack a thumbnail or filmstrip are queued for new images, along with whether
        // any clip uses that source.
        foreach (var job in loaded.Where(j => j.Thumbnail is null || j.Filmstrip is null))
            QueueImportThumbnail(job, composition.Clips.Any(c => c.Source == job.Source));
        if (document.ExportOptions is not null) settings = document.ExportOptions;
        if (document.Waveforms is { } waveforms) showWaveforms = waveforms;
        // Applied after the export options, so the document's aspect ratio overrides the one
        // stored in them.
        settings.AspectRatio = document.AspectRatio;
        // Only the upper bound is applied, so a saved 90 s cursor in a 60 s project becomes 60.
        editCursor = Math.Min(document.Cursor, composition.Duration);
        compositionPreviewActive = true;
        CompositionChanged();
        UpdatePreviewFrame();
        status.Text = "多轨道项目已打开，可继续编辑；撤销可恢复之前的项目。";
        return true;
    }

    /// <summary>
    /// Prepares smooth preview media in the background for compositions of up to 60 seconds. A new
    /// key cancels the previous job, and the new job waits 800 ms first, so quick successive edits
    /// cancel it before any real work starts.
    /// </summary>
    private void PrepareSmoothPreview()
    {
        if (diagnostic || composition is null || exiting || loggingOut ||
            !PreviewMedia.Settings().Enabled)
            return;
        var project = composition.Clone();
        if (project.Duration > 60) return;
        // The key covers the distinct clip infos plus the preview identity, so trimming or moving
        // clips of the same media keeps the same key.
        string identity = CreatorProduction.Key(new
        {
            Infos = project.Clips.Select(c => c.Info).Distinct().ToArray(), PreviewMedia.Identity
        });
        // The same key is not restarted unless its last task faulted.
        if (smoothPreviewIdentity == identity && !smoothPreviewTask.IsFaulted) return;
        smoothPreviewCancellation?.Cancel();
        smoothPreviewIdentity = identity;
        var cancellation = new CancellationTokenSource();
        smoothPreviewCancellation = cancellation;
        smoothPreviewTask = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(800, cancellation.Token);
                await PreviewMedia.PrepareAsync(project, _ => { }, cancellation.Token, false);
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                Trace.TraceWarning("自动准备预览未完成：{0}", exception.Message);
                // Clearing the identity lets the next call retry the same composition.
                smoothPreviewIdentity = "";
            }
            finally
            {
                // The shared field is cleared only if no newer job has replaced it, and this job's
                // source is disposed either way.
                if (ReferenceEquals(smoothPreviewCancellation, cancellation))
                    smoothPreviewCancellation = null;
                cancellation.Dispose();
            }
        });
    }

    private void CancelCompositionPreview() { compositionPreviewCancellation?.Cancel(); }

    /// <summary>
    /// Uses the aspect of the first non-audio clip, or 16:9 (about 1.778) when there is no such
    /// clip or no composition.
    /// </summary>
    private double CompositionOriginalAspect =>
        composition?.Clips.FirstOrDefault(c => c.Info.Kind != MediaKind.Audio)?.Info.DisplayAspect ?? 16d / 9;

    /// <summary>
    /// Scales the export plan so its shorter side equals previewQuality. When previewQuality is 0,
    /// the full shorter side is kept, capped at 540 for compositions over 60 seconds. Both sides
    /// are rounded to even numbers of at least 2. With a 1920x1080 plan, quality 0 and 90 seconds,
    /// the ratio is 540/1080 = 0.5, giving 960x540; with quality 720 the result is 1280x720.
    /// </summary>
    private TranscodePlan CompositionPreviewPlan()
    {
        // Falls back to the first clip of any kind, and First throws when the composition has no
        // clips.
        var visual = composition!.Clips.FirstOrDefault(c => c.Info.Kind != MediaKind.Audio)?.Info
            ?? composition.Clips.First().Info;
        var full = TranscodePlan.Create(visual, ReadOptions());
        int cap = previewQuality == 0 && composition.Duration > 60 ? 540 : int.MaxValue;
        double ratio = (double)(previewQuality == 0 ? Math.Min(cap, Math.Min(full.Width, full.Height)) : previewQuality)
            / Math.Min(full.Width, full.Height);
        return new TranscodePlan(
            Math.Max(2, (int)Math.Round(full.Width * ratio / 2) * 2),
            Math.Max(2, (int)Math.Round(full.Height * ratio / 2) * 2), "30", 2, 2);
    }

    /// <summary>
    /// Names the proxy by the SHA-256 of the tracks, captions, plan, suffix and preview identity
    /// serialized to JSON. Identical inputs map to the same file, and any change to them gives a
    /// new name.
    /// </summary>
    private string CompositionCachePath(CompositionProject project, TranscodePlan plan, string suffix)
    {
        Directory.CreateDirectory(proxyFolder);
        string payload = JsonSerializer.Serialize(new { project.Tracks, project.Captions, plan, suffix, identity = PreviewMedia.Identity }, JsonStore.Options);
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(payload)));
        return Path.Combine(proxyFolder, "composition-" + hash + ".mp4");
    }

    /// <summary>
    /// Does nothing without clips. Otherwise it stops prefetch and playback, marks the composition
    /// preview active, asks for smooth-preview preparation, and starts a fresh still render at the
    /// given time.
    /// </summary>
    private void QueueCompositionPreview(double at)
    {
        if (composition is null || !composition.Clips.Any() || exiting || loggingOut) return;
        StopCompositionPrefetch();
        media.Pause();
        previewPlaying = false;
        previewPendingPlay = false;
        compositionPreviewActive = true;
        compositionProxyPlaying = false;
        play.Content = "▶";
        PrepareSmoothPreview();
        // The earlier still render is cancelled before the new source replaces the field, so only
        // the latest request keeps an uncancelled token.
        CancelCompositionPreview();
        var cancellation = new CancellationTokenSource();
        compositionPreviewCancellation = cancellation;
        compositionPreviewTask = RefreshCompositionStillAsync(at, cancellation);
    }
}
