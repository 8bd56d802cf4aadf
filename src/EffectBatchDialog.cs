using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace VideoWorkbench;

internal sealed partial class EffectBatchDialog : UtilityDialog
{
    /// <summary>
    /// Replaced wholesale by ReadOptions only after validation succeeds, so a failed read leaves
    /// the last valid options in place.
    /// </summary>
    private EffectBatchOptions options;
    private EffectBatchSession session;
    /// <summary>
    /// These rows mirror options.Sources, Style.Overlays and Style.Watermarks; ReadOptions copies
    /// them back and BindOptions rebuilds them.
    /// </summary>
    private readonly ObservableCollection<EffectSourceRow> sources = [];
    private readonly ObservableCollection<EffectOverlayRow> overlays = [];
    private readonly ObservableCollection<EffectWatermarkRow> watermarks = [];
    /// <summary>
    /// Keyed by the names passed to NumberBox; adding a key twice throws, so each key belongs to
    /// one field.
    /// </summary>
    private readonly Dictionary<string, TextBox> numbers = [];
    private readonly Dictionary<string, TextBox> paths = [];
    private readonly TabControl pages;
    private readonly DataGrid sourceGrid, resultGrid, issueGrid;
    private readonly StackPanel setup, review, wizardSources, wizardRecipe, wizardEffects;
    private readonly TextBlock sourceHint, resultHint, selectedHint, planHint;
    private readonly ProgressBar taskProgress;
    private readonly MediaElement player;
    private readonly Image coverImage;
    private readonly ComboBox split, copies, ratio, size, frameRate, container, quality, motion, rotation, frameStep,
        blend;
    private readonly CheckBox bySource, variations, fill, muted, normalize, denoise, mirrored, exportCover;
    private readonly ListBox overlayList, watermarkList;
    private readonly ComboBox overlayKind, watermarkKind, watermarkColor;
    private readonly TextBox watermarkText;
    private readonly CheckBox loopOverlay, mixOverlayAudio;
    private readonly StackPanel overlayEditor, watermarkEditor;
    private readonly List<Button> outputButtons = [];
    private readonly CancellationTokenSource uiLifetime = new();
    private readonly UiLatestProgress<EffectBatchProgress> progressUpdates;
    private EffectOverlayRow editingOverlay;
    private EffectWatermarkRow editingWatermark;
    private CompositionDocument selectedDocument;
    private EffectBatchJob loadedJob;
    private VideoInfo musicSource, blendSource;
    /// <summary>
    /// While binding is true, the editor save methods and list selection handlers do nothing, so
    /// programmatic selection changes never write half-bound values back.
    /// </summary>
    private bool binding, closingSaved, playing, joining = false;
    /// <summary>
    /// Raised on every result selection change; async loads compare it afterwards and drop their
    /// outcome if the user has moved on.
    /// </summary>
    private int resultSelectionVersion;
    /// <summary>
    /// The last progress identity seen; the grid is refreshed only when job, completed count or
    /// stage changes, not on every fraction update.
    /// </summary>
    private Guid? lastProgressJob;
    private string lastProgressStage;
    private int lastProgressCompleted;

    private TextBlock TitleText(string value) => new() { Text = value, Style = (Style)Resources["EffectSectionTitle"] };

    private TextBlock Help(string value) => new() { Text = value, Style = (Style)Resources["EffectHelpText"] };

    private Border Card(UIElement content, bool primary = false) => new()
    {
        Child = content,
        Style = (Style)Resources[primary ? "EffectPrimaryCard" : "EffectCard"]
    };

    private StackPanel Section(string title, string help)
    {
        StackPanel panel = new();
        panel.Children.Add(TitleText(title));
        if (help.Length > 0) panel.Children.Add(Help(help));
        return panel;
    }

    /// <summary>
    /// Every action first checks the window is idle; a cancellation shows the stopped message, and
    /// any other exception becomes the status text instead of escaping the click handler.
    /// </summary>
    private Button Action(string name, Func<Task> action)
    {
        Button button = new() { Content = name, Style = (Style)Resources["EffectActionButton"] };
        AutomationProperties.SetName(button, name);
        button.Click += async (_, _) =>
        {
            try { RequireWindowIdle(); await action(); }
            catch (OperationCanceledException) { Message.Text = "已停止，完成的内容保留。"; }
            catch (Exception e) { Message.Text = StudioUserText.Reason(e); }
        };
        return button;
    }

