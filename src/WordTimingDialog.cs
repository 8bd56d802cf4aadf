/*
 * Modal window for correcting the start and end time of each word in one caption cue. The
 * constructor clones the cue and copies its words into editable rows bound to a grid. Read builds
 * a new clone from those rows and passes it to CaptionEvidence.Validate. Saving or clearing sets
 * Result and closes with DialogResult true, so callers should read Result only after that.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VideoWorkbench;

internal sealed class WordTimingRow
{
    public string Text { get; set; } = "";
    public double Start { get; set; }
    public double End { get; set; }
    public double Confidence { get; set; }
}
internal sealed class WordTimingDialog : Window
{
    internal CaptionCue Result { get; private set; }
    private readonly ObservableCollection<WordTimingRow> rows;
    /// <summary>
    /// Snapshot taken at construction, so later changes to the caller's cue never reach Result;
    /// both actions start from a clone of it.
    /// </summary>
    private readonly CaptionCue original;
    private readonly DataGrid grid = new()
    {
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        Margin = new Thickness(0, 10, 0, 12)
    };
    private readonly TextBlock message = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Color.FromRgb(255, 171, 178))
    };

    internal WordTimingDialog(CaptionCue cue)
    {
        original = cue.Clone();
        // Rows are copies rather than the cue's word objects, so grid edits stay local until Read
        // builds new CaptionWord values.
        rows = new ObservableCollection<WordTimingRow>(
            cue.Words.Select(w => new WordTimingRow { Text = w.Text, Start = w.Start, End = w.End, Confidence = w.Confidence }));
        Title = "校对词时间";
        Width = 620;
        Height = 580;
        MinWidth = 480;
        MinHeight = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = DubbingDialog.Paint("#17191D");
        Foreground = DubbingDialog.Paint("#F2F4F7");
        FontFamily = new FontFamily("Microsoft YaHei UI");
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("EditorTheme.xaml", UriKind.Relative)
        });
        var root = new DockPanel { Margin = new Thickness(20) };
        Content = root;
        var header = new FeatureHeader(
            "校对词时间",
            $"修正每个词或字出现和结束的时间，让字幕与人声同步。当前字幕范围 {cue.Start:0.###}—{cue.End:0.###} 秒，请按顺序填写范围内的时间，再保存校对结果。");
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var bottom = new StackPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        bottom.Children.Add(message);
        var actions = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        bottom.Children.Add(actions);
        var clear = new Button { Content = "清除词时间", Margin = new Thickness(0, 10, 8, 0) };
        // Clearing keeps the original cue but drops every word and marks the timing as estimated,
        // and it skips validation.
        clear.Click += (_, _) =>
        {
            Result = original.Clone();
            Result.Words.Clear();
            Result.TimingSource = "estimated";
            DialogResult = true;
        };
        actions.Children.Add(clear);
        var apply = new Button { Content = "保存校对", Margin = new Thickness(0, 10, 0, 0) };
        apply.Click += (_, _) =>
        {
            try
            {
                // Commits the cell first and then the row, so a value still being typed reaches
                // its WordTimingRow before Read copies the rows.
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                Result = Read();
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // A failed commit or validation keeps the dialog open and shows the exception
                // text.
                message.Text = ex.Message;
            }
        };
        actions.Children.Add(apply);
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "词 / 字",
            Binding = new System.Windows.Data.Binding(nameof(WordTimingRow.Text)),
            IsReadOnly = true,
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "开始秒",
            Binding = new System.Windows.Data.Binding(nameof(WordTimingRow.Start)) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
            Width = 110
        });
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "结束秒",
            Binding = new System.Windows.Data.Binding(nameof(WordTimingRow.End)) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
            Width = 110
        });
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "参考结果",
            Binding = new System.Windows.Data.Binding(nameof(WordTimingRow.Confidence)) { StringFormat = "P0" },
            IsReadOnly = true,
            Width = 100
        });
        grid.ItemsSource = rows;
        root.Children.Add(grid);
        SourceInitialized += (_, _) => EditorWindowChrome.Apply(this);
    }
    /// <summary>
    /// Builds the saved cue from a clone of the original plus the row timings and tags it as
    /// provided. CaptionEvidence.Validate throws on bad values, and the save handler catches that.
    /// </summary>
    private CaptionCue Read()
    {
        var result = original.Clone();
        result.Words = rows.Select(r => new CaptionWord(r.Text, r.Start, r.End, r.Confidence)).ToList();
        result.TimingSource = "provided";
        CaptionEvidence.Validate(result);
        return result;
    }
}
