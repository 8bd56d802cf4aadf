/*
 * Runs a chat window for support questions. AskAsync takes the trimmed question and shows it. It
 * disables the send button until a reply or error arrives, then shows the answer and any proposed
 * actions. Each action goes through the owner's label function. Only labelled actions become
 * buttons, and those buttons run through the owner's execute function. A token cancelled when the
 * window closes ends a pending question quietly.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VideoWorkbench;

/// <summary>
/// The smart assistant: a question goes to the account service's support endpoint, the answer is
/// shown, and each proposed action that the owner labels (and so allows) becomes a button that runs
/// it through the owner. The window stays open beside the workbench.
/// </summary>
internal sealed class SupportAssistantDialog : Window
{
    /// <summary>
    /// Returns null for an action the owner does not offer.
    /// </summary>
    private readonly Func<SupportAction, string?> label;
    private readonly Func<SupportAction, Task> execute;
    /// <summary>
    /// Can be replaced. By default it calls the account service with a fresh Guid for every
    /// question.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<JsonElement>> ask;
    private readonly StackPanel history = new();
    private readonly ScrollViewer scroll;
    private readonly TextBox question = new() { MaxLength = 500, MinHeight = 34, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(8, 0, 8, 0) };
    private readonly Button send = new() { Content = "发送", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(8, 0, 0, 0) };
    /// <summary>
    /// Cancelled in the Closed handler, which makes a pending ask end without a message.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();

    internal SupportAssistantDialog(Func<SupportAction, string?> label, Func<SupportAction, Task> execute,
        Func<string, CancellationToken, Task<JsonElement>>? ask = null)
    {
        this.label = label;
        this.execute = execute;
        this.ask = ask ?? ((message, token) => AccountClient.AskSupportAsync(message, Guid.NewGuid(), token));
        Title = "智能助手"; Width = 420; Height = 600; MinWidth = 340; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        Background = ProductVisuals.Background; Foreground = ProductVisuals.Text; FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI"); FontSize = 12;
        var root = new DockPanel { Margin = new Thickness(16) };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        header.Children.Add(AssistantAvatar.Create(32));
        header.Children.Add(new TextBlock { Text = "有什么可以帮你？", FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var input = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        // In a DockPanel the last child fills the remaining space, so adding send first lets the
        // question box take the rest of the row.
        DockPanel.SetDock(send, Dock.Right); input.Children.Add(send); input.Children.Add(question);
        DockPanel.SetDock(input, Dock.Bottom); root.Children.Add(input);
        scroll = new ScrollViewer { Content = history, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The scroll viewer is added last, so it fills the space between the header and the input
        // row.
        root.Children.Add(scroll);
        Content = root;
        Add("可以问我功能在哪里、怎么设置账号，或让我帮你打开工具、导入素材、设置画幅。", false);
        send.Click += async (_, _) => await AskAsync();
        // Marking Enter as handled stops the TextBox from processing the key further.
        question.KeyDown += async (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; await AskAsync(); } };
        Closed += (_, _) => lifetime.Cancel();
    }

    private async Task AskAsync()
    {
        var text = question.Text.Trim();
        // A disabled send button means a question is still pending, so Enter pressed meanwhile is
        // ignored.
        if (text.Length == 0 || !send.IsEnabled) return;
        Add(text, true);
        question.Clear();
        send.IsEnabled = false;
        try
        {
            var reply = await ask(text, lifetime.Token);
            // A missing or non-string answer is replaced by a fixed hint.
            Add(reply.TryGetProperty("answer", out var answer) && answer.ValueKind == JsonValueKind.String ? answer.GetString()! : "暂时没有找到答案，请换个说法再问。", false);
            // Entries that are not objects or lack a string id are skipped. A missing or
            // non-string value becomes "".
            if (reply.TryGetProperty("actions", out var actions) && actions.ValueKind == JsonValueKind.Array)
                foreach (var item in actions.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
                        AddAction(new SupportAction(id.GetString()!,
                            item.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : ""));
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception error) { Add(StudioUserText.Reason(error), false); }
        finally { send.IsEnabled = true; }
    }

    /// <summary>Only actions the owner gives a label are offered; the rest are dropped.</summary>
    private void AddAction(SupportAction action)
    {
        // Without a label no button is added.
        if (label(action) is not { } text) return;
        var button = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 0, 8) };
        // Errors from the action are shown in the history rather than escaping the click handler.
        button.Click += async (_, _) =>
        {
            try { await execute(action); }
            catch (Exception error) { Add(StudioUserText.Reason(error), false); }
        };
        history.Children.Add(button);
        scroll.ScrollToEnd();
    }

    private void Add(string text, bool mine)
    {
        // The user's messages sit right with a 40-unit gap on the left; replies sit left with the
        // gap on the right.
        history.Children.Add(new Border
        {
            Background = mine ? ProductVisuals.Brush("#DFE4F5") : ProductVisuals.Brush("#FFFFFF"),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(mine ? 40 : 0, 0, mine ? 0 : 40, 8),
            HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = ProductVisuals.Text }
        });
        scroll.ScrollToEnd();
    }
}
