/*
 * Backs the revision and publishing part of the auto-mix window. The script dialog and the
 * clip-replacement dialog each check that no work is running and that a finished job exists. Each
 * returns a completed task when the user cancels or changes nothing. Otherwise both hand their
 * edit to ReviseAndRunAsync, which builds a new revision from the current job, resets bound state
 * and runs it again. The rest builds a publishing-copy tab from the job's editorial output, a
 * desktop export action, toolbar buttons and an account button whose menu re-reads the stored
 * profile when opened, when loaded and when the account changes.
 */
using Microsoft.Win32;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using MediaPath = System.Windows.Shapes.Path;
using Forms = System.Windows.Forms;

namespace VideoWorkbench;

internal sealed partial class V4AutoMixWindow : Window
{
    /// <summary>
    /// Fixed id tables for the window's choices. VisualModeIds holds null at index 0, so any lookup
    /// by index must handle a null id.
    /// </summary>
    private static readonly int[] CommonDurations = [30, 60, 65, 75, 80, 90, 120, 130];
    private static readonly string[] AspectIds = ["source", "9:16", "16:9", "1:1"];
    private static readonly string[] AudioModeIds = ["server", "narration", "original"];
    private static readonly string[] MixStrategyIds = ["highlight", "random"];
    private static readonly string[] VisualModeIds = [null, "source", "cards", "timeline", "illustrated"];
    /// <summary>
    /// Eight enhancement entries, each an id paired with a display name and a one-line explanation
    /// shown to the user.
    /// </summary>
    private static readonly (string Id, string Name, string Detail)[] EnhancementChoices =
    [
        ("KeyDialogue", "关键台词保留", "云端判断完整台词；符合条件的开头独立保留原声，解说延后。"),
        ("Coherence", "剧情连贯检查", "用真实对白检查前因后果，提醒定位到具体镜头与原句。"),
        ("LocalRevision", "局部修改与重做", "保留上版，替换镜头或修改解说；未变句子复用已付费配音。"),
        ("HookVariants", "开头多方案", "最多三段不同开头的原声预览；可选一段另做修订。"),
        ("Rhythm", "镜头节奏优化", "修齐已识别对白的边界；不机械删除情绪停顿，不截句凑时长。"),
        ("SafeFraming", "构图与字幕避让", "逐镜头三帧云端分析；不确定保留全景，新字幕留独立字幕带。"),
        ("PublishKit", "发布素材包", "剧情标题、简介、短剧标签及真实成片封面，随成片导出。"),
        ("HistoryComparison", "作品历史对比", "仅对比本机已记录作品的来源选段，不查询平台指纹库。")];
    /// <summary>
    /// Compares with a tolerance of 0.0001 against the selected narration ratio, or 0.4 when no
    /// options are selected. With no options, 0.4 matches and 0.41 does not.
    /// </summary>
    private bool ShowingNarrationRatio(double value) =>
        Math.Abs(value - (selectedNarrationOptions?.Ratio ?? .4)) < .0001;
    /// <summary>
    /// Because it derives from OperationCanceledException, handlers for general cancellation also
    /// catch a declined cost consent, while a catch on this type can single it out.
    /// </summary>
    private sealed class CostConsentCancelledException : OperationCanceledException;
    /// <summary>
    /// The user's answer to a cost prompt: whether they accepted, the spending cap in CNY, and
    /// whether they accepted lines whose price is unknown.
    /// </summary>
    internal sealed record CostConsent(
        bool Accepted,
        decimal MaximumCny,
        bool AcknowledgeUnknownPrices);
    private sealed partial record CostLineView(
        string Name,
        string Usage,
        string Amount,
        string State,
        string Detail);
    /// <summary>
    /// Edits either the plain narration script or, when the session has narration options, the text
    /// of each transition window. It throws IOException before any UI appears when there is no job,
    /// no script, or transition narration is expected but missing.
    /// </summary>
    private Task EditScriptDialogAsync()
    {
        RequireIdle();
        var current = job ?? throw new IOException("请先完成混剪。");
        var initialScript = current.Session.AudioRebuild?.Script
            ?? throw new IOException("本任务没有解说。");
        // With narration options set, a missing Transition result throws instead of falling back
        // to the plain script.
        V5TransitionNarrationResult? transition = current.Session.NarrationOptions == null
            ? null
            : current.Session.AudioRebuild?.Transition ??
                throw new IOException("本任务尚未完成转场短解说，不能修改原窗口文案。");
        // In transition mode the editor starts from text formatted out of the windows, so the
        // later unchanged-check compares against this text, not against initialScript.
        var script = transition == null
            ? initialScript
            : V5TransitionNarration.FormatManualScript(transition.Windows);
        var dialog = new Window
        {
            Owner = this,
            Title = transition == null ? "修改解说 · 保留未变句子的配音" : "修改转场短解说 · 保留原时段",
            Width = 680,
            Height = 470,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Paint("#F3F5FE"),
            FontFamily = FontFamily
        };
        V5StudioVisuals.Apply(dialog);
        var panel = new DockPanel { Margin = new Thickness(22) };
        var header = new StackPanel();
        header.Children.Add(Copy(transition == null
            ? "按句号分句；只为变化的句子请求配音。整体混音、字幕时序及报告需重新生成，费用先确认。"
            : "每个[B01]编号下保留一段文字，可直接校正姓名和专名。原编号和时段不移动；不调用AI改写，文案请求费为0。相同文字复用已核验配音，混音、字幕和报告重新生成，费用先确认。",
            12, "#687794", false));
        if (transition != null)
        {
            // One summary line of window ids and times. The 0.## format drops trailing zeros, so a
            // window from 1.50 to 4.00 shows as 1.5–4.
            header.Children.Add(Copy(string.Join(" · ", transition.Windows.Select(window =>
                $"{window.Id} {window.Start:0.##}–{window.End:0.##}秒")), 11, "#687794", false));
        }
        // Starts empty and receives the message of a failed transition parse.
        var validation = Copy("", 11, "#A44545", false);
        header.Children.Add(validation);
        var save = new Button
        {
            Content = "保存为修订并一键处理",
            Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(14, 9, 14, 9),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var input = new TextBox
        {
            Text = script,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxLength = V5ContentLanguage.ScriptMaximum(job?.Session),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(12)
        };
        save.Click += (_, _) =>
        {
            if (transition == null)
            {
                // Plain mode closes only when the trimmed text is at least 8 characters. Shorter
                // text leaves the dialog open with no message.
                if (input.Text.Trim().Length >= 8) dialog.DialogResult = true;
                return;
            }
            try
            {
                // Parsing serves only as validation here; its result is discarded and the raw text
                // is passed on. Only IOException is caught and shown; any other exception escapes
                // the click handler.
                V5TransitionNarration.ParseManualScript(current.Session, input.Text,
                    transition.Windows);
                dialog.DialogResult = true;
            }
            catch (IOException exception)
            {
                validation.Text = exception.Message;
            }
        };
        header.Children.Add(save);
        // The header is docked to the bottom and added before the TextBox, so the TextBox, as the
        // last child, fills the remaining space.
        DockPanel.SetDock(header, Dock.Bottom);
        panel.Children.Add(header);
        panel.Children.Add(input);
        dialog.Content = panel;
        V5WindowLayout.Attach(dialog, panel, 600, 420, 440, 320);
        // Plain mode compares trimmed text with the original script, so whitespace-only edits
        // count as no change. Transition mode compares the raw text, so any whitespace change
        // triggers a revision.
        if (dialog.ShowDialog() != true ||
            (transition != null ? input.Text == script : input.Text.Trim() == initialScript))
            return Task.CompletedTask;
        // Plain scripts are passed trimmed; transition text is passed exactly as typed so the
        // parser sees its window markers unchanged.
        return ReviseAndRunAsync(script: transition == null ? input.Text.Trim() : input.Text);
    }

    private Task ReplaceClipDialogAsync(ListBox selection)
    {
        RequireIdle();
        // The selected row must be a ListBoxItem whose Tag is the shot's Guid; anything else is
        // reported as no selection.
        if (selection.SelectedItem is not ListBoxItem { Tag: Guid id } || job is null)
            throw new IOException("先选一个需要替换的片段。");
        var current = job.Session;
        // Single throws if the id is missing from Shots or occurs more than once.
        var old = current.Shots.Single(value => value.Id == id);
        // Every other planned shot, in plan order. Overlap checks below use only these, so a
        // candidate may overlap the shot being replaced.
        var others = current.Plan.Where(value => value != id)
            .Select(value => current.Shots.Single(shot => shot.Id == value))
            .ToArray();
        // A candidate must share the old shot's source, be unused in the plan, last between 0.5
        // and 12 seconds inclusive, and not overlap another planned shot from that source. The
        // overlap test is strict: with a planned shot at 5–10 s, a candidate at 10–14 s passes and
        // one at 9–12 s is rejected.
        var candidates = current.Shots
            .Where(value => value.SourceId == old.SourceId &&
                !current.Plan.Contains(value.Id) &&
                value.Seconds is >= .5 and <= 12 &&
                !others.Any(other => other.SourceId == value.SourceId &&
                    other.Start < value.End && other.End > value.Start))
            .OrderBy(value => value.Start)
            .ToArray();
        if (candidates.Length == 0)
            throw new IOException("同集没有符合时长且不重叠的未用候选。请在新任务中增加素材。");
        var dialog = new Window
        {
            Owner = this,
            Title = "选择同集真实候选片段",
            Width = 600,
            Height = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FontFamily = FontFamily
        };
        V5StudioVisuals.Apply(dialog);
        var panel = new DockPanel { Margin = new Thickness(20) };
        // Items are ReplacementChoice records; DisplayMemberPath shows the Label, and the record's
        // Id is read back after the dialog closes.
        var list = new ListBox
        {
            DisplayMemberPath = nameof(ReplacementChoice.Label),
            ItemsSource = candidates.Select(value =>
                new ReplacementChoice(value.Id,
                    $"{value.Start:0.##}–{value.End:0.##}秒 · {value.Title}")).ToArray()
        };
        var save = new Button
        {
            Content = "采用片段并一键修订",
            Padding = new Thickness(14, 9, 14, 9),
            Margin = new Thickness(0, 12, 0, 0)
        };
        save.Click += (_, _) =>
        {
            // Without a selection the button does nothing and the dialog stays open.
            if (list.SelectedItem != null) dialog.DialogResult = true;
        };
        DockPanel.SetDock(save, Dock.Bottom);
        panel.Children.Add(save);
        panel.Children.Add(list);
        dialog.Content = panel;
        V5WindowLayout.Attach(dialog, panel, 540, 400, 440, 320);
        if (dialog.ShowDialog() != true || list.SelectedItem is not ReplacementChoice chosen)
            return Task.CompletedTask;
        // The old shot id and the chosen shot id are passed together, so the revision swaps
        // exactly that one plan entry.
        return ReviseAndRunAsync(replace: id, replacement: chosen.Id);
    }

    private async Task ReviseAndRunAsync(Guid? replace = null, Guid? replacement = null,
        Guid? opening = null, string? script = null)
    {
        RequireIdle();
        var current = job ?? throw new IOException("请先完成当前混剪。");
        // Playback stops before job is replaced so the player does not keep using the previous
        // job.
        StopPlayer();
        await RunBusyAsync("保留上版，创建独立修订", async (_, token) =>
        {
            // Revision builds a new job from current; current stays as the base and job now points
            // at the revision. Options are then rebound, the draft flag is cleared and the earlier
            // acknowledgement is invalidated before anything runs.
            job = await V4AutoMix.ReviseAsync(current, replace, replacement, opening,
                script, token);
            BindOptions();
            draftChanged = false;
            InvalidateAcknowledgement();
            await RememberAsync(token);
        }, 0, "原任务保留，正在核对修订费用。");
        // Runs after RunBusyAsync has returned, on whatever job now holds.
        await RunCurrentAsync();
    }

    private void AddQuickPublishTab(V4AutoMixJob current)
    {
        var editorial = current.Session.Editorial;
        // Returns without adding a tab when there is no editorial result or PublishKit is not
        // enabled.
        if (editorial?.Options is not { PublishKit: true }) return;
        var panel = new StackPanel { Margin = new Thickness(10) };
        panel.Children.Add(Copy("快手标题与介绍", 18, "#33456B", true));
        panel.Children.Add(Copy("文案来自本次已有剧情分析，不再付费生成。可在这里改字、复制；修改此处不会重做视频。",
            11, "#687794", false));
        // Starts from the first stored title, or empty when there are none; edits here change only
        // the text boxes, not the job.
        var title = new TextBox
        {
            Text = editorial.Titles.FirstOrDefault() ?? "",
            MinHeight = 40,
            MaxLength = 120,
            Margin = new Thickness(0, 5, 0, 8)
        };
        var description = new TextBox
        {
            Text = V5PublishCopy.Description(editorial),
            MinHeight = 150,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxLength = 3000,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        panel.Children.Add(Copy("作品标题", 12, "#43577C", true));
        panel.Children.Add(title);
        panel.Children.Add(Copy("作品介绍与标签", 12, "#43577C", true));
        panel.Children.Add(description);
        var status = Copy("导出视频时，会自动附带一份原始快手介绍 TXT；这里编辑的版本可另存。",
            11, "#687794", false);
        var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 5) };
        actions.Children.Add(Button("复制标题", async () =>
        {
            Clipboard.SetText(title.Text);
            status.Text = "标题已复制。";
        }));
        actions.Children.Add(Button("复制介绍与标签", async () =>
        {
            Clipboard.SetText(description.Text);
            status.Text = "介绍与标签已复制。";
        }));
        actions.Children.Add(Button("保存文案 TXT", async () =>
        {
            // Suggests a random file name with its dot removed, so a random name like abcdefgh.xyz
            // becomes abcdefghxyz.txt.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = "快手标题-" +
                    Path.GetRandomFileName().Replace(".", "", StringComparison.Ordinal) + ".txt",
                Filter = "文本文件|*.txt",
                OverwritePrompt = true
            };
            if (dialog.ShowDialog(this) != true) return;
            // CRLF line breaks, with the title and description in labelled blocks.
            var text = $"标题：{title.Text}\r\n\r\n介绍与标签：{description.Text}\r\n";
            // Writes to a sibling .writing file first and then replaces or moves it onto the
            // target, so the chosen file is only swapped once the text is fully written. A
            // leftover temp file is removed up front, and the finally block removes it if the
            // write or swap fails. UTF8Encoding(false) writes no byte-order mark.
            var temporary = dialog.FileName + ".writing";
            if (File.Exists(temporary)) File.Delete(temporary);
            try
            {
                await File.WriteAllTextAsync(temporary, text, new UTF8Encoding(false));
                if (File.Exists(dialog.FileName)) File.Replace(temporary, dialog.FileName, null);
                else File.Move(temporary, dialog.FileName);
                status.Text = "文案已保存：" + dialog.FileName;
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }));
        panel.Children.Add(actions);
        panel.Children.Add(status);
        // Each title after the first becomes a button that copies it into the title box for
        // further editing.
        if (editorial.Titles.Count > 1)
        {
            panel.Children.Add(Copy("也可以换一个标题", 12, "#43577C", true));
            foreach (var alternative in editorial.Titles.Skip(1))
                panel.Children.Add(Button(alternative, async () =>
                {
                    title.Text = alternative;
                    status.Text = "备用标题已带入；可再修改。";
                }));
        }
        // Appended to reportTabs as a scrollable tab.
        reportTabs.Items.Add(new TabItem
        {
            Header = "快手文案",
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        });
    }

