/*
 * Shows a window for editing a cloned copy of the session's role and voice state. The copy is
 * called draft. Speakers are picked on the left and get a voice and a linked person; transcript
 * lines are edited on the right, six rows per page. The full text of the selected row is two-way
 * bound to a text box. ApplyChanges validates a fresh clone of the draft, exposes it as Result and
 * sets DialogResult, so the session itself is never written here. Preview and clone work runs
 * through RunBusyAsync, which holds a cancellation source in operation; while it is set, Busy is
 * true and RequireIdle makes the public editing methods throw. The loading flag is raised while
 * code refills pickers or the grid, so their change handlers ignore those programmatic selections.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace VideoWorkbench;

internal sealed class V4RolesDialog : Window
{
    /// <summary>
    /// Page size used by both PageCount and VisibleLines.
    /// </summary>
    private const int LinesPerPage = 6;
    private readonly V4Session session;
    private readonly V4RoleVoiceState draft;
    private readonly bool diagnostic;
    /// <summary>
    /// Cancelled when the window closes, which also cancels any linked operation token. It is
    /// disposed in Window_Closed if idle, otherwise in RunBusyAsync's finally block.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly MediaPlayer player = new();
    private Grid editor = null!;
    private ComboBox rolePicker = null!;
    private ComboBox voicePicker = null!;
    private ComboBox personPicker = null!;
    private DataGrid lines = null!;
    private TextBox fullText = null!;
    private TextBlock notice = null!;
    private TextBlock roleSummary = null!;
    private TextBlock pageLabel = null!;
    private TextBlock selectedLine = null!;
    private Button previous = null!;
    private Button next = null!;
    private Button apply = null!;
    /// <summary>
    /// Non-null only while RunBusyAsync is awaiting an action; Busy is derived from it.
    /// </summary>
    private CancellationTokenSource? operation;
    private string selectedRole;
    private int page;
    /// <summary>
    /// True while code assigns ItemsSource, SelectedItem or Text, so the selection and text
    /// handlers skip those changes.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Set by Window_Closed; RunBusyAsync checks it to skip UI updates and to take over disposal of
    /// lifetime.
    /// </summary>
    private bool closed;

    internal V4RoleVoiceState? Result { get; private set; }
    internal V4RoleVoiceState EditingState => draft;
    internal bool Busy => operation is not null;
    internal string SelectedRoleName => selectedRole;
    internal int PageIndex => page;
    /// <summary>
    /// Ceiling division with a floor of one page: 13 lines give (13 + 5) / 6 = 3 pages, and 0 lines
    /// give 0, raised to 1.
    /// </summary>
    internal int PageCount => Math.Max(1, (draft.Lines.Count + LinesPerPage - 1) / LinesPerPage);
    internal IReadOnlyList<RoleLine> VisibleLines => draft.Lines.Skip(page * LinesPerPage).Take(LinesPerPage).ToArray();
    /// <summary>
    /// Replaced by AsyncCommand with the task of the most recent async button action, so callers
    /// can await it.
    /// </summary>
    internal Task Completion { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Assigned only after a preview extraction finishes and the window is still open.
    /// </summary>
    internal string? LastPreviewPath { get; private set; }

    /// <summary>
    /// 角色声音: the recognised speakers on the left (voice, linked person, listen, clone), the
    /// lines of the transcript on the right, six per page, and Apply, which confirms the edited
    /// copy. The session's own state changes only through Result.
    /// </summary>
    internal V4RolesDialog(V4Session session, bool diagnostic = false)
    {
        this.session = session;
        this.diagnostic = diagnostic;
        // Editing happens on a clone, so the session's RoleVoices stays untouched until a caller
        // uses Result.
        draft = (session.RoleVoices ?? throw new IOException("请先识别角色与台词。")).Clone();
        // The dialog cannot open without at least one speaker; the first one is selected
        // initially.
        selectedRole = draft.Roles.FirstOrDefault()?.Name ?? throw new IOException("没有识别到说话人，请先识别角色与台词。");
        Title = "角色声音";
        Width = 1_080; Height = 720; MinWidth = 900; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Microsoft YaHei UI");
        Background = Paint("#F3F5FC");
        notice = Copy("", 12, "#A44545");
        roleSummary = Copy("", 12, "#687794");
        pageLabel = Copy("", 12, "#687794");
        selectedLine = Copy("", 12, "#45516D", true);
        rolePicker = new ComboBox { MinHeight = 32 };
        voicePicker = new ComboBox { MinHeight = 32 };
        personPicker = new ComboBox { MinHeight = 32 };
        lines = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, MinHeight = 220, SelectionMode = DataGridSelectionMode.Single };
        lines.Columns.Add(new DataGridTextColumn { Header = "说话人", Binding = new Binding(nameof(RoleLine.Role)), Width = 90 });
        lines.Columns.Add(new DataGridTextColumn { Header = "开始秒", Binding = new Binding(nameof(RoleLine.Start)) { StringFormat = "0.###" }, Width = 80 });
        lines.Columns.Add(new DataGridTextColumn { Header = "结束秒", Binding = new Binding(nameof(RoleLine.End)) { StringFormat = "0.###" }, Width = 80 });
        lines.Columns.Add(new DataGridTextColumn { Header = "台词", Binding = new Binding(nameof(RoleLine.Text)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        fullText = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70, MaxLength = 4000, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var left = new StackPanel();
        left.Children.Add(Copy("说话人", 17, "#263452", true));
        Field(left, "角色", rolePicker);
        left.Children.Add(roleSummary);
        Field(left, "目标音色", voicePicker);
        Field(left, "关联人物", personPicker);
        var sound = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        sound.Children.Add(AsyncCommand("试听原声", PreviewSelectedAsync));
        sound.Children.Add(Command("停止", StopPreview));
        sound.Children.Add(AsyncCommand("克隆这个声音", CloneSelectedAsync));
        left.Children.Add(sound);
        var right = new DockPanel { Margin = new Thickness(16, 0, 0, 0) };
        var pager = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        previous = Command("上一页", PreviousPage);
        next = Command("下一页", NextPage);
        pager.Children.Add(previous); pager.Children.Add(pageLabel); pager.Children.Add(next);
        var detail = new StackPanel();
        detail.Children.Add(pager);
        detail.Children.Add(selectedLine);
        detail.Children.Add(fullText);
        DockPanel.SetDock(detail, Dock.Bottom);
        right.Children.Add(detail);
        var heading = Copy("台词与归属", 17, "#263452", true);
        DockPanel.SetDock(heading, Dock.Top);
        right.Children.Add(heading);
        right.Children.Add(lines);
        editor = new Grid();
        editor.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
        editor.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var leftCard = Card(left); editor.Children.Add(leftCard);
        var rightCard = Card(right); Grid.SetColumn(rightCard, 1); editor.Children.Add(rightCard);
        var footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        apply = Command("确认角色与音色", ApplyChanges, true);
        var close = Command("关闭", Close);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(close); buttons.Children.Add(apply);
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        footer.Children.Add(notice);
        var root = new DockPanel { Margin = new Thickness(20) };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(editor);
        Content = root;
        // Handlers are attached after every control exists, and the Refresh calls below keep
        // loading raised, so their own selections do not reach these handlers.
        rolePicker.SelectionChanged += OnRoleChanged;
        voicePicker.SelectionChanged += OnVoiceChanged;
        personPicker.SelectionChanged += OnPersonChanged;
        lines.SelectionChanged += OnLineSelected;
        lines.CellEditEnding += OnLineEditEnding;
        fullText.TextChanged += OnFullTextChanged;
        player.MediaFailed += OnBindingError;
        Closing += Window_Closing;
        Closed += Window_Closed;
        SourceInitialized += Window_SourceInitialized;
        // Order matters: SelectRole casts the role and voice pickers' ItemsSource, so both must be
        // filled first, and ShowPage then fills the grid.
        RefreshRoles();
        RefreshVoiceChoices();
        SelectRole(selectedRole);
        ShowPage(0);
    }

    internal void SelectRole(string name)
    {
        // Throws if busy, and CommitEdits throws on an invalid grid cell, so neither the selected
        // role nor the pickers change in those cases.
        RequireIdle();
        CommitEdits();
        if (!draft.Roles.Any(role => role.Name == name)) throw new IOException("这个说话人已变化，请重新选择。");
        selectedRole = name;
        player.Stop();
        loading = true;
        try
        {
            // Single throws if the picker list lacks this name.
            rolePicker.SelectedItem = ((IEnumerable<RoleChoice>)rolePicker.ItemsSource).Single(choice => choice.Name == name);
            var selected = draft.Roles.Single(role => role.Name == name).Voice;
            // Voices match on both Id and Official; if none matches, FirstOrDefault yields null
            // and the picker shows no selection.
            voicePicker.SelectedItem = ((IEnumerable<DubbingVoice>)voicePicker.ItemsSource)
                .FirstOrDefault(voice => voice.Id == selected.Id && voice.Official == selected.Official);
            // The entry with an empty Id means no link; OnPersonChanged removes the link when it
            // is chosen.
            var choices = new List<PersonChoice> { new("", "暂不关联人物") };
            // Labels are numbered from 01 in the order of the session's people list.
            choices.AddRange((session.People?.People ?? new List<V4Person>()).Select((person, index) =>
                new PersonChoice(person.Id, $"候选 {index + 1:00} · {person.Name}")));
            var linked = draft.PersonLinks.GetValueOrDefault(name, "");
            // A saved link to a person no longer in the list gets its own entry, so it stays
            // selected rather than being lost.
            if (linked.Length > 0 && choices.All(person => person.Id != linked))
                choices.Add(new PersonChoice(linked, "保留已保存的人物关联"));
            personPicker.ItemsSource = choices;
            // With no link, linked is the empty string and matches the first entry.
            personPicker.SelectedItem = choices.Single(person => person.Id == linked);
            RefreshRoleSummary();
        }
        finally { loading = false; }
    }

    internal void SetVoiceForRole(string roleName, DubbingVoice voice)
    {
        RequireIdle();
        var role = draft.Roles.SingleOrDefault(candidate => candidate.Name == roleName);
        if (role is null) throw new IOException("这个说话人已变化。");
        // Validation against the session's speech model runs before assignment, so a rejected
        // voice leaves the role unchanged.
        new DubbingOptions { Model = session.SpeechModel, Voice = voice }.Validate();
        role.Voice = voice;
        draft.Confirmed = false;
    }

    internal void ShowPage(int index)
    {
        RequireIdle();
        CommitEdits();
        // Clamped to the valid range: with 3 pages, index 5 becomes 2 and index -1 becomes 0.
        page = Math.Clamp(index, 0, PageCount - 1);
        loading = true;
        try
        {
            // The binding is cleared before the text is reset, so the empty string is not written
            // into the previously selected line.
            BindingOperations.ClearBinding(fullText, TextBox.TextProperty);
            fullText.Text = "";
            lines.ItemsSource = VisibleLines;
            // Selecting the first row raises OnLineSelected, which binds the text box while
            // loading is still set.
            lines.SelectedIndex = VisibleLines.Count > 0 ? 0 : -1;
            pageLabel.Text = $"  {page + 1} / {PageCount} 页  ";
            previous.IsEnabled = page > 0;
            next.IsEnabled = page + 1 < PageCount;
        }
        finally { loading = false; }
        // Runs after loading is cleared, binding the text box to whichever row ended up selected.
        BindSelectedLine();
    }

    internal void ApplyChanges()
    {
        RequireIdle();
        CommitEdits();
        // A separate clone, so later edits to the draft cannot alter Result.
        var result = draft.Clone();
        result.Enabled = true;
        result.Confirmed = true;
        // Validate can throw here, before Result or DialogResult are set, leaving the dialog open;
        // the button wrapper shows the reason in notice.
        result.Validate(session.Original.Project.Duration, session.OriginalHash);
        Result = result;
        // For a window shown with ShowDialog, setting DialogResult closes it and returns true to
        // the caller.
        DialogResult = true;
    }

    internal async Task PreviewSelectedAsync()
    {
        // Runs before RunBusyAsync, so an invalid cell throws before the editor is disabled.
        CommitEdits();
        // Captured so the notices name the role the preview was started for.
        var role = selectedRole;
        await RunBusyAsync(async token =>
        {
            var preview = PreviewSession();
            notice.Text = $"正在准备 {role} 的原声句段；可能含背景音乐。";
            // Extraction works on a serialized copy of the session carrying the draft roles, and
            // writes into a folder under the session folder.
            var path = await V4RoleVoices.ExtractPreviewAsync(preview, role, Path.Combine(session.Folder, "角色原声试听"), token);
            token.ThrowIfCancellationRequested();
            // If the window closed during extraction, neither the path nor the player is touched.
            if (closed) return;
            LastPreviewPath = path;
            // Diagnostic mode only records the file path and never plays audio.
            if (!diagnostic)
            {
                player.Open(new Uri(Path.GetFullPath(path)));
                player.Play();
            }
            notice.Text = diagnostic ? "原声句段已准备，可核对音频文件。" : $"正在试听 {role} 的原声句段，请核对是否混有音乐或其他人声。";
        });
    }

    private async Task CloneSelectedAsync()
    {
        CommitEdits();
        var roleName = selectedRole;
        await RunBusyAsync(async token =>
        {
            notice.Text = "正在提取这个角色发言的原声句段，请先核对是否适合克隆。";
            // The sample comes from a session copy built with the current draft, so unsaved line
            // reassignments are included.
            var sample = await V4RoleVoices.ExtractCloneSampleAsync(PreviewSession(), roleName,
                Path.Combine(session.Folder, "角色克隆样本"), token);
            token.ThrowIfCancellationRequested();
            player.Stop();
            // A nested modal dialog owned by this window; this method stays inside RunBusyAsync
            // until that dialog closes.
            var dialog = new VoiceCloneDialog(sample, $"角色 {roleName}", session.Id) { Owner = this };
            var cloned = dialog.ShowDialog() == true;
            // Waits for any work the clone dialog still has pending before reading its result.
            await dialog.Completion;
            token.ThrowIfCancellationRequested();
            if (cloned && dialog.Result is not null)
            {
                // Only this role's voice is replaced; other roles keep theirs.
                draft.Roles.Single(role => role.Name == roleName).Voice = dialog.Result;
                draft.Confirmed = false;
                // The cloned voice is added to the picker through the roles' own voices and then
                // selected, with loading raised.
                RefreshVoiceChoices();
                RefreshRoleSummary();
                notice.Text = $"克隆声音已分配给 {roleName}，其他角色的声音保留。确认后应用到当前任务。";
            }
            else notice.Text = "已返回角色设置，原有角色音色保留。";
        });
    }

    private V4Session PreviewSession()
    {
        // A JSON round trip yields an independent copy, so setting RoleVoices below never touches
        // the live session.
        var copy = JsonSerializer.Deserialize<V4Session>(JsonSerializer.Serialize(session, JsonStore.Options),
            JsonStore.Options);
        // Deserialize returns null only when the serialized text is the JSON literal null.
        if (copy is null) throw new IOException("当前任务无法读取。");
        copy.RoleVoices = draft.Clone();
        return copy;
    }

    private async Task RunBusyAsync(Func<CancellationToken, Task> action)
    {
        RequireIdle();
        // Linked to lifetime, so closing the window cancels it; Window_Closing cancels it directly
        // through operation.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        try
        {
            operation = cancellation;
            editor.IsEnabled = false;
            apply.IsEnabled = false;
            player.Stop();
            // Cancellation and other exceptions are caught below and turned into notices, so the
            // awaited task normally finishes without throwing.
            await action(cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            if (!closed) notice.Text = "已停止片段准备，当前角色设置保留在本窗口。";
        }
        catch (Exception exception)
        {
            if (!closed) notice.Text = StudioUserText.Reason(exception);
        }
        finally
        {
            operation = null;
            // Window_Closed skips disposal while busy, so it is done here once the operation has
            // ended.
            if (closed) lifetime.Dispose();
            else { editor.IsEnabled = true; apply.IsEnabled = true; }
        }
    }

    private void RefreshVoiceChoices()
    {
        // Offered voices are the available list plus every role's current voice, deduplicated on
        // (Id, Official) with the first occurrence kept, so cloned or otherwise unlisted voices
        // still appear.
        var voices = (diagnostic ? DubbingVoices.Available(Array.Empty<ClonedVoice>(), "diagnostic") : DubbingVoices.Available(null, null))
            .Concat(draft.Roles.Select(role => role.Voice))
            .DistinctBy(voice => (voice.Id, voice.Official)).ToArray();
        loading = true;
        try
        {
            voicePicker.ItemsSource = voices;
            var current = draft.Roles.Single(role => role.Name == selectedRole).Voice;
            // First cannot fail, because the current voice is part of the concatenation above.
            voicePicker.SelectedItem = voices.First(voice => voice.Id == current.Id && voice.Official == current.Official);
        }
        finally { loading = false; }
    }

    private void RefreshRoles()
    {
        loading = true;
        try
        {
            // Line counts are taken when this runs; the constructor is its only caller.
            rolePicker.ItemsSource = draft.Roles.Select(role => new RoleChoice(role.Name,
                $"{role.Name} · {draft.Lines.Count(line => line.Role == role.Name)} 句")).ToArray();
        }
        finally { loading = false; }
    }

    private void RefreshRoleSummary()
    {
        var current = draft.Lines.Where(line => line.Role == selectedRole).ToArray();
        roleSummary.Text = current.Length == 0
            ? "这个角色当前没有台词，请在右侧核对归属。"
            : $"{current.Length} 句台词 · 发言时段 {current.Min(line => line.Start):0.#}–{current.Max(line => line.End):0.#} 秒";
    }

    private void BindSelectedLine()
    {
        BindingOperations.ClearBinding(fullText, TextBox.TextProperty);
        if (lines.SelectedItem is RoleLine line)
        {
            // Two-way with PropertyChanged, so each keystroke is written straight into the
            // selected RoleLine's Text.
            fullText.SetBinding(TextBox.TextProperty, new Binding(nameof(RoleLine.Text))
            {
                Source = line, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
            selectedLine.Text = $"{line.Role} · {line.Start:0.###}–{line.End:0.###} 秒 · 完整台词";
        }
        else
        {
            // The binding is already cleared, so this reset does not touch any line.
            fullText.Text = "";
            selectedLine.Text = "选中一句台词，在此核对完整文字。";
        }
    }

    private void CommitEdits()
    {
        // Pushes any text still pending into the bound line before the grid is committed.
        fullText.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // The cell commit runs first and the row commit only if it succeeds; either returning
        // false blocks role changes, paging, previews and Apply.
        if (!lines.CommitEdit(DataGridEditingUnit.Cell, true) || !lines.CommitEdit(DataGridEditingUnit.Row, true))
            throw new IOException("当前台词单元格尚未填写正确。请检查开始秒、结束秒和文字，再继续操作。");
    }

    private void RequireIdle()
    {
        if (Busy) throw new IOException("正在准备声音片段，请等待或关闭以暂停后再操作。");
    }

    private Button AsyncCommand(string title, Func<Task> action)
    {
        // The base button gets an empty action, so its own Click handler does nothing; the async
        // handler below does the work.
        var button = Command(title, () => { });
        button.Click += async (_, _) =>
        {
            // A second click while busy only shows a notice instead of starting another operation.
            if (Busy)
            {
                notice.Text = "正在处理当前声音操作，请稍候。";
                return;
            }
            Completion = action();
            try { await Completion; }
            catch (Exception exception) { notice.Text = StudioUserText.Reason(exception); }
        };
        return button;
    }

    private Button Command(string title, Action action, bool primary = false)
    {
        var button = new Button
        {
            Content = title,
            MinHeight = 36,
            Padding = new Thickness(12, 7, 12, 7),
            Margin = new Thickness(0, 3, 7, 3),
            Background = Paint(primary ? "#626DC5" : "#F5F7FC"),
            Foreground = Paint(primary ? "#FFFFFF" : "#63708D"),
            BorderBrush = Paint("#D9E1F2"),
            BorderThickness = new Thickness(1)
        };
        AutomationProperties.SetName(button, title);
        // Any exception from the action is shown in notice and not rethrown, so button clicks
        // never fault the window.
        button.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception exception) { notice.Text = StudioUserText.Reason(exception); }
        };
        return button;
    }

    private static void Field(Panel parent, string title, Control input)
    {
        var field = new StackPanel { Margin = new Thickness(0, 7, 0, 0) };
        field.Children.Add(Copy(title, 11, "#7D8AA5"));
        field.Children.Add(input);
        parent.Children.Add(field);
        // Gives the input the same accessible name as its visible label.
        AutomationProperties.SetName(input, title);
    }

    private static Border Card(UIElement content) => new()
    {
        Child = content,
        Background = Paint("#FFFFFF"),
        BorderBrush = Paint("#DCE3F3"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(16),
        Padding = new Thickness(18)
    };

    private static SolidColorBrush Paint(string color) => ProductVisuals.Brush(color);

    /// <summary>
    /// Line height scales with font size: size 12 gives 17.4.
    /// </summary>
    private static TextBlock Copy(string text, double size = 13, string color = "#45516D", bool bold = false) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = Paint(color),
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 3, 0, 3),
        LineHeight = size * 1.45
    };

    private void StopPreview() => player.Stop();

    private void PreviousPage() => ShowPage(page - 1);

    private void NextPage() => ShowPage(page + 1);

    private void OnRoleChanged(object sender, SelectionChangedEventArgs _)
    {
        if (!loading && rolePicker.SelectedItem is RoleChoice choice)
        {
            try { SelectRole(choice.Name); }
            catch (Exception exception) { notice.Text = StudioUserText.Reason(exception); }
        }
    }

    private void OnVoiceChanged(object sender, SelectionChangedEventArgs _)
    {
        if (!loading && voicePicker.SelectedItem is DubbingVoice voice)
        {
            try { SetVoiceForRole(selectedRole, voice); }
            catch (Exception exception) { notice.Text = StudioUserText.Reason(exception); }
        }
    }

    private void OnPersonChanged(object sender, SelectionChangedEventArgs _)
    {
        if (loading || personPicker.SelectedItem is not PersonChoice choice) return;
        // Choosing the empty-Id entry removes the link; any other choice stores or replaces the
        // person Id for the selected role.
        if (choice.Id.Length == 0) draft.PersonLinks.Remove(selectedRole);
        else draft.PersonLinks[selectedRole] = choice.Id;
        draft.Confirmed = false;
    }

    private void OnLineSelected(object sender, SelectionChangedEventArgs _) => BindSelectedLine();

    private void OnLineEditEnding(object sender, DataGridCellEditEndingEventArgs _)
    {
        // CellEditEnding fires before the edited value reaches the RoleLine, so the summary
        // refresh is deferred to the dispatcher so it runs after the commit.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            draft.Confirmed = false;
            RefreshRoleSummary();
        }));
    }

    private void OnFullTextChanged(object sender, TextChangedEventArgs _)
    {
        // Text reset while loading is raised does not clear the confirmed flag.
        if (!loading) draft.Confirmed = false;
    }

    private void OnBindingError(object? sender, ExceptionEventArgs args)
    {
        // Attached to the player's MediaFailed event; it shows the playback failure reason.
        notice.Text = "这段原声暂时无法播放：" + StudioUserText.Reason(args.ErrorException);
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs args)
    {
        // While busy, closing is refused and the running operation is cancelled, so the user must
        // close again once it stops.
        if (!Busy) return;
        args.Cancel = true;
        operation?.Cancel();
        player.Stop();
        notice.Text = "正在停止片段准备，请稍候再关闭；原任务中的设置尚未改变。";
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        closed = true;
        lifetime.Cancel();
        player.Close();
        // If an operation is still running, RunBusyAsync disposes lifetime when it finishes.
        if (!Busy) lifetime.Dispose();
    }

    private void Window_SourceInitialized(object? sender, EventArgs e) => EditorWindowChrome.Apply(this);

    private sealed record RoleChoice(string Name, string Label)
    {
        /// <summary>
        /// The combo box displays the label, while code matches choices by Name.
        /// </summary>
        public override string ToString() => Label;
    }

    private sealed record PersonChoice(string Id, string Label)
    {
        public override string ToString() => Label;
    }
}
