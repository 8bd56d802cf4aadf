/*
 * Runs a two-page window for rewriting pasted or imported source texts, reviewing the generated
 * versions and handing one checked version to smart mixing. The setup page edits the options
 * object: ReadInput and ReadOptions validate the controls on clones and copy them back only when
 * validation passes. The Bind methods push state back into the controls with the binding flag set,
 * so selection and text handlers ignore those programmatic changes. Prepare and Start rebuild the
 * session through TextRewriteProduction, reload it from the task folder and save the task record.
 * The ready, saving, sending and operating flags, checked by RequireWindowIdle, keep a second
 * command from starting while one is running.
 */
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace VideoWorkbench;

internal sealed class TextRewriteDialog : UtilityDialog
{
    /// <summary>
    /// Replaced as a whole by ReadOptions only after validation passes, so it always holds the last
    /// accepted settings; the null-forgiving initializer is overwritten in the constructor.
    /// </summary>
    private TextRewriteOptions options = null!;
    /// <summary>
    /// Replaced by Prepare, Restore and Reload results rather than mutated here; the job lists read
    /// by the grid and status methods come from whichever session was assigned last.
    /// </summary>
    private TextRewriteSession session = null!;
    /// <summary>
    /// Bound to the list box and refilled from options.Inputs by BindInputs; it holds the same
    /// input objects as options, so edits made through editingInput show up in both.
    /// </summary>
    private readonly ObservableCollection<TextRewriteInput> inputs = [];
    private readonly ListBox inputList;
    private readonly TabControl pages;
    private readonly StackPanel setup;
    private readonly StackPanel review;
    private readonly DataGrid results;
    private readonly TextBox inputName, original, protectedTerms, purpose, requirements, maxCharacters;
    private readonly ComboBox mode, versions, model;
    private readonly TextBox sourceComparison, rewritten;
    private readonly TextBlock sourceHint, totalHint, selectedHint, resultHint, factsHint, modeHint;
    private readonly CheckBox history;
    private readonly ProgressBar progress;
    private readonly UiLatestProgress<TextRewriteProgress> progressUpdates;
    private readonly CancellationTokenSource uiLifetime = new();
    private readonly SemaphoreSlim saveGate = new(1, 1);
    private readonly List<Button> resultButtons = [];
    private readonly Button send;
    /// <summary>
    /// The input whose fields are shown in the name, source and protected-terms boxes; ReadInput
    /// writes the boxes back into this object, so it must be changed only after ReadInput has run.
    /// </summary>
    private TextRewriteInput? editingInput;
    /// <summary>
    /// The job shown in the comparison boxes; it changes only after any unsaved edit of the
    /// previous job has been saved.
    /// </summary>
    private TextRewriteJob? editingJob;
    /// <summary>
    /// binding silences control event handlers during programmatic updates; ready turns true after
    /// the saved task loads; saving, sending and operating mark a running command so
    /// RequireWindowIdle refuses another.
    /// </summary>
    private bool binding, ready, saving, closingSaved, sending, operating;

    /// <summary>
    /// Set only by SendAsync just before the dialog closes with a true result; otherwise it stays
    /// null.
    /// </summary>
    internal IReadOnlyList<SmartMixInput>? SmartMixInputs { get; private set; }

