/*
 * Builds a dialog that redoes one part of a composition: a dubbing sentence, a video clip or the
 * project cover, chosen by a mode box whose indexes 0, 1 and 2 map to "voice", "video" and
 * "cover". Options from LoadOptions seed every control. PopulateClips refills the clip list and
 * shows only the fields for the current mode. In voice mode, choosing a clip loads that sentence's
 * text from the dubbing project unless the user has typed in the meantime. The command gathers the
 * controls into LocalRedoOptions and passes them to Begin, which calls the matching
 * LocalRedoProduction method and stores its result.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace VideoWorkbench;

/// <summary>Local repair dialog for sentences, clips and the project cover.</summary>
internal sealed class LocalRedoDialog : UtilityDialog {
    /// <summary>
    /// Holds the latest sentence-text load so callers can await it. It starts completed and is
    /// replaced on every clip change, and on Loaded when there is no saved text.
    /// </summary>
    internal Task Initialization { get; private set; } = Task.CompletedTask;

    internal LocalRedoDialog(CompositionDocument document, string? folder = null) : base("局部重做", "只更新选中的配音句子、画面片段或封面，其他内容与位置保留。新配音需放得下原来的时间，短画面会补足到原片段长度。导入替换画面和制作图文封面不产生服务费用；生成新声音或画面会先确认预算。应用后可撤销。", "local-redo", document, folder) {
        // These defaults apply only when no options are saved: voice mode if the project has a
        // dubbing task, otherwise video, with a clone of the project's cover design or a fresh
        // design.
        var saved = LoadOptions(() => new LocalRedoOptions {
            Kind = document.Project.DubbingTask.Length > 0 ? "voice" : "video",
            Cover = document.Project.Cover?.Design.Clone() ?? new CoverDesign()
        });
        // The order of these display names must match the kind array used when building options,
        // because the selected index is the lookup key.
        var kind = new ComboBox { ItemsSource = new[] { "配音句子", "画面片段", "项目封面" }, SelectedIndex = Array.IndexOf(new[] { "voice", "video", "cover" }, saved.Kind) };
        Field(Body, "重做内容", kind);
        var clip = new ComboBox();
        Field(Body, "需要重做的片段", clip);
        var text = new TextBox { Text = saved.Text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90, MaxHeight = 160, MaxLength = 2000, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Field(Body, "配音文字 / 新画面说明", text);
        var voice = new ComboBox { ItemsSource = DubbingVoices.Available() };
        // Falls back to the first available voice when the saved voice id is not offered.
        voice.SelectedItem = ((DubbingVoice[])voice.ItemsSource).FirstOrDefault(v => v.Id == saved.Voice.Id) ?? ((DubbingVoice[])voice.ItemsSource)[0];
        Field(Body, "这句的声音", voice);
        var model = new ComboBox { ItemsSource = TornerexSettings.Load().Models.Where(m => m.Purpose == "video").ToArray() };
        model.SelectedItem = ((TornerexModel[])model.ItemsSource).FirstOrDefault(m => m.Id == saved.Model);
        // Selects the first video model when none matches the saved model id.
        if (model.SelectedItem is null) model.SelectedIndex = 0;
        Field(Body, "画面服务", model);
        var replacement = new TextBox { Text = saved.Replacement, IsReadOnly = true };
        Field(Body, "替换视频（留空时按说明生成）", replacement);
        var pick = new Button { Content = "选择替换视频", HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        pick.Click += (_, _) => {
            var dialog = new OpenFileDialog { Filter = "视频|*.mp4;*.mov;*.mkv;*.webm" };
            // ShowDialog returns a nullable bool, so only a confirmed choice updates the path.
            if (dialog.ShowDialog(DialogOwner) is true) replacement.Text = dialog.FileName;
        };
        Body.Children.Add(pick);
        var preserve = new CheckBox { Content = "保留这段画面的原声音", IsChecked = saved.PreserveSound, Margin = new Thickness(0, 12, 0, 14) };
        Body.Children.Add(preserve);
        var coverTitle = new TextBox { Text = saved.Cover.Title, MaxLength = 40 };
        Field(Body, "封面标题", coverTitle);
        var palette = new ComboBox { ItemsSource = CoverProduction.Palettes };
        palette.SelectedItem = CoverProduction.Palettes.FirstOrDefault(p => p.Id == saved.Cover.Palette);
        Field(Body, "封面配色", palette);
        kind.SelectionChanged += (_, _) => PopulateClips();
        PopulateClips();
        // Counts edits to the text box. The loader compares the count before and after its await,
        // so a loaded sentence never overwrites text the user typed while it loaded.
        var textRevision = 0;
        text.TextChanged += (_, _) => textRevision++;
        clip.SelectionChanged += (_, _) => Initialization = LoadSelectedTextAsync();
        // Runs only when the saved text is empty, so previously saved wording is not replaced on
        // open.
        Loaded += (_, _) => { if (saved.Text.Length == 0) Initialization = LoadSelectedTextAsync(); };

        async Task LoadSelectedTextAsync() {
            try {
                if (kind.SelectedIndex != 0 || document.Project.DubbingTask.Length == 0 || clip.SelectedItem is not LocalRedoClip selected) return;
                var revision = textRevision;
                var project = await DubbingProject.LoadAsync(document.Project.DubbingTask).ConfigureAwait(true);
                // Drops the result if the dialog closed, the mode or clip changed, or the text was
                // edited during the await. For example, if revision 3 was captured and one
                // keystroke made it 4, nothing is written.
                if (!IsVisible || kind.SelectedIndex != 0 || clip.SelectedItem is not LocalRedoClip current || current.Id != selected.Id || revision != textRevision) return;
                if (project.Sentences.FirstOrDefault(s => s.Id == selected.Id) is { } sentence) text.Text = sentence.Text;
            } catch (Exception error) {
                if (IsVisible) Message.Text = StudioUserText.Reason(error);
            }
        }

        void PopulateClips() {
            // Voice mode lists audio clips that sit on a track whose id is in DubbingTracks. The
            // other modes list video clips. Each label is the start time plus the file name, so At
            // = 75 gives "01:15 · name.mp4".
            clip.ItemsSource = document.Project.Clips.Where(c => kind.SelectedIndex == 0
                ? c.Info.Kind == MediaKind.Audio && document.Project.DubbingTracks.Any(id => document.Project.Tracks.Any(t => t.Id == id && t.Clips.Contains(c)))
                : c.Info.Kind == MediaKind.Video)
                .Select(c => new LocalRedoClip(c.Id, $"{TimeSpan.FromSeconds(c.At):mm\\:ss} · {Path.GetFileName(c.Source)}")).ToArray();
            clip.SelectedItem = ((LocalRedoClip[])clip.ItemsSource).FirstOrDefault(c => c.Id == saved.ClipId);
            if (clip.SelectedItem is null) clip.SelectedIndex = 0;
            SetFieldVisible(clip, kind.SelectedIndex != 2);
            SetFieldVisible(text, kind.SelectedIndex != 2);
            SetFieldVisible(voice, kind.SelectedIndex == 0);
            SetFieldVisible(model, kind.SelectedIndex == 1);
            SetFieldVisible(replacement, kind.SelectedIndex == 1);
            // These two controls are added straight to Body rather than through Field, so their
            // own Visibility is set here instead of through SetFieldVisible.
            pick.Visibility = preserve.Visibility = kind.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            SetFieldVisible(coverTitle, kind.SelectedIndex == 2);
            SetFieldVisible(palette, kind.SelectedIndex == 2);
        }

        Command("开始局部重做", () => {
            RequireIdle();
            // Keeps the saved palette when none is selected.
            var design = saved.Cover.Clone();
            design.Title = coverTitle.Text.Trim();
            design.Palette = (palette.SelectedItem as CoverPalette)?.Id ?? design.Palette;
            // ClipId becomes Guid.Empty when no clip is selected, as in cover mode, where the clip
            // field is hidden.
            var options = new LocalRedoOptions {
                Kind = new[] { "voice", "video", "cover" }[kind.SelectedIndex],
                ClipId = (clip.SelectedItem as LocalRedoClip)?.Id ?? Guid.Empty,
                Text = text.Text.Trim(),
                Voice = (DubbingVoice)voice.SelectedItem!,
                Model = (model.SelectedItem as TornerexModel)?.Id ?? "",
                Replacement = replacement.Text,
                PreserveSound = preserve.IsChecked == true,
                Cover = design
            };
            // Begin receives the options and a token-taking delegate. The switch on Kind picks the
            // production call, and its result becomes Result.
            Begin(options, async token => Result = options.Kind switch {
                "voice" => await LocalRedoProduction.VoiceAsync(Document, options, Folder, new DubbingSpeech(), token),
                "video" => await LocalRedoProduction.VideoAsync(Document, options, Folder, Progress, token),
                "cover" => await LocalRedoProduction.CoverAsync(Document, design, Folder, token),
                _ => throw new ArgumentException("请选择重做内容。")
            });
            return Task.CompletedTask;
        }, true);
    }

    private static void SetFieldVisible(Control control, bool visible) {
        // Changes the containing element that BusinessParent returns, so the whole field appears
        // or disappears together. Nothing happens when that element is not a FrameworkElement.
        if (StudioWizard.BusinessParent(control) is FrameworkElement field) field.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// ToString supplies the text shown in the clip box.
    /// </summary>
    private sealed record LocalRedoClip(Guid Id, string Name) { public override string ToString() => Name; }
}

/// <summary>Local speech model with its download size and checksum.</summary>
internal sealed record LocalSpeechModel(string Id, string Name, long Bytes, string Sha256) {
    public override string ToString() => Name;
}