    /// <summary>
    /// Output commands start disabled; UpdateSelectedResult enables them only for a finished result
    /// whose file exists.
    /// </summary>
    private Button OutputCommand(string name, Func<Task> action)
    {
        Button button = Command(name, action, false);
        outputButtons.Add(button);
        button.IsEnabled = false;
        ToolTipService.SetShowOnDisabled(button, true);
        button.ToolTip = "先完成处理，再选择结果加入轨道。";
        return button;
    }

    /// <summary>
    /// Also blocks actions while a result is being joined to the timeline, which RequireIdle alone
    /// does not cover.
    /// </summary>
    private void RequireWindowIdle()
    {
        RequireIdle();
        if (joining) throw new IOException("正在加入轨道，请稍候。");
    }

    /// <summary>
    /// Going back is always allowed; going forward reads and validates the whole plan, throwing if
    /// nothing is added.
    /// </summary>
    private Task ValidateWizardNavigationAsync(int from, int to)
    {
        RequireWindowIdle();
        if (to <= from) return Task.CompletedTask;
        ReadOptions(false);
        if (sources.Count == 0) throw new IOException("请先添加视频，再继续下一步。");
        options.Validate(true);
        return Task.CompletedTask;
    }

    private Grid Fields(params (string Label, FrameworkElement Control)[] fields)
    {
        Grid grid = new()
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
            }
        };
        foreach ((string label, FrameworkElement control) in fields)
        {
            StackPanel field = new();
            field.Children.Add(new TextBlock
            {
                Text = label,
                TextWrapping = TextWrapping.Wrap,
                Foreground = DubbingDialog.Paint("#BDC7CD"),
                Margin = new Thickness(0, 0, 0, 7)
            });
            if (control is TextBox text) text.Style = (Style)Resources["EffectOptionBox"];
            if (control is ComboBox choice) choice.Style = (Style)Resources["EffectOptionChoice"];
            control.HorizontalAlignment = HorizontalAlignment.Stretch;
            field.Children.Add(control);
            grid.Children.Add(field);
        }
        // Two columns at 650 px or wider, otherwise one. With 5 fields and 2 columns there are (5
        // + 1) / 2 = 3 rows; the inner margins only apply between the two columns.
        void Layout()
        {
            int columns = grid.ActualWidth >= 650 ? 2 : 1;
            grid.ColumnDefinitions[1].Width = columns == 1
                ? new GridLength(0)
                : new GridLength(1, GridUnitType.Star);
            int rows = (fields.Length + columns - 1) / columns;
            while (grid.RowDefinitions.Count < rows) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < grid.Children.Count; i++)
            {
                FrameworkElement child = (FrameworkElement)grid.Children[i];
                Grid.SetRow(child, i / columns);
                Grid.SetColumn(child, i % columns);
                child.Margin = new Thickness(i % columns == 1 ? 10 : 0, 0, columns == 2 && i % columns == 0 ? 10 : 0, 16);
            }
        }
        grid.SizeChanged += (_, _) => Layout();
        Layout();
        return grid;
    }

    /// <summary>
    /// Lists visual extensions that are not images, so the filter offers video only.
    /// </summary>
    private static string VideoFilter => "视频文件|" + string.Join(';',
        MediaFileTypes.Visual.Where(extension => !MediaFileTypes.Images.Contains(extension)).Select(extension => "*" + extension));

    private TextBox NumberBox(string key, string purpose)
    {
        TextBox box = new() { ToolTip = purpose };
        AutomationProperties.SetName(box, purpose);
        numbers.Add(key, box);
        return box;
    }

    private TextBox PathBox(string key)
    {
        TextBox box = new() { IsReadOnly = true, TextWrapping = TextWrapping.NoWrap, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, Style = (Style)Resources["EffectOptionBox"] };
        paths.Add(key, box);
        return box;
    }

    private UIElement FilePicker(string key, string choose, Func<Task> pick, Action clear = null)
    {
        StackPanel outer = new() { Children = { PathBox(key) } };
        WrapPanel row = new();
        row.Children.Add(Action(choose, pick));
        if (clear != null) row.Children.Add(Action("清除选择", () => { clear(); return Task.CompletedTask; }));
        outer.Children.Add(row);
        return outer;
    }

    private void AdvancedSection(string title, string help, UIElement content)
    {
        StackPanel stack = new();
        stack.Children.Add(Help(help));
        stack.Children.Add(content);
        wizardEffects.Children.Add(new Expander
        {
            Header = title,
            IsExpanded = false,
            Content = Card(stack),
            Style = (Style)Resources["EffectGroupExpander"]
        });
    }

    /// <summary>
    /// The item shown in a combo box is Name, while SelectedValue binds to Value.
    /// </summary>
    private sealed record Choice<T>(T Value, string Name)
    {
        public override string ToString() => Name;
    }
}
