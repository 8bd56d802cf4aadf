/*
 * Runs the freeze-frame review dialog: it restores or creates a review session, shows its
 * position, script text and confirmation, and copies those fields back into the session before
 * each command. Every button goes through Run, which parses the position and hands the session to
 * Begin. Building the freeze project sets Result, while export builds it again and renders it to a
 * video file.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace VideoWorkbench;

/// <summary>定格长按、编辑原始文字并提交原视频审阅。</summary>
internal sealed class FreezeReviewDialog : UtilityDialog
{
    private readonly FreezeReviewSession session;
    private readonly TextBox at = new() { Text = "0" }, text = new();
    private readonly CheckBox confirmed = new() { Content = "我已听完定格音频并确认底稿" };

    protected override CompositionDocument TaskDocument => session.Original;

    internal FreezeReviewDialog(CompositionDocument document, string? folder = null) : base(
        "定格拆评",
        "在选定位置定格画面，用配音讲解这一刻，原片其余内容整体顺延。填写位置与解读文字，确认后生成定格工程，可再导出审阅视频；原素材保留。",
        "freezereview",
        document,
        folder)
    {
        // LoadOptions falls back to CreateSession, which clones the open document and starts at
        // its cursor. The session owns that copy, so later edits here leave the caller's document
        // untouched.
        session = LoadOptions(() => CreateSession(document));
        // The saved choices are shown before the handler is attached, so loading them does not
        // clear a saved confirmation.
        at.Text = session.At.ToString("0.###", CultureInfo.CurrentCulture);
        text.Text = session.Text;
        text.AcceptsReturn = true;
        text.TextWrapping = TextWrapping.Wrap;
        text.MinHeight = 120;
        text.MaxLength = 1000;
        confirmed.IsChecked = session.Confirmed;
        confirmed.Margin = new Thickness(0, 10, 0, 14);
        StudioDialog.Field(Body, "定格位置（秒）", at);
        StudioDialog.Field(Body, "解读文字（最多1000字）", text);
        Body.Children.Add(confirmed);
        text.TextChanged += ResetConfirmed;
        Command("选择原视频", ChooseOriginalAsync);
        Command("保存选择", PreviewAsync);
        Command("导出审阅视频", ExportAsync);
        Command("生成定格工程", ConfirmAsync, true);
    }

    static FreezeReviewSession CreateSession(CompositionDocument document) =>
        new() { Original = document.Clone(), At = document.Cursor };

    /// <summary>
    /// Any edit to the script unticks the confirmation, so a changed text has to be confirmed again
    /// before it is submitted.
    /// </summary>
    void ResetConfirmed(object sender, TextChangedEventArgs e) => confirmed.IsChecked = false;

    /// <summary>
    /// Shared entry point for all four commands. It checks the dialog is idle, then parses the
    /// position with the same culture used to display it, so "1,5" in a comma-decimal culture reads
    /// back as 1.5. The trimmed text and tick state are stored before Begin starts the action, and
    /// the dialog's Completion task is returned.
    /// </summary>
    Task Run(Func<CancellationToken, Task> action)
    {
        RequireIdle();
        if (!double.TryParse(at.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value))
            throw new IOException("请填写有效位置。");
        session.At = value; session.Text = text.Text.Trim(); session.Confirmed = confirmed.IsChecked == true;
        Begin(session, action);
        return Completion;
    }

    /// <summary>确认后使用当前原文字重建定格文档并作为结果。</summary>
    internal Task ConfirmAsync() => Run(async token =>
    {
        var audio = await FreezeReview.BuildAsync(session, Folder, Progress, token);
        Result = audio;
    });

    /// <summary>重建后将定格审阅视频导出到工程同名文件。</summary>
    internal Task ExportAsync() => Run(async token =>
    {
        // The freeze project is rebuilt from the current session on every export, so the rendered
        // video always matches the saved fields.
        var required = await FreezeReview.BuildAsync(session, Folder, Progress, token);
        // The video is written beside the project file, so a project at review.json produces
        // review.mp4.
        var output = Path.ChangeExtension(session.ProjectFile, ".mp4");
        var plan = CreationPipeline.PreviewPlan(required.Project, required.AspectRatio, 720);
        await CompositionRenderer.RenderAsync(required.Project, plan, output,
            (stage, _) => Progress(stage), token);
        Message.Text = "成片、工程和时间映射已保存。";
    });

    /// <summary>尚无片段时选择一段SDR原视频作为底稿。</summary>
    internal Task ChooseOriginalAsync() => Run(async token =>
    {
        // A source can only be chosen while the original has no clips. Otherwise the task must be
        // restarted.
        if (session.Original.Project.Clips.Any())
            throw new IOException("请另建任务选择其他视频。");
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "视频|*.mp4;*.mov;*.mkv;*.avi" };
        // If the file picker is cancelled, the action ends without touching the session.
        if (dialog.ShowDialog(DialogOwner) != true) return;
        var info = await new Transcoder().ProbeAsync(dialog.FileName, token);
        // The source is rejected unless the probe reports a video, and HDR videos are rejected as
        // well.
        if (info.Kind != MediaKind.Video || info.Hdr) throw new IOException("请选择SDR视频。");
        var project = new CompositionProject();
        project.Tracks[0].Clips.Add(new CompositionClip(Guid.NewGuid(), info.Path, info, 0, 0, info.Duration));
        session.Original = StudioStorage.Document(project, "source");
    });

    /// <summary>
    /// Runs an action that does nothing, so the only effect is Run's parsing and copying into the
    /// session and what Begin does with it.
    /// </summary>
    internal Task PreviewAsync() => Run(_ => Task.CompletedTask);

}