    internal TextRewriteDialog(CompositionDocument document, string? folder = null)
        : base("文案改写", "粘贴或导入原文，选择保守型或创作型，准备版本后开始改写。逐份对照原文核对数字、人名、商品与事实，可修改、复制或导出；已核对的当前版本可送入智能混剪。", "textrewrite", document, folder)
    {
        Width = 1180; Height = 900; MinWidth = 720; FontSize = 13;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("TextRewriteTheme.xaml", UriKind.Relative) });
        AutomationProperties.SetName(this, "文案改写窗口");
        inputList = new ListBox { Height = 150 };
        pages = new TabControl();
        setup = new StackPanel();
        review = new StackPanel();
        results = StudioDialog.Table(220);
        inputName = new TextBox { MaxLength = 80 };
        original = LongBox(220, 6000);
        protectedTerms = LongBox(110, 6000);
        purpose = new TextBox { MaxLength = 300 };
        requirements = LongBox(90, 2000);
        maxCharacters = new TextBox { MaxLength = 4 };
        mode = new ComboBox { ItemsSource = new[] { "保守型", "创作型" } };
        versions = new ComboBox { ItemsSource = Enumerable.Range(1, 5).ToArray() };
        model = new ComboBox { DisplayMemberPath = nameof(TornerexModel.Name), SelectedValuePath = nameof(TornerexModel.Id) };
        sourceComparison = LongBox(260, 6000);
        rewritten = LongBox(260, 6000);
        sourceHint = new TextBlock(); totalHint = new TextBlock(); selectedHint = new TextBlock();
        resultHint = new TextBlock(); factsHint = new TextBlock(); modeHint = new TextBlock();
        history = new CheckBox { Content = "显示此前方案的版本", Margin = new(0, 4, 0, 10) };
        progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 5, Margin = new(0, 10, 0, 8) };
        // Progress reports are routed through this wrapper to ApplyProgress, which touches
        // controls, so it is disposed when the window closes.
        progressUpdates = new UiLatestProgress<TextRewriteProgress>(ApplyProgress);
        session = new TextRewriteSession();
        // Stored options are the starting point; ReloadAsync later replaces them with the
        // session's copy if a session file exists in the folder.
        options = LoadOptions(() => new TextRewriteOptions());
        BuildInputs();
        BuildRecipe();
        BuildResults();
        pages.Items.Add(new TabItem { Header = "1  原文与要求", Content = setup });
        pages.Items.Add(new TabItem { Header = "2  版本与结果", Content = review });
        Body.Children.Add(pages);
        Command("保存任务", SaveTaskAsync);
        Command("准备版本", PrepareAsync);
        Command("开始改写", StartAsync, true);
        send = Command("送入智能混剪", SendAsync);
        // Filling the controls before the tabs are shown gives every hint its initial text;
        // BindInputs also runs BindModels, which reads the service settings.
        BindInputs();
        // Until the saved task is restored, every command refuses to run.
        Body.IsEnabled = false;
        Loaded += StudioDialogLoaded;
        Closing += StudioDialogClosing;
        Closed += StudioDialogClosed;
    }

    /// <summary>
    /// Multi-line box used for source and rewritten text; MaxLength enforces the per-text character
    /// limit while typing or pasting into the box.
    /// </summary>
    private static TextBox LongBox(double height, int length) => new()
    {
        Height = height,
        MaxLength = length,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        VerticalContentAlignment = VerticalAlignment.Top,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
    };

    private TextBlock Help(string text) => new()
    {
        Text = text,
        Style = (Style)Resources["TextRewriteHelp"]
    };

    private StackPanel Section(string title, string text)
    {
        StackPanel panel = new();
        panel.Children.Add(new TextBlock
        {
            Text = title,
            Style = (Style)Resources["TextRewriteTitle"]
        });
        if (text.Length > 0)
        {
            panel.Children.Add(Help(text));
        }
        return panel;
    }

    private Border Card(UIElement content, bool primary = false) => new()
    {
        Child = content,
        Style = (Style)Resources[primary ? "TextRewritePrimaryCard" : "TextRewriteCard"]
    };

    /// <summary>
    /// Wraps a page-level button so every action runs under the same guard: idle check, saving
    /// flag, disabled body, and exceptions shown in Message instead of escaping the click handler.
    /// </summary>
    private Button Action(string text, Func<Task> action, bool result = false)
    {
        Button button = new()
        {
            Content = text,
            Style = (Style)Resources["TextRewriteAction"]
        };
        AutomationProperties.SetName(button, text);
        button.Click += async (_, _) =>
        {
            // held becomes true only after RequireWindowIdle passes, so a refused click never
            // clears the saving flag or re-enables the body owned by another running operation.
            bool held = false;
            try
            {
                RequireWindowIdle();
                saving = held = true;
                Body.IsEnabled = false;
                // Disables the result buttons immediately, since UpdateResultStatus includes
                // saving in their enabled test.
                UpdateResultStatus();
                await action();
            }
            catch (OperationCanceledException)
            {
                // A cancelled action is reported as a pause because finished versions are kept by
                // the production layer.
                Message.Text = "已暂停，完成的版本保留。";
            }
            catch (Exception ex)
            {
                Message.Text = StudioUserText.Reason(ex);
            }
            finally
            {
                if (held)
                {
                    saving = false;
                    // After the window has closed the lifetime token is cancelled, and touching
                    // the controls then would serve no purpose.
                    if (!uiLifetime.IsCancellationRequested)
                    {
                        Body.IsEnabled = true;
                        UpdateResultStatus();
                    }
                }
            }
        };
        // Result buttons are collected so UpdateResultStatus can enable them according to the
        // selected job.
        if (result)
        {
            resultButtons.Add(button);
        }
        return button;
    }

    /// <summary>
    /// Throws rather than returning false so that callers inside try blocks show the reason through
    /// the shared Message handling.
    /// </summary>
    private void RequireWindowIdle()
    {
        RequireIdle();
        if (!ready)
        {
            throw new IOException("正在恢复任务，请稍候。");
        }
        if (saving || sending || operating)
        {
            throw new IOException("正在保存当前文案，请稍候。");
        }
    }

    /// <summary>
    /// Lays labelled controls out in one or two columns depending on the grid's width and re-lays
    /// them on every size change.
    /// </summary>
    private Grid Fields(params (string Label, FrameworkElement Control)[] fields)
    {
        Grid grid = new();
        grid.ColumnDefinitions.Add(new()
        {
            Width = new(1, GridUnitType.Star)
        });
        grid.ColumnDefinitions.Add(new()
        {
            Width = new(1, GridUnitType.Star)
        });

        void Layout()
        {
            // At 650 pixels or wider two columns are used; the second column is collapsed to zero
            // width otherwise.
            int columns = grid.ActualWidth >= 650 ? 2 : 1;
            grid.ColumnDefinitions[1].Width = columns == 1 ? new(0) : new(1, GridUnitType.Star);
            // Rows needed are ceil(fields / columns): four fields take four rows in one column and
            // two rows in two columns; rows are only added, never removed, and surplus Auto rows
            // stay empty.
            while (grid.RowDefinitions.Count < (fields.Length + columns - 1) / columns)
            {
                grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            }
            for (int index = 0; index < grid.Children.Count; index++)
            {
                FrameworkElement element = (FrameworkElement)grid.Children[index];
                Grid.SetRow(element, index / columns);
                Grid.SetColumn(element, index % columns);
                // In two columns the left cell gets a right margin of 10 and the right cell a left
                // margin of 10, giving a 20-pixel gap; every cell gets a 16-pixel bottom margin.
                element.Margin = new(index % columns == 1 ? 10 : 0, 0, columns == 2 && index % columns == 0 ? 10 : 0, 16);
            }
        }
        foreach ((string label, FrameworkElement control) in fields)
        {
            StackPanel panel = new();
            panel.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = DubbingDialog.Paint("#BDC7CD"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new(0, 0, 0, 7)
            });
            if (control is TextBox box)
            {
                box.Style = (Style)Resources["TextRewriteBox"];
            }
            if (control is ComboBox combo)
            {
                combo.Style = (Style)Resources["TextRewriteChoice"];
            }
            control.HorizontalAlignment = HorizontalAlignment.Stretch;
            panel.Children.Add(control);
            grid.Children.Add(panel);
        }
        // Layout is also called once directly because a new grid has zero ActualWidth until it is
        // measured, which yields the one-column layout at first.
        grid.SizeChanged += (_, _) => Layout();
        Layout();
        return grid;
    }

    private void BuildInputs()
    {
        StackPanel panel = Section("01  添加原文", "无需导入视频。可以粘贴或导入文本，每份最多6000字；原文单独保留，生成版本不会覆盖它。");
        WrapPanel toolbar = new();
        toolbar.Children.Add(Action("新增原文", AddInputAsync));
        toolbar.Children.Add(Action("移除原文", RemoveInputAsync));
        toolbar.Children.Add(Action("导入文本", ImportAsync));
        toolbar.Children.Add(Action("粘贴文本", PasteAsync));
        panel.Children.Add(toolbar);
        inputList.ItemContainerStyle = (Style)Resources["TextRewriteOriginalItem"];
        inputList.ItemsSource = inputs;
        FrameworkElementFactory rowPanel = new(typeof(StackPanel));
        FrameworkElementFactory rowName = new(typeof(TextBlock));
        rowName.SetBinding(TextBlock.TextProperty, new Binding("Name"));
        rowName.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        rowPanel.AppendChild(rowName);
        FrameworkElementFactory rowLength = new(typeof(TextBlock));
        // Binds to the input's text length, so the row count refreshes only when the list calls
        // Items.Refresh, as ReadInput and BindInput do.
        rowLength.SetBinding(TextBlock.TextProperty, new Binding("Text.Length") { StringFormat = "{0} 字 · 原文保留" });
        rowLength.SetValue(TextBlock.ForegroundProperty, DubbingDialog.Paint("#ADBCC0"));
        rowLength.SetValue(TextBlock.MarginProperty, new Thickness(0, 5, 0, 0));
        rowPanel.AppendChild(rowLength);
        inputList.ItemTemplate = new DataTemplate { VisualTree = rowPanel };
        panel.Children.Add(inputList);

        panel.Children.Add(Fields(("原文名称", inputName)));
        original.Style = (Style)Resources["TextRewriteComparison"];
        panel.Children.Add(original);
        sourceHint.Style = (Style)Resources["TextRewriteHelp"];
        panel.Children.Add(sourceHint);
        StackPanel protectedSection = new();
        protectedSection.Children.Add(Help("填写原文中不能改变的人名、商品名或事实短句，每行一条。数字会另行提示；机器提示不能代替你核对事实。每份原文独立保留这份列表。"));
        protectedTerms.Style = (Style)Resources["TextRewriteComparison"];
        protectedSection.Children.Add(protectedTerms);
        panel.Children.Add(new Expander
        {
            Header = "保护内容",
            Content = protectedSection,
            Margin = new(0, 8, 0, 12)
        });
        setup.Children.Add(Card(panel));
        // Switching source texts first saves the current box contents into the old input; if that
        // fails validation the selection is reverted so the boxes still match editingInput.
        inputList.SelectionChanged += (_, _) =>
        {
            if (binding)
            {
                return;
            }
            TextRewriteInput? selected = inputList.SelectedItem as TextRewriteInput;
            try
            {
                RequireWindowIdle();
                ReadInput();
                editingInput = selected;
                BindInput();
            }
            catch (Exception ex)
            {
                // The revert is done with binding set so this same handler does not run again for
                // the programmatic selection change.
                binding = true;
                inputList.SelectedItem = editingInput;
                binding = false;
                Message.Text = StudioUserText.Reason(ex);
            }
        };
        // Only the hint is refreshed while typing; the text reaches the input object when
        // ReadInput runs on the next command or selection change.
        original.TextChanged += (_, _) =>
        {
            if (!binding)
            {
                UpdateInputHint();
            }
        };
    }

    private void BuildRecipe()
    {
        StackPanel panel = Section("02  改写要求", "保守型优先保留表达与结构，创作型允许重组表达；两种方式都需要保留原文事实。每个版本分别生成，开始前会使用已设置的分析服务。");
        panel.Children.Add(Fields(
            ("改写方式", mode),
            ("每份生成数量（1至5版）", versions),
            ("改写目的", purpose),
            ("每版字数上限（1至6000字）", maxCharacters)));
        modeHint.Style = (Style)Resources["TextRewriteHelp"];
        panel.Children.Add(modeHint);
        requirements.Style = (Style)Resources["TextRewriteComparison"];
        panel.Children.Add(Help("补充要求（可选），例如适合口播、减少重复或保留结尾。"));
        panel.Children.Add(requirements);
        StackPanel advanced = new();
        advanced.Children.Add(Fields(("文字分析服务", model)));
        // Current choices are read first so they are not lost when BindModels rebuilds the model
        // list after the settings dialog closes.
        advanced.Children.Add(Action("服务设置", () =>
        {
            ReadOptions(false);
            new TornerexSettingsDialog(null, null, false, AiService.None) { Owner = DialogOwner }.ShowDialog();
            // The list is rebuilt with the model held in options, which ReadOptions(false) just
            // updated from the combo box.
            BindModels(options.Model);
            return Task.CompletedTask;
        }));
        panel.Children.Add(new Expander
        {
            Header = "更多设置",
            Content = advanced,
            Margin = new(0, 12, 0, 12)
        });
        totalHint.Style = (Style)Resources["TextRewriteHelp"];
        panel.Children.Add(totalHint);
        panel.Children.Add(Action("查看结果", () =>
        {
            // Validates the settings without requiring inputs before switching to the results
            // page, so a bad field blocks the switch and is reported.
            ReadOptions(false);
            pages.SelectedIndex = 1;
            RefreshResults();
            return Task.CompletedTask;
        }));
        setup.Children.Add(Card(panel, true));
        mode.SelectionChanged += (_, _) =>
        {
            if (!binding)
            {
                UpdateInputHint();
            }
        };
        versions.SelectionChanged += (_, _) =>
        {
            if (!binding)
            {
                UpdateInputHint();
            }
        };
    }

    private void BuildResults()
    {
        StackPanel panel = Section("03  版本与结果", "每份原文的各版本分别保存。生成成功后先对照检查；暂停或恢复不会再次提交成功版本，结果不明的提交需要先核对。");
        progress.Style = (Style)Resources["TextRewriteProgress"];
        panel.Children.Add(progress);
        resultHint.Style = (Style)Resources["TextRewriteHelp"];
        panel.Children.Add(resultHint);
        panel.Children.Add(history);
        // Both states rebuild the grid because the history box decides whether jobs from earlier
        // batches are listed.
        history.Checked += (_, _) => RefreshResults();
        history.Unchecked += (_, _) => RefreshResults();
        StudioDialog.Column(results, "原文与版本", "Name", true, 3);
        StudioDialog.Column(results, "状态", "State", true, 1);
        StudioDialog.Column(results, "说明", "Error", true, 3);
        panel.Children.Add(results);
        selectedHint.Style = (Style)Resources["TextRewriteHelp"];
        panel.Children.Add(selectedHint);

        sourceComparison.IsReadOnly = true;
        sourceComparison.Style = (Style)Resources["TextRewriteComparison"];
        rewritten.Style = (Style)Resources["TextRewriteComparison"];
        panel.Children.Add(Fields(
            ("生成时原文（保留不改）", sourceComparison),
            ("当前改写（可编辑）", rewritten)));
        factsHint.Style = (Style)Resources["TextRewriteHelp"];
        panel.Children.Add(new Border
        {
            Child = factsHint,
            Style = (Style)Resources["TextRewriteWarning"]
        });
        WrapPanel commands = new();
        commands.Children.Add(Action("保存修改", SaveEditAsync, true));
        commands.Children.Add(Action("已核对事实", ConfirmAsync, true));
        commands.Children.Add(Action("复制文案", CopyAsync, true));
        commands.Children.Add(Action("导出文案", ExportAsync, true));
        commands.Children.Add(Action("核对提交", ConfirmSubmissionAsync));
        panel.Children.Add(commands);
        review.Children.Add(Card(panel));
        // Any unsaved edit of the current job is saved before the selection moves; if saving or
        // the idle check fails, the grid selection is put back on editingJob.
        results.SelectionChanged += async (_, _) =>
        {
            if (binding)
            {
                return;
            }
            TextRewriteJob? next = results.SelectedItem as TextRewriteJob;
            try
            {
                RequireWindowIdle();
                await SaveSelectedEditAsync();
                editingJob = next;
                BindResult();
            }
            catch (Exception ex)
            {
                binding = true;
                results.SelectedItem = editingJob;
                binding = false;
                Message.Text = StudioUserText.Reason(ex);
            }
        };
        // Each keystroke recomputes the dirty state, which disables sending and changes the facts
        // hint until the edit is saved.
        rewritten.TextChanged += (_, _) =>
        {
            if (binding)
            {
                return;
            }
            UpdateResultStatus();
        };
    }

    /// <summary>
    /// Refills the list from options and restores the selection by Id, falling back to the first
    /// input when the old one no longer exists.
    /// </summary>
    private void BindInputs()
    {
        binding = true;
        Guid? selected = editingInput?.Id;
        inputs.Clear();
        foreach (TextRewriteInput input in options.Inputs)
        {
            inputs.Add(input);
        }
        // Matching is by Id because inputs may be new objects after options are replaced from the
        // session.
        editingInput = inputs.FirstOrDefault(input => input.Id == selected) ?? inputs.FirstOrDefault();
        inputList.SelectedItem = editingInput;
        mode.SelectedItem = options.Mode;
        versions.SelectedItem = options.Versions;
        purpose.Text = options.Purpose;
        requirements.Text = options.Requirements;
        maxCharacters.Text = options.MaxCharacters.ToString(CultureInfo.InvariantCulture);
        BindModels(options.Model);
        // binding is cleared before BindInput because BindInput sets and clears the flag itself.
        binding = false;
        BindInput();
    }

    /// <summary>
    /// Shows the analysis models from the saved service settings, plus the selected model from the
    /// catalog when the settings no longer list it, so a stored choice stays selectable.
    /// </summary>
    private void BindModels(string selected)
    {
        // The incoming flag is restored at the end, so a call from inside BindInputs leaves
        // binding set until BindInputs itself clears it.
        bool first = binding;
        binding = true;
        List<TornerexModel> available = TornerexSettings.Load().Models.Where(value => value.Purpose == "analysis").ToList();
        TornerexModel? resolved = TornerexCatalog.Resolve(selected);
        if (resolved is not null && available.All(value => value.Id != selected))
        {
            available.Add(resolved);
        }
        model.ItemsSource = available;
        model.SelectedValue = selected;
        binding = first;
    }

    /// <summary>
    /// Disables the text boxes when no input is selected, so nothing typed there can be lost
    /// without an input to hold it.
    /// </summary>
    private void BindInput()
    {
        binding = true;
        inputName.Text = editingInput?.Name ?? "";
        original.Text = editingInput?.Text ?? "";
        protectedTerms.Text = editingInput is null ? "" : string.Join(Environment.NewLine, editingInput.ProtectedTerms);
        inputName.IsEnabled = original.IsEnabled = protectedTerms.IsEnabled = editingInput is not null;
        binding = false;
        // Refreshes the list rows because name and length shown there may have changed since the
        // last bind.
        inputList.Items.Refresh();
        UpdateInputHint();
    }

    /// <summary>
    /// Validation runs on a clone, so if it throws, the live input keeps its previous values and
    /// the boxes keep the rejected text for correction.
    /// </summary>
    private void ReadInput()
    {
        if (editingInput is null)
        {
            return;
        }
        TextRewriteInput edited = editingInput.Clone();
        edited.Name = inputName.Text.Trim();
        edited.Text = original.Text;
        // Terms are split on CR and LF, trimmed and stripped of empties: "A\r\n\r\n B " gives
        // ["A", "B"].
        edited.ProtectedTerms = [.. protectedTerms.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(value => value.Trim()).Where(value => value.Length > 0)];
        edited.Validate(false);
        editingInput.Name = edited.Name;
        editingInput.Text = edited.Text;
        editingInput.ProtectedTerms = edited.ProtectedTerms;
        inputList.Items.Refresh();
    }

    /// <summary>
    /// Reads every control into a cloned options object, validates it and only then replaces
    /// options; requireInputs is passed through to Validate by commands that need source texts.
    /// </summary>
    private void ReadOptions(bool requireInputs)
    {
        ReadInput();
        TextRewriteOptions edited = options.Clone();
        // Inputs are cloned so later edits in the list do not change the validated snapshot.
        edited.Inputs = [.. inputs.Select(input => input.Clone())];
        edited.Mode = mode.SelectedItem as string ?? "";
        edited.Purpose = purpose.Text.Trim();
        edited.Requirements = requirements.Text;
        // No selected version count becomes 0 and no selected mode becomes an empty string,
        // leaving Validate to reject them.
        edited.Versions = versions.SelectedItem is int value ? value : 0;
        // The limit is parsed with the invariant culture, so only plain integer digits with an
        // optional sign are accepted; anything else throws before Validate runs.
        if (!int.TryParse(maxCharacters.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int limit))
        {
            throw new ArgumentException("请填写1至6000之间的每版字数上限。");
        }
        edited.MaxCharacters = limit;
        // A combo box with nothing selected keeps the previous model instead of clearing it.
        edited.Model = model.SelectedValue as string ?? options.Model;
        edited.Validate(requireInputs);
        options = edited;
    }

    private void UpdateInputHint()
    {
        sourceHint.Text = editingInput is null
            ? "添加一份原文即可开始。"
            : $"当前 {original.Text.Length} / 6000 字。原文和保护内容会分别保存。";
        // The combo's value is preferred over options because the user may have changed it without
        // ReadOptions having run yet.
        int count = versions.SelectedItem is int readableCount ? readableCount : options.Versions;
        // For example 3 inputs with 2 versions each shows 6 versions in total.
        totalHint.Text = $"{inputs.Count} 份原文 × 每份 {count} 版，共 {inputs.Count * count} 版；每批最多20份原文、100版。";
        modeHint.Text = (mode.SelectedItem as string ?? options.Mode) == "保守型"
            ? "保守型：优先保留原文结构与含义，调整措辞。"
            : "创作型：允许重组开头、顺序与表达，不允许擅自改变事实。";
    }

    /// <summary>
    /// Lists the current batch, or every stored job when history is shown, and keeps the same job
    /// selected by Id when it is still listed.
    /// </summary>
    private void RefreshResults()
    {
        Guid? selected = editingJob?.Id;
        List<TextRewriteJob> visible = [.. session.Jobs.Where(job => history.IsChecked == true || job.Batch == session.Batch)];
        binding = true;
        results.ItemsSource = visible;
        // Without the old job, the first job that has a result is preferred over a job still
        // waiting, so the comparison boxes show generated text where possible.
        editingJob = visible.FirstOrDefault(job => job.Id == selected)
            ?? visible.FirstOrDefault(job => job.HasResult) ?? visible.FirstOrDefault();
        results.SelectedItem = editingJob;
        binding = false;
        BindResult();
    }

    private void BindResult()
    {
        binding = true;
        sourceComparison.Text = editingJob?.Source.Text ?? "";
        rewritten.Text = editingJob?.Text ?? "";
        // Only a generated job from a batch whose fingerprint matches the current options can be
        // edited; older results stay read-only.
        rewritten.IsReadOnly = editingJob is null || !editingJob.HasResult || editingJob.Batch != options.Fingerprint();
        binding = false;
        UpdateResultStatus();
    }

    /// <summary>
    /// Counts as dirty only for a job with a result whose text differs from the edit box; jobs
    /// without results are never dirty.
    /// </summary>
    private bool DirtyResult => editingJob is { HasResult: true } value && rewritten.Text != value.Text;

    private void UpdateResultStatus()
    {
        // Counts cover only the session's current batch, whatever the history box shows; for 10
        // jobs, 6 generated and 1 awaiting confirmation, the pending count is 3.
        TextRewriteJob[] current = session.Jobs.Where(job => job.Batch == session.Batch).ToArray();
        int generated = current.Count(job => job.HasResult);
        int confirming = current.Count(job => job.State == "待核对提交");
        resultHint.Text = $"本轮 {current.Length} 版 · 已生成 {generated} 版 · 需核对提交 {confirming} 版 · 待处理 {current.Length - generated - confirming} 版";
        TextRewriteJob? editing = editingJob;
        // A job belongs to the current request when its batch equals the fingerprint of the
        // present options, so changing sources or requirements makes earlier results non-current.
        bool currentRequest = editing is not null && editing.Batch == options.Fingerprint();
        rewritten.IsReadOnly = editing?.HasResult != true || !currentRequest;
        selectedHint.Text = editing is null
            ? "先添加原文并准备版本。"
            : $"{editing.Name} · 原文 {editing.Source.Text.Length} 字 · 当前改写 {rewritten.Text.Length} 字"
                + (DirtyResult ? " · 修改尚未保存，原核对已失效" : "")
                + (currentRequest ? "" : "\n此结果对应此前原文和要求，原内容仍保留；需要继续编辑或制作时，请使用原方案或重新准备版本。")
                + (editing.Error.Length == 0 ? "" : "\n" + editing.Error);
        factsHint.Text = editing is null || !editing.HasResult
            ? "生成后请逐份核对事实。软件只能提示部分数字和保护内容问题，不能判断全部事实。"
            : DirtyResult
                ? "文案已修改，原事实确认已失效。先保存修改，再核对当前文字中的数字、人名、商品和事实。"
                : (TextRewriteProduction.CanSend(session, editing) ? "当前文字已由你确认事实。再次编辑或更改原文、要求后，需要重新核对。" : "当前文字尚未确认。请对照原文核对事实，再点击“已核对事实”。")
                    + (editing.Warnings.Count == 0 ? "" : "\n" + string.Join('\n', editing.Warnings.Select(warning => warning.Message)));
        foreach (Button button in resultButtons)
        {
            // Copy and export are matched by their label text and stay enabled for older results;
            // the other result buttons also need the current request, so renaming those labels
            // changes this rule.
            button.IsEnabled = ready && !Busy && !saving && !sending && !operating && editing?.HasResult == true
                && ((Equals(button.Content, "复制文案") || Equals(button.Content, "导出文案")) || currentRequest);
        }
        // Sending needs a saved, current job that TextRewriteProduction reports as sendable, on
        // top of the window being idle.
        send.IsEnabled = ready && !Busy && !saving && !sending && !operating && editing is not null && !DirtyResult
            && currentRequest && TextRewriteProduction.CanSend(session, editing);
        results.Items.Refresh();
    }

    /// <summary>
    /// Current box contents are read first, otherwise BindInputs would overwrite unsaved edits with
    /// the stored values.
    /// </summary>
    private Task AddInputAsync()
    {
        ReadOptions(false);
        if (inputs.Count >= 20)
        {
            throw new IOException("每批最多20份原文，请分批保存。");
        }
        TextRewriteInput input = new()
        {
            Name = "原文 " + (inputs.Count + 1)
        };
        options.Inputs.Add(input);
        editingInput = input;
        BindInputs();
        return Task.CompletedTask;
    }

    private Task RemoveInputAsync()
    {
        ReadOptions(false);
        // ReadOptions ran first, so unsaved edits in other inputs are kept while the selected one
        // is removed.
        TextRewriteInput input = editingInput ?? throw new IOException("请选择原文。");
        options.Inputs.RemoveAll(value => value.Id == input.Id);
        editingInput = null;
        BindInputs();
        return Task.CompletedTask;
    }

    private Task PasteAsync()
    {
        if (!Clipboard.ContainsText())
        {
            throw new IOException("剪贴板中没有文字。");
        }
        string value = Clipboard.GetText();
        // Matches the MaxLength of the source box so pasted text is never cut off silently by the
        // control.
        if (value.Length > 6000)
        {
            throw new IOException("一次原文最多6000字，请分成多份添加。");
        }
        if (editingInput is null)
        {
            // AddInputAsync completes synchronously, so blocking on it here does not wait on
            // anything.
            AddInputAsync().GetAwaiter().GetResult();
        }
        if (original.Text.Length > 0 && MessageBox.Show(DialogOwner, "将剪贴板文字放入当前原文。当前已填写的文字将被替换，已生成版本仍保留。是否继续？",
                "粘贴文本", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return Task.CompletedTask;
        }
        // Setting the box text triggers the hint update; the text is stored in the input by the
        // next ReadInput.
        original.Text = value;
        return Task.CompletedTask;
    }

    private async Task ImportAsync()
    {
        ReadOptions(false);
        OpenFileDialog dialog = new()
        {
            Title = "导入原文文本",
            Filter = "文本文件|*.txt",
            Multiselect = true
        };
        if (dialog.ShowDialog(DialogOwner) == true)
        {
            await ImportFilesAsync(dialog.FileNames);
        }
    }

    private async Task ImportFilesAsync(IEnumerable<string> files)
    {
        // Paths are normalized and deduplicated case-insensitively, so choosing the same file
        // twice counts once toward the limit of 20.
        string[] candidates = [.. files.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)];
        if (candidates.Length == 0 || candidates.Length + inputs.Count > 20)
        {
            throw new IOException("导入后每批最多20份原文，请减少所选文本。");
        }
        List<TextRewriteInput> added = new();
        // Every file is read and validated before any is added, so one failing file leaves the
        // list unchanged.
        foreach (string file in candidates)
        {
            string name = Path.GetFileNameWithoutExtension(file);
            if (name.Length > 80)
            {
                // Names are cut to 80 characters to match the MaxLength of the name box.
                name = name[..80];
            }
            TextRewriteInput input = new()
            {
                Name = name.Length == 0 ? "导入原文" : name,
                Text = await TextRewriteDialog.ReadTextFileAsync(file, uiLifetime.Token)
            };
            input.Validate(true);
            added.Add(input);
        }
        options.Inputs.AddRange(added);
        // candidates is non-empty here and every file either adds an input or throws, so added has
        // at least one item.
        editingInput = added[0];
        BindInputs();
        Message.Text = $"已添加 {added.Count} 份原文，原文件保留。";
    }

    /// <summary>
    /// Reads a text file and decodes it from its byte-order mark, else as strict UTF-8, else as
    /// GB18030, then rejects empty, overlong or control-character text.
    /// </summary>
    internal static async Task<string> ReadTextFileAsync(string file, CancellationToken token)
    {
        // The 100000-byte size cap is applied before reading; the 6000-character limit is checked
        // after decoding, since bytes per character depend on the encoding.
        if (!Path.GetExtension(file).Equals(".txt", StringComparison.OrdinalIgnoreCase)
            || new FileInfo(file).Length > 100000)
        {
            throw new IOException("请选择文字量不超过6000字的TXT文件。");
        }
        byte[] bytes = await File.ReadAllBytesAsync(file, token);
        Encoding encoding;
        int offset = 0;
        // The four-byte prefix beginning FF FE has to be tested before the two-byte FF FE prefix,
        // which it contains, or such files would take the two-byte branch.
        if (bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xFE, 0, 0 }))
        {
            // Each decoder is built to throw on invalid bytes, and offset skips the prefix bytes
            // so they do not become text.
            encoding = new UTF32Encoding(false, true, true);
            offset = 4;
        }
        else if (bytes.AsSpan().StartsWith(new byte[] { 0, 0, 0xFE, 0xFF }))
        {
            encoding = new UTF32Encoding(true, true, true);
            offset = 4;
        }
        else if (bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xFE }))
        {
            encoding = new UnicodeEncoding(false, true, true);
            offset = 2;
        }
        else if (bytes.AsSpan().StartsWith(new byte[] { 0xFE, 0xFF }))
        {
            encoding = new UnicodeEncoding(true, true, true);
            offset = 2;
        }
        else
        {
            encoding = new UTF8Encoding(false, true);
            if (bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
            {
                offset = 3;
            }
        }
        string text;
        try
        {
            text = encoding.GetString(bytes, offset, bytes.Length - offset);
        }
        catch (DecoderFallbackException) when (offset == 0)
        {
            // Registering the code-page provider makes GB18030 available, since the core runtime
            // does not include it by default.
            System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            text = System.Text.Encoding.GetEncoding(
                "GB18030",
                EncoderFallback.ExceptionFallback,
                DecoderFallback.ExceptionFallback).GetString(bytes);
        }
        if (string.IsNullOrWhiteSpace(text) || text.Length > 6000
            || text.Any(character => char.IsControl(character) && character is not ('\r' or '\n' or '\t')))
        {
            throw new IOException("文本为空、超过6000字或包含无法使用的内容，请整理后导入。");
        }
        return text;
    }

    /// <summary>
    /// Replaces the session from disk and adopts its options only when a session file exists, so a
    /// new folder keeps the options from LoadOptions.
    /// </summary>
    private async Task ReloadAsync()
    {
        session = await TextRewriteProduction.RestoreAsync(Folder, uiLifetime.Token);
        if (uiLifetime.IsCancellationRequested)
        {
            return;
        }
        if (File.Exists(TextRewriteSession.FileName(Folder)))
        {
            options = session.Options.Clone();
            BindInputs();
        }
        RefreshResults();
    }

    /// <summary>
    /// Saves the edit box into the selected job, if dirty, through the production layer; saveGate
    /// keeps two saves from writing at the same time.
    /// </summary>
    private async Task SaveSelectedEditAsync()
    {
        TextRewriteJob? job = editingJob;
        if (job is null || !DirtyResult)
        {
            return;
        }
        // An edit of a result from an earlier request is refused, matching the read-only rule
        // applied by BindResult.
        if (job.Batch != options.Fingerprint())
        {
            throw new IOException("原文或要求已改变，请先恢复原方案，再保存该版本修改。");
        }
        string edited = rewritten.Text;
        await saveGate.WaitAsync(uiLifetime.Token);
        try
        {
            await TextRewriteProduction.SaveEditAsync(session, job, edited, Folder, uiLifetime.Token);
        }
        finally
        {
            saveGate.Release();
        }
        UpdateResultStatus();
    }

    /// <summary>
    /// Writes options into the session file and the stored settings, then creates or updates the
    /// task entry keyed by this folder's request path.
    /// </summary>
    private async Task SaveTaskCoreAsync()
    {
        session.Options = options.Clone();
        await session.SaveOptionsAsync(Folder);
        await PersistOptionsAsync(options, CancellationToken.None);
        string request = Path.Combine(Folder, "制作任务.json");
        StudioTask task = (await StudioTasks.ListAsync()).FirstOrDefault(value => value.Request == request) ?? new()
        {
            Name = "文案改写",
            Kind = "utility",
            Folder = Folder,
            Request = request
        };
        TextRewriteJob[] current = session.Jobs.Where(job => job.Batch == session.Batch).ToArray();
        // The task is completed only when the current batch is non-empty and every job has a
        // result; otherwise it is paused.
        task.State = current.Length == 0 || !current.All(job => job.HasResult) ? "已暂停" : "已完成";
        task.Stage = $"已生成 {current.Count(job => job.HasResult)} / {current.Length} 版，可继续核对";
        await StudioTasks.SaveAsync(task);
    }

    /// <summary>
    /// Shared by the save command and the closing handler; saving is cleared in finally so a failed
    /// save does not lock the window.
    /// </summary>
    private async Task SaveTaskAsync()
    {
        RequireWindowIdle();
        ReadOptions(false);
        saving = true;
        Body.IsEnabled = false;
        UpdateResultStatus();
        try
        {
            await SaveSelectedEditAsync();
            await SaveTaskCoreAsync();
            Message.Text = "原文、要求、版本与核对状态已保存。";
        }
        finally
        {
            saving = false;
            if (!uiLifetime.IsCancellationRequested)
            {
                Body.IsEnabled = true;
                UpdateResultStatus();
            }
        }
    }

    /// <summary>
    /// Creates the jobs for the validated options without generating text; prepared tells whether
    /// the background step replaced the session before it ended.
    /// </summary>
    private async Task PrepareAsync()
    {
        RequireWindowIdle();
        operating = true;
        Body.IsEnabled = false;
        UpdateResultStatus();
        try
        {
            ReadOptions(true);
            await SaveSelectedEditAsync();
            // The background step works on a clone, so later edits to options cannot change the
            // request being prepared.
            TextRewriteOptions snapshot = options.Clone();
            bool prepared = false;
            Begin(snapshot, async token =>
            {
                session = await TextRewriteProduction.PrepareAsync(snapshot, Folder, token);
                prepared = true;
            });
            await Completion;
            if (uiLifetime.IsCancellationRequested)
            {
                return;
            }
            // Body is disabled again because Completion may have re-enabled it while the reload
            // and save below are still running.
            Body.IsEnabled = false;
            progressUpdates.Clear();
            await ReloadAsync();
            await SaveTaskCoreAsync();
            pages.SelectedIndex = 1;
            if (prepared)
            {
                Message.Text = $"已准备 {session.Jobs.Count(job => job.Batch == session.Batch)} 个版本，点击开始改写生成；准备版本不会提交改写。";
            }
        }
        finally
        {
            operating = false;
            if (!uiLifetime.IsCancellationRequested)
            {
                Body.IsEnabled = true;
                UpdateResultStatus();
            }
        }
    }

    /// <summary>
    /// Prepares and runs generation in one background step; the finally block reloads the session
    /// from disk, without a token, so a paused or failed run still shows what was saved.
    /// </summary>
    private async Task StartAsync()
    {
        RequireWindowIdle();
        operating = true;
        Body.IsEnabled = false;
        UpdateResultStatus();
        try
        {
            ReadOptions(true);
            await SaveSelectedEditAsync();
            TextRewriteOptions snapshot = options.Clone();
            bool ended = false, prepared = false;
            Begin(snapshot, async token =>
            {
                try
                {
                    session = await TextRewriteProduction.PrepareAsync(snapshot, Folder, token);
                    prepared = true;
                    RefreshResults();
                    pages.SelectedIndex = 1;
                    await TextRewriteProduction.RunAsync(session, Folder, progressUpdates.Report, token);
                    ended = true;
                }
                finally
                {
                    session = await TextRewriteProduction.RestoreAsync(Folder);
                    RefreshResults();
                }
            });
            await Completion;
            if (uiLifetime.IsCancellationRequested)
            {
                return;
            }
            Body.IsEnabled = false;
            // The message from the background step is captured before later calls can replace it,
            // and is reused in the pause summary.
            string operationMessage = Message.Text;
            progressUpdates.Clear();
            // When preparation failed, the snapshot stands in so the validated request is still
            // shown and saved.
            options = prepared ? session.Options.Clone() : snapshot;
            BindInputs();
            await SaveTaskCoreAsync();
            RefreshResults();
            if (!prepared)
            {
                return;
            }
            TextRewriteJob[] current = session.Jobs.Where(job => job.Batch == session.Batch).ToArray();
            int generated = current.Count(job => job.HasResult);
            int confirming = current.Count(job => job.State == "待核对提交");
            int waiting = current.Length - generated - confirming;
            // An interrupted run keeps the earlier message and adds the counts; a finished run
            // names the first open issue: unconfirmed submissions first, then unfinished jobs.
            Message.Text = !ended
                ? operationMessage + $"\n已生成 {generated} 版，待处理 {waiting} 版，需核对提交 {confirming} 版。"
                : confirming > 0
                    ? $"已生成 {generated} 版，另有 {confirming} 版需核对提交。请先核对服务平台再决定是否重试。"
                    : waiting > 0
                        ? $"已生成 {generated} 版，{waiting} 版尚未完成，请查看各项说明。"
                        : $"已生成 {generated} 版。请逐份对照原文，修改并核对事实后使用。";
        }
        finally
        {
            operating = false;
            if (!uiLifetime.IsCancellationRequested)
            {
                Body.IsEnabled = true;
                UpdateResultStatus();
            }
        }
    }

    /// <summary>
    /// Progress is shown as Completed/Total: 3 of 8 gives 37.5; a total of 0 gives 0 to avoid
    /// dividing by zero.
    /// </summary>
    private void ApplyProgress(TextRewriteProgress value)
    {
        Message.Text = $"{value.Stage} · 已生成 {value.Completed}/{value.Total} · 需核对提交 {value.Unconfirmed}";
        progress.Value = value.Total == 0 ? 0 : value.Completed * 100.0 / value.Total;
        // While a background step runs, the whole grid is rebuilt so new results appear; otherwise
        // only the counts and buttons are refreshed.
        if (Busy)
        {
            RefreshResults();
        }
        else
        {
            UpdateResultStatus();
        }
    }

    private async Task SaveEditAsync()
    {
        ReadOptions(false);
        await SaveSelectedEditAsync();
        await SaveTaskCoreAsync();
        BindResult();
        Message.Text = "修改已保存。请核对当前文字，再确认事实；原文与最初生成文字均保留。";
    }

    /// <summary>
    /// The edit is saved before confirming, so the confirmation is recorded for the text actually
    /// in the box.
    /// </summary>
    private async Task ConfirmAsync()
    {
        ReadOptions(false);
        await SaveSelectedEditAsync();
        await SaveTaskCoreAsync();
        TextRewriteJob job = editingJob ?? throw new IOException("请选择一个生成版本。");
        await TextRewriteProduction.ConfirmAsync(session, job, Folder, uiLifetime.Token);
        BindResult();
        Message.Text = "当前文字已记录你的事实确认。再次修改后需要重新核对。";
    }

    private async Task CopyAsync()
    {
        ReadOptions(false);
        await SaveSelectedEditAsync();
        await SaveTaskCoreAsync();
        TextRewriteJob job = editingJob ?? throw new IOException("请选择一个生成版本。");
        if (!job.HasResult)
        {
            throw new IOException("该版本还没有可复制文案。");
        }
        bool currentTask = TextRewriteProduction.CanSend(session, job);
        // Text that cannot be sent is copied with a leading mark asking for a facts check.
        Clipboard.SetText((currentTask ? "" : "【待核对事实】\n") + job.Text);
        Message.Text = currentTask ? "已复制当前文案。" : "已复制并标注待核对事实，请对照原文检查后使用。";
    }

    private async Task ExportAsync()
    {
        ReadOptions(false);
        await SaveSelectedEditAsync();
        await SaveTaskCoreAsync();
        if (editingJob is null)
        {
            throw new IOException("请选择一个生成版本。");
        }
        SaveFileDialog dialog = new()
        {
            Title = "保存原文与改写对照，请使用新文件名",
            Filter = "文本文件|*.txt",
            FileName = "改写对照_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".txt",
            OverwritePrompt = false
        };
        if (dialog.ShowDialog(DialogOwner) == true)
        {
            await ExportFileAsync(dialog.FileName);
        }
    }

    private async Task ExportFileAsync(string file)
    {
        TextRewriteJob job = editingJob ?? throw new IOException("请选择一个生成版本。");
        await TextRewriteProduction.ExportTextAsync(session, job, file, true, uiLifetime.Token);
        Message.Text = TextRewriteProduction.CanSend(session, job) ? "已保存原文与当前改写对照。" : "已保存并标注待核对，可继续编辑与检查。";
    }

    /// <summary>
    /// Saves everything, converts the selected job for smart mixing and closes the dialog with a
    /// true result when exactly one input comes back.
    /// </summary>
    private async Task SendAsync()
    {
        RequireWindowIdle();
        ReadOptions(true);
        sending = true;
        Body.IsEnabled = false;
        UpdateResultStatus();
        try
        {
            await SaveSelectedEditAsync();
            await SaveTaskCoreAsync();
            TextRewriteJob job = editingJob ?? throw new IOException("请选择一个已核对版本。");
            IReadOnlyList<SmartMixInput> prepared = await TextRewriteProduction.ToSmartMixAsync(session, [job.Id], Folder, uiLifetime.Token);
            if (prepared.Count != 1)
            {
                throw new IOException("当前版本尚未准备好，未送入制作。");
            }
            SmartMixInputs = prepared;
            // Set before DialogResult closes the window, so the closing handler lets it close
            // without saving again.
            closingSaved = true;
            DialogResult = true;
        }
        finally
        {
            sending = false;
            if (!uiLifetime.IsCancellationRequested)
            {
                Body.IsEnabled = true;
                UpdateResultStatus();
            }
        }
    }

    /// <summary>
    /// Lists interrupted submissions from every batch and lets the user release one for
    /// regeneration only after ticking the service-check box.
    /// </summary>
    private async Task ConfirmSubmissionAsync()
    {
        ReadOptions(false);
        await SaveTaskCoreAsync();
        TextRewriteJob[] confirming = session.Jobs.Where(job => job.State == "待核对提交").ToArray();
        if (confirming.Length == 0)
        {
            Message.Text = "没有需要核对的提交。";
            return;
        }
        StudioDialog dialog = new("核对提交", "中断的提交可能已经处理或计费。先到服务平台核对结果与费用，再决定是否重新生成所选版本。")
        {
            Owner = DialogOwner,
            Width = 720,
            Height = 480
        };
        ListBox list = new()
        {
            ItemsSource = confirming,
            DisplayMemberPath = "Name",
            Height = 140,
            SelectedIndex = 0
        };
        CheckBox checkedService = new()
        {
            Content = "已在服务平台核对，知道再次生成可能计费",
            Margin = new(0, 14, 0, 14)
        };
        dialog.Body.Children.Add(list);
        dialog.Body.Children.Add(checkedService);
        TextRewriteJob? selected = null;
        dialog.Command("取消", () =>
        {
            dialog.DialogResult = false;
            return Task.CompletedTask;
        }, false);
        dialog.Command("允许重试", () =>
        {
            if (checkedService.IsChecked != true || list.SelectedItem is not TextRewriteJob chosen)
            {
                throw new IOException("请先核对服务平台，并勾选本次确认。");
            }
            selected = chosen;
            dialog.DialogResult = true;
            return Task.CompletedTask;
        }, true);
        // Only the dialog's confirm command sets selected, so cancelling or closing the dialog
        // changes nothing.
        if (dialog.ShowDialog() == true && selected is not null)
        {
            await TextRewriteProduction.ResumeUnconfirmedAsync(session, selected.Id, Folder, uiLifetime.Token);
            RefreshResults();
            Message.Text = "所选版本已允许重新生成。其他提交仍需分别核对，成功版本保留。";
        }
    }

    /// <summary>
    /// ready and the enabled body are set only after a successful restore; if restore fails the
    /// window stays disabled and can be closed without saving.
    /// </summary>
    private async void StudioDialogLoaded(object? sender, RoutedEventArgs e)
    {
        try
        {
            await ReloadAsync();
            if (!uiLifetime.IsCancellationRequested)
            {
                ready = true;
                Body.IsEnabled = true;
                UpdateResultStatus();
            }
        }
        catch (Exception ex)
        {
            Message.Text = StudioUserText.Reason(ex);
        }
    }

    private async void StudioDialogClosing(object? sender, CancelEventArgs e)
    {
        // A close already prepared by a save or a send, or a close while a background step runs,
        // is not held up here.
        if (closingSaved || Busy)
        {
            return;
        }
        if (!ready)
        {
            closingSaved = true;
            return;
        }
        // Closing is cancelled while the async save runs; after it succeeds, Close is called again
        // and passes because closingSaved is now true.
        e.Cancel = true;
        if (saving || sending || operating)
        {
            Message.Text = "正在保存当前文案，请稍候再关闭。";
            return;
        }
        try
        {
            await SaveTaskAsync();
            closingSaved = true;
            Close();
        }
        catch (Exception exception)
        {
            // The window stays open on failure so the entered text is not lost; the full exception
            // is written to the trace.
            Message.Text = "任务尚未保存，请检查填写内容后重试。";
            Trace.TraceWarning("文案改写关闭保存：{0}", exception);
        }
    }

    private void StudioDialogClosed(object? sender, EventArgs e)
    {
        // Cancelling the lifetime token stops pending reads and saves and tells every finally
        // block not to touch the controls anymore.
        uiLifetime.Cancel();
        progressUpdates.Dispose();
    }
}
