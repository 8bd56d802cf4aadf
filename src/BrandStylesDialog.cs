/*
 * Edits, saves, deletes and applies per-account brand styles: logo, subtitle font and accent,
 * cover palette, opening and ending text or media with durations, and a preferred voice. ShowStyle
 * fills the form from a BrandStyle, and Read builds and validates a new one from the form. The
 * `selected` Guid ties an edited form back to its saved entry. The saved list loads when the
 * window opens, or on demand before a save or delete. Each change writes the whole list before the
 * in-memory list and combo box are replaced.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Panel = System.Windows.Controls.Panel;

namespace VideoWorkbench;

internal sealed class BrandStylesDialog : UtilityDialog
{
    private readonly ComboBox styles = new(), font = new(), palette = new(), voice = new();
    private readonly TextBox name = new(), logo = new() { IsReadOnly = true }, accent = new(), opening = new(), ending = new(), intro = new() { IsReadOnly = true }, outro = new() { IsReadOnly = true }, first = new(), last = new();
    private List<BrandStyle> saved = [];
    private bool loaded;
    /// <summary>
    /// Starts as a fresh Guid, so a form saved without picking an existing style becomes a new
    /// entry.
    /// </summary>
    private Guid selected = Guid.NewGuid();

    internal BrandStylesDialog(CompositionDocument document, string? folder = null) : base("账号风格库", "为不同账号保存标识、字幕字体与颜色、封面配色、开场结尾和常用声音。选择一个风格即可应用到当前项目；配音页面会优先选择该账号的声音。开场结尾可使用自己的素材，也可根据文字制作。", "brand", document, folder)
    {
        StudioDialog.Field(Body, "已保存的账号", styles);
        var form = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
        StudioDialog.Field(form, "账号名称", name); StudioDialog.Field(form, "字幕字体", font); StudioDialog.Field(form, "字幕高亮颜色", accent);
        StudioDialog.Field(form, "封面与开场配色", palette); StudioDialog.Field(form, "开场文字（可留空）", opening); StudioDialog.Field(form, "结尾文字（可留空）", ending);
        StudioDialog.Field(form, "开场时长（秒）", first); StudioDialog.Field(form, "结尾时长（秒）", last); StudioDialog.Field(form, "常用声音", voice);
        Body.Children.Add(form);
        font.ItemsSource = CoverProduction.FontChoices; palette.ItemsSource = CoverProduction.Palettes;
        // Usable cloned voices come first, flagged true, then catalog voices. ToArray gives
        // ShowStyle a fixed sequence it can cast ItemsSource back to.
        voice.ItemsSource = ClonedVoice.Load().Where(static v => v.State == "可用").Select(static v => new DubbingVoice(v.Id, v.Name + " · 克隆", true))
            .Concat(TornerexCatalog.Voices.Select(static v => new DubbingVoice(v.Item1, v.Item2, false))).ToArray();
        // Both buttons dock right in the order added, and the read-only box fills the remaining
        // width, so the buttons are the only way to change its text.
        void MediaField(string label, TextBox box, string filter)
        {
            var row = new DockPanel();
            var pick = new Button { Content = "选择", Margin = new Thickness(8, 0, 0, 0) };
            pick.Click += (_, _) => { var dialog = new Microsoft.Win32.OpenFileDialog { Filter = filter }; if (dialog.ShowDialog(DialogOwner) == true) box.Text = dialog.FileName; };
            DockPanel.SetDock(pick, Dock.Right); row.Children.Add(pick);
            var clear = new Button { Content = "清空", Margin = new Thickness(8, 0, 0, 0) };
            clear.Click += (_, _) => box.Clear();
            DockPanel.SetDock(clear, Dock.Right); row.Children.Add(clear);
            row.Children.Add(box); Body.Children.Add(StudioDialog.Text(label)); Body.Children.Add(row);
        }
        MediaField("账号标识（可留空）", logo, "图片|*.png;*.jpg;*.jpeg;*.webp");
        MediaField("自己的开场素材（可留空）", intro, "画面|*.mp4;*.mov;*.mkv;*.png;*.jpg");
        MediaField("自己的结尾素材（可留空）", outro, "画面|*.mp4;*.mov;*.mkv;*.png;*.jpg");
        styles.SelectionChanged += (_, _) => { if (styles.SelectedItem is BrandStyle s) ShowStyle(s); };
        // Clearing the selection first means a later delete cannot hit the previous entry; the new
        // style's Id becomes `selected`.
        Command("新建账号风格", () => { RequireIdle(); styles.SelectedItem = null; ShowStyle(new()); return Task.CompletedTask; });
        // Drops any entry with the same Id and appends the style, so an edited style moves to the
        // end: [A, B, C] after editing A becomes [B, C, A]. `saved` changes only after SaveAsync
        // succeeds.
        Command("保存账号风格", async () => { RequireIdle(); var style = Read(); await EnsureLoadedAsync(); var next = saved.Where(s => s.Id != style.Id).Append(style).ToList(); await BrandStyles.SaveAsync(next); saved = next; styles.ItemsSource = saved; styles.SelectedItem = style; Message.Text = "账号风格已保存。"; });
        Command("删除所选风格", async () => { RequireIdle(); if (styles.SelectedItem is not BrandStyle current) throw new IOException("请选择已保存风格。"); await EnsureLoadedAsync(); var next = saved.Where(s => s.Id != current.Id).ToList(); await BrandStyles.SaveAsync(next); saved = next; styles.ItemsSource = saved; ShowStyle(new()); Message.Text = "已删除风格，现有项目保留。"; });
        // Writes only the active-style file, not the saved list; the storage root is created first
        // so the write has a folder.
        Command("设为账号默认", async () => { RequireIdle(); var style = Read(); Directory.CreateDirectory(StudioStorage.Root); await JsonStore.SaveAsync(BrandStyles.ActivePath, style); Message.Text = "已保存默认账号声音，下一次打开配音时优先选择。"; });
        // Read runs before Begin, so invalid input fails at once. The active style is recorded
        // only after ApplyAsync finishes, and both steps take the token.
        Command("应用到当前项目", () => { RequireIdle(); var style = Read(); Begin(style, async token => { Result = await BrandStyles.ApplyAsync(Document, style, Folder, Progress, token); Directory.CreateDirectory(StudioStorage.Root); await JsonStore.SaveAsync(BrandStyles.ActivePath, style, token); }); return Task.CompletedTask; }, true);
        ShowStyle(this.LoadOptions(() => (BrandStyle?)new())!);
        // On failure the reason is shown and `loaded` stays false, so the next save or delete
        // retries through EnsureLoadedAsync.
        Loaded += async (_, _) => { try { saved = await BrandStyles.LoadAsync(); styles.ItemsSource = saved; loaded = true; } catch (Exception ex) { Message.Text = StudioUserText.Reason(ex); } };
    }

    private async Task EnsureLoadedAsync()
    {
        if (loaded) return;
        saved = await BrandStyles.LoadAsync();
        styles.ItemsSource = saved;
        loaded = true;
    }

    private void ShowStyle(BrandStyle style)
    {
        selected = style.Id; name.Text = style.Name; logo.Text = style.Logo; accent.Text = style.Accent;
        // First throws if the style's Font or Palette id is not among the offered choices.
        font.SelectedItem = CoverProduction.FontChoices.First(f => f.Id == style.Font);
        palette.SelectedItem = CoverProduction.Palettes.First(p => p.Id == style.Palette);
        opening.Text = style.Opening; ending.Text = style.Ending; intro.Text = style.IntroMedia; outro.Text = style.OutroMedia;
        first.Text = style.IntroSeconds.ToString(); last.Text = style.OutroSeconds.ToString();
        // Matches the voice by Id. With no voice or an unlisted one, the first entry is chosen,
        // which throws if the list is empty.
        voice.SelectedItem = ((IEnumerable<DubbingVoice>)voice.ItemsSource).FirstOrDefault(v => v.Id == style.Voice?.Id) ?? ((IEnumerable<DubbingVoice>)voice.ItemsSource).First();
    }

    private BrandStyle Read()
    {
        // Both durations must parse as numbers in the current culture; range rules are left to
        // Validate.
        if (!double.TryParse(first.Text, out var openingSeconds) || !double.TryParse(last.Text, out var endingSeconds)) throw new IOException("请填写开场和结尾时长。");
        // Id comes from `selected`, so saving replaces the stored entry with that Id. The casts
        // assume a font and palette are selected.
        var style = new BrandStyle
        {
            Id = selected, Name = name.Text, Logo = logo.Text, Accent = accent.Text,
            Font = ((CoverFont)font.SelectedItem!).Id, Palette = ((CoverPalette)palette.SelectedItem!).Id,
            Opening = opening.Text, Ending = ending.Text, IntroMedia = intro.Text, OutroMedia = outro.Text,
            IntroSeconds = openingSeconds, OutroSeconds = endingSeconds, Voice = voice.SelectedItem as DubbingVoice
        };
        style.Validate();
        return style;
    }
}
