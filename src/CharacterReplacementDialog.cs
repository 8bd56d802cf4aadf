/*
 * Hosts a dialog that replaces the person in one video clip using a chosen photo, a treatment
 * mode, a preview time and a box drawn on a still frame. Every action first calls Sync, which
 * checks the controls and copies them into the shared options object. Work then runs through Begin
 * with a cancellation token. The shared fields preview and full hold generated output paths. Each
 * later step re-checks them through CharacterReplacement.RestoreAsync before moving on: short
 * draft, then full result, then apply to the track. Any edit to an input calls Invalidate, which
 * clears both paths.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VideoWorkbench;

internal sealed class CharacterReplacementDialog : UtilityDialog
{
    /// <summary>
    /// Saved settings that Sync rewrites before each job; processing and RestoreAsync read these
    /// values, not the controls.
    /// </summary>
    private readonly CharacterOptions options;
    private readonly ComboBox clips;
    private readonly ComboBox treatment;
    private readonly TextBox photo;
    private readonly TextBox position;
    private readonly Image reference;
    private readonly PictureSelection selection;
    private readonly MediaElement playback;
    /// <summary>
    /// Paths of the draft and full outputs; null means not generated yet or cleared by an input
    /// change.
    /// </summary>
    private string? preview;
    private string? full;
    internal CharacterReplacementDialog(CompositionDocument document, System.Guid selected = default,
        string? folder = null) : base("智能换人", "选择人物照片，替换视频中人物的形象，尽量沿用原画面、动作和镜头。原声音、轨道顺序与可编辑字幕保留。" +
        "先看短段效果，再生成完整结果；确认满意后才应用。", "character", document, folder)
    {
        options = LoadOptions<CharacterOptions>(() => new());
        // A saved ClipId takes precedence over the selected argument unless it is Guid.Empty; only
        // video clips are offered.
        clips = CreatorControls.Clips(Document, clip => clip.Info.Kind == MediaKind.Video, options.ClipId == System.Guid.Empty ? selected : options.ClipId);
        treatment = new() { ItemsSource = new[] { "保留服装，替换面容", "替换人物整体形象" } };
        // Index 0 means FaceOnly; Sync applies the reverse mapping, so the order of the two items
        // must not change.
        treatment.SelectedIndex = options.FaceOnly ? 0 : 1;
        photo = new() { Text = options.Photo };
        position = new() { Text = AdvancedProduction.N(options.PreviewAt) };
        reference = new()
        {
            Height = 185,
            MaxWidth = 235,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new(0, 12, 0, 12)
        };
        selection = new() { Height = 300, Margin = new(0) };
        playback = new()
        {
            Height = 300,
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Close,
            Stretch = Stretch.Uniform,
            Visibility = Visibility.Collapsed
        };
        Width = 1120;
        Height = 820;
        var selectors = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
        StudioDialog.Field(selectors, "选择视频", clips);
        StudioDialog.Field(selectors, "替换范围", treatment);
        StudioDialog.Field(selectors, "预览位置（秒）", position);
        Body.Children.Add(selectors);
        var layout = new Grid { Margin = new(0, 12, 0, 4) };
        layout.ColumnDefinitions.Add(new() { Width = new(260) });
        layout.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        var picturePanel = new StackPanel { Margin = new(0, 0, 20, 0) };
        picturePanel.Children.Add(StudioDialog.Text("参考人物"));
        photo.MinHeight = 40;
        photo.ToolTip = "人物照片路径";
        picturePanel.Children.Add(photo);
        var pictureButton = new Button
        {
            Content = "选择人物照片",
            MinHeight = 40,
            Margin = new(0, 8, 0, 0),
            Padding = new(16, 8, 16, 8)
        };
        picturePanel.Children.Add(pictureButton);
        picturePanel.Children.Add(reference);
        layout.Children.Add(picturePanel);
        var previewPanel = new StackPanel();
        Grid.SetColumn(previewPanel, 1);
        previewPanel.Children.Add(StudioDialog.Text("原画面 / 处理效果"));
        var previewArea = new Grid { Height = 300, Background = Brushes.Black };
        // The frame selector and the player share one grid cell; Play, Refresh and Invalidate
        // toggle their visibility so only one shows.
        previewArea.Children.Add(selection);
        previewArea.Children.Add(playback);
        previewPanel.Children.Add(previewArea);
        layout.Children.Add(previewPanel);
        Body.Children.Add(layout);
        pictureButton.Click += (_, _) =>
        {
            // Ignored while busy, because setting photo.Text fires Invalidate and would clear the
            // results of a running job.
            if (Busy) return;
            var picture = new OpenFileDialog { Filter = "人物照片|*.jpg;*.jpeg;*.png;*.bmp;*.webp" };
            if (picture.ShowDialog(DialogOwner) == true) photo.Text = picture.FileName;
        };
        Body.Children.Add(StudioDialog.Text("框选范围需覆盖所选人物在整段中的位置，范围内只能有一个清晰人物。" +
            "只替换面容时，可框选头部，更好保留服装和文字；遮挡、出框或切镜内容请先分段。"));
        selection.Box = options.Box;
        Body.Children.Add(StudioDialog.Text("支持2秒至2分钟的清晰人物片段，较长内容请先分段。生成使用典名账号，可能产生费用；完整处理需要等待，满意后再应用。" +
            "长发遮住身体时建议选择整体形象。"));
        Command("刷新原画面", () => Refresh(), false);
        // Draft and final outputs are separate; changing a source or range
        // invalidates both preview and apply state until their inputs match.
        Command("生成短段效果", () =>
        {
            RequireIdle();
            Sync();
            Begin(options, async token =>
            {
                preview = await CharacterReplacement.ProcessAsync(CreatorControls.Clip(Document, clips), options, true, Folder, Progress, token);
                Play(preview);
                Message.Text = "短段效果已生成。请核对面部、动作、背景和字幕，满意后再生成完整结果。";
            });
            return Task.CompletedTask;
        }, false);
        Command("生成完整结果", () =>
        {
            RequireIdle();
            Sync();
            // A restored full result can exist without a draft, so either one is enough to
            // continue.
            if (preview is null && full is null)
                throw new IOException("请先生成短段效果，确认人物与背景自然后再继续。");
            Begin(options, async token =>
            {
                var clip = CreatorControls.Clip(Document, clips);
                Message.Text = "正在核对当前照片和片段。";
                // Re-checks the cached outputs against the current options; if neither comes back,
                // the inputs no longer match the draft that was reviewed.
                var restored = await CharacterReplacement.RestoreAsync(clip, options, Folder, token);
                if (restored.Preview is null && restored.Full is null)
                    throw new IOException("照片或片段已变化，请重新生成短段效果，再继续完整处理。");
                full = await CharacterReplacement.ProcessAsync(clip, options, false, Folder, Progress, token);
                Play(full);
                Message.Text = "完整结果已准备好。请播放核对，满意后点击“应用到轨道”。";
            });
            return Task.CompletedTask;
        }, false);
        Command("播放原片", () =>
        {
            RequireIdle();
            Sync();
            Begin(options, async token =>
            {
                var clip = CreatorControls.Clip(Document, clips);
                Play(await AdvancedProduction.VideoAsync(clip, Path.Combine(Folder, "原片试听", CreatorProduction.Key(clip)), token));
            });
            return Task.CompletedTask;
        }, false);
        Command("播放效果", () =>
        {
            RequireIdle();
            // Prefers the full result over the draft.
            Play(full ?? preview ?? throw new IOException("请先生成处理效果。"));
            return Task.CompletedTask;
        }, false);
        Command("停止播放", () =>
        {
            playback.Stop();
            return Task.CompletedTask;
        }, false);
        Command("应用到轨道", () =>
        {
            RequireIdle();
            Sync();
            string output = full ?? throw new IOException("请先生成并检查完整结果，再应用到轨道。");
            Begin(options, async token =>
            {
                Message.Text = "正在核对当前照片和片段。";
                var restored = await CharacterReplacement.RestoreAsync(CreatorControls.Clip(Document, clips), options, Folder, token);
                if (restored.Full != output)
                    throw new IOException("照片或片段已变化，请重新查看短段效果，确认后再应用。");
                var project = await AdvancedProduction.ReplaceVideoAsync(Document.Project, options.ClipId, output, false,
                    token, false);
                // The new document keeps the current aspect ratio, cursor and library and only
                // swaps in the edited project.
                Result = StudioStorage.Document(project, Document.AspectRatio, Document.Cursor, Document.Library);
            });
            return Task.CompletedTask;
        }, true);
        // These handlers are attached after every control has its initial value, so building the
        // dialog does not clear anything; from then on, any input change drops both outputs.
        clips.SelectionChanged += (_, _) => Invalidate();
        treatment.SelectionChanged += (_, _) => Invalidate();
        position.TextChanged += (_, _) => Invalidate();
        selection.SelectionChanged += Invalidate;
        photo.TextChanged += (_, _) =>
        {
            Invalidate();
            // Only these three exception types are caught; a missing file just clears the
            // thumbnail without a message.
            try { reference.Source = File.Exists(photo.Text) ? CreatorControls.Picture(photo.Text) : null; }
            catch (Exception exc) when (exc is IOException or NotSupportedException or ArgumentException)
            { reference.Source = null; Message.Text = "这张照片暂时无法显示，请选择其他清晰照片。"; }
        };
        // On first show, the reference thumbnail is loaded and Refresh(true) restores any outputs
        // that still match the saved options; any failure is shown as text instead of being
        // thrown.
        Loaded += async (_, _) =>
        {
            try
            {
                if (File.Exists(photo.Text)) reference.Source = CreatorControls.Picture(photo.Text);
                await Refresh(true);
            }
            catch (Exception exc) { Message.Text = StudioUserText.Reason(exc); }
        };
        Closed += (_, _) =>
        {
            // Stopping and clearing the source on close leaves the element holding no media.
            playback.Stop();
            playback.Source = null;
        };
    }

    /// <summary>
    /// Drops both output paths and returns the preview area to the frame selector, so play and
    /// apply need fresh or re-restored results.
    /// </summary>
    private void Invalidate()
    {
        preview = null;
        full = null;
        playback.Stop();
        playback.Source = null;
        playback.Visibility = Visibility.Collapsed;
        selection.Visibility = Visibility.Visible;
    }

    private void Sync()
    {
        var clip = CreatorControls.Clip(Document, clips);
        // Validation runs before any assignment, so options change all or nothing. For example,
        // with a 10 s clip, 9.5 passes, while 10, -1, NaN or Infinity throw.
        if (!double.TryParse(position.Text, out double at) || !double.IsFinite(at) || at < 0 || at >= clip.Duration)
            throw new IOException("请填写片段内的有效预览位置。");
        options.ClipId = clip.Id;
        options.Photo = photo.Text.Trim();
        // ToArray stores a separate copy, so later box edits reach options only through the next
        // Sync.
        options.Box = selection.Box.ToArray();
        options.PreviewAt = at;
        options.FaceOnly = treatment.SelectedIndex == 0;
    }

    /// <summary>
    /// Returns a completed task at once; the frame extraction itself runs inside Begin.
    /// </summary>
    private Task Refresh(bool restore = false)
    {
        RequireIdle();
        Sync();
        Begin(options, async token =>
        {
            var clip = CreatorControls.Clip(Document, clips);
            // The folder key combines the clip and the preview time, so each clip and time pair
            // gets its own still-frame folder.
            string folder = Path.Combine(Folder, "框选画面",
                CreatorProduction.Key(new { clip, options.PreviewAt }));
            string quality = await ExtensionProduction.PrepareAsync(clip, folder, true, options.PreviewAt, token);
            selection.Show(await CreatorControls.PosterAsync(quality, folder, token));
            playback.Stop();
            playback.Visibility = Visibility.Collapsed;
            selection.Visibility = Visibility.Visible;
            // Only the load path asks for restore; the refresh button keeps the current preview
            // and full values.
            if (restore)
            {
                var restored = await CharacterReplacement.RestoreAsync(clip, options, Folder, token);
                preview = restored.Preview;
                full = restored.Full;
            }
            Message.Text = full is not null ? "已恢复完整结果，可播放检查，满意后应用到轨道。" :
                preview is not null ? "已恢复短段效果，可播放检查，满意后生成完整结果。" : "已显示原画面，请选择人物照片并框选要替换的人物。";
        });
        return Task.CompletedTask;
    }

    private void Play(string path)
    {
        selection.Visibility = Visibility.Collapsed;
        playback.Visibility = Visibility.Visible;
        playback.Stop();
        // GetFullPath turns a relative output path into an absolute one, which the Uri constructor
        // needs.
        playback.Source = new(Path.GetFullPath(path));
        playback.Play();
    }
}