    private async Task ExportDesktopAsync()
    {
        // Exports into the user's desktop folder; the notices update only after ExportCurrentAsync
        // completes without throwing.
        var path = await ExportCurrentAsync(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        footerNotice.Text = "视频、报告和快手介绍已保存到桌面。";
        exportedPath.Text = "已保存到桌面：" + path;
    }

    private Button ToolbarButton(string text, string icon, Func<Task> action)
    {
        // Starts from IdleButton, then replaces the plain content with an icon label, keeping the
        // text as the tooltip.
        var button = IdleButton(text, action, false);
        button.Content = V5Toolbar.Label(icon, text);
        button.FontSize = 12;
        button.Padding = new(10, 8, 10, 8);
        button.ToolTip = text;
        return button;
    }

    /// <summary>
    /// Builds the account button and its context menu. Both show the same profile, read again on
    /// each refresh.
    /// </summary>
    private Button BuildProfile()
    {
        var label = new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
            Foreground = Paint("#36435F"),
            MaxWidth = 100,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var status = new TextBlock
        {
            FontSize = 10,
            Foreground = Paint("#8993AC"),
            Margin = new Thickness(0, 3, 0, 0)
        };
        var avatar = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(16),
            Background = Paint("#E7EAFB"),
            Child = V5Toolbar.Icon("person"),
            Margin = new Thickness(0, 0, 9, 0)
        };
        var content = Row();
        content.Children.Add(avatar);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        text.Children.Add(label);
        text.Children.Add(status);
        content.Children.Add(text);
        content.Children.Add(V5Toolbar.Icon("chevron", 12));
        var button = new Button
        {
            Content = content,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 4, 4, 4),
            Margin = new Thickness(12, 0, 0, 0),
            Cursor = Cursors.Hand,
            MinHeight = 44
        };
        System.Windows.Automation.AutomationProperties.SetName(button, "账户菜单");
        // Registered alongside the window's other idle buttons.
        idleButtons.Add(button);
        var menu = new ContextMenu { MinWidth = 270 };
        // The menu and item styles below are looked up by key in this relative resource
        // dictionary.
        menu.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("V5AccountMenu.xaml", UriKind.Relative)
        });
        menu.Style = (Style)menu.Resources["AccountMenu"];
        var menuLabel = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = Paint("#36435F"),
            MaxWidth = 205,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var menuStatus = new TextBlock
        {
            FontSize = 11,
            Foreground = Paint("#8993AC"),
            Margin = new Thickness(0, 5, 0, 0)
        };
        var menuIdentity = new StackPanel();
        menuIdentity.Children.Add(menuLabel);
        menuIdentity.Children.Add(menuStatus);
        var identity = new MenuItem
        {
            Header = menuIdentity,
            Style = (Style)menu.Resources["AccountMenuIdentity"]
        };
        menu.Items.Add(identity);

        // Adds one icon-and-text menu item whose click runs through ErrorBoundaryAsync with a
        // shared fallback message.
        void AccountItem(string text, string icon, Func<Task> action)
        {
            var itemContent = Row();
            itemContent.Children.Add(V5Toolbar.Icon(icon, 15, "#6974AF"));
            itemContent.Children.Add(new TextBlock
            {
                Text = text,
                Margin = new Thickness(12, 0, 0, 0),
                FontSize = 14
            });
            var item = new MenuItem
            {
                Header = itemContent,
                Style = (Style)menu.Resources["AccountMenuItem"]
            };
            item.Click += async (_, _) => await ErrorBoundaryAsync(action, "账户菜单暂时无法打开。");
            menu.Items.Add(item);
        }
        AccountItem("账户中心", "person", AccountAsync);
        // Wrapped twice: the inner boundary supplies a message specific to the renewal page, and
        // the outer one from AccountItem still applies.
        AccountItem("开通 / 续费与支付记录", "guide", async () =>
            await ErrorBoundaryAsync(AccountAsync, "开通页面暂时不可用。"));
        menu.Items.Add(new Separator { Style = (Style)menu.Resources["AccountMenuSeparator"] });
        // After logout the whole application shuts down, not only this window.
        AccountItem("退出登录", "exit", async () =>
        {
            await LogoutAndCloseAsync();
            Application.Current.Shutdown();
        });
        button.ContextMenu = menu;
        // Reads the profile fresh each time and colours the status by account level; levels not
        // listed fall back to the grey default.
        void RefreshProfile()
        {
            var profile = V5AccountProfile.Read();
            label.Text = profile.DisplayName;
            status.Text = profile.StatusText;
            status.Foreground = Paint(profile.Level switch
            {
                V5AccountState.Active => "#2E9E66",
                V5AccountState.Trial or V5AccountState.Expired => "#596CD7",
                V5AccountState.Inactive => "#B0514A",
                _ => "#8993AC"
            });
            menuLabel.Text = profile.DisplayName;
            menuStatus.Text = profile.DetailText;
        }
        // Refreshes first, then opens the menu below the button, offset 10 units downward.
        void OpenAccountMenu(object? _ = null)
        {
            RefreshProfile();
            menu.PlacementTarget = button;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.VerticalOffset = 10;
            menu.IsOpen = true;
        }
        button.Click += async (_, _) => await ErrorBoundaryAsync(() =>
        {
            OpenAccountMenu();
            return Task.CompletedTask;
        }, "账户菜单暂时无法打开。");
        // The profile is refreshed when the menu opens, when the button loads and on
        // AccountClient.Changed. Clicking refreshes twice, once in OpenAccountMenu and once on
        // Opened.
        menu.Opened += (_, _) => RefreshProfile();
        AccountClient.Changed += RefreshProfile;
        // Removing the handler on Closed stops account changes from updating this window after it
        // closes.
        Closed += (_, _) => AccountClient.Changed -= RefreshProfile;
        button.Loaded += (_, _) => RefreshProfile();
        return button;
    }
}
