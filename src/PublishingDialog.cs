/*
 * Collects publishing copy and pack options in one window, restores them through LoadOptions, and
 * hands them to two background jobs started with Begin. The AI job turns the project's captions
 * into a title, description, topics and first comment and writes them back into the fields. The
 * pack job reads the fields through Read, validates them and has PublishingPack.CreateAsync write
 * the folder. Both jobs clear completedMessage before starting and set it only on success, and the
 * pack job keeps the folder path in pack for the open-folder command.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace VideoWorkbench;

/// <summary>
/// The publishing pack: title candidates, description, topics and first comment, written by hand or
/// by AI, then the finished video, cover, subtitles and a similarity report in one folder.
/// </summary>
internal sealed class PublishingDialog : UtilityDialog
{
    private readonly TextBox title = new() { MaxLength = 40 };
    private readonly TextBox alternatives = Multi("其他标题候选，每行一个", 80);
    private readonly TextBox description = Multi("发布简介", 120);
    private readonly TextBox tags = Line("话题，用空格分隔，例如 #短剧 #解说 #推荐");
    private readonly TextBox comment = Multi("首条评论", 60);
    private readonly TextBox identity = Line("身份说明（可选），例如：影视解说账号，只讲已播出内容");
    private readonly TextBox destination = new() { IsReadOnly = true };
    private readonly CheckBox subtitles = new() { Content = "包含字幕文件（字幕.srt）", Margin = new Thickness(0, 6, 0, 12) };
    private readonly ComboBox font = new() { ItemsSource = CoverProduction.FontChoices, DisplayMemberPath = nameof(CoverFont.Name), SelectedValuePath = nameof(CoverFont.Id) };
    private readonly ComboBox palette = new() { ItemsSource = CoverProduction.Palettes, DisplayMemberPath = nameof(CoverPalette.Name), SelectedValuePath = nameof(CoverPalette.Id) };
    private readonly ListBox references = new() { Height = 90, Margin = new Thickness(0, 4, 0, 4) };
    /// <summary>Copies written in this window, so a new AI copy never repeats an earlier one.</summary>
    private readonly List<PublishingCopy> copies = [];
    /// <summary>
    /// Cleared before each job and set only when it succeeds, so while it is empty the base class
    /// supplies its default completion message.
    /// </summary>
    private string completedMessage = "";
    /// <summary>
    /// Folder returned by the last successful pack; it stays empty until then, and the open-folder
    /// command refuses to run while it is empty.
    /// </summary>
    private string pack = "";

    protected override string OperationCompletedMessage => completedMessage.Length > 0 ? completedMessage : base.OperationCompletedMessage;

    internal PublishingDialog(CompositionDocument document, string? folder = null)
        : base("发布素材包", "把成品视频、封面、字幕、标题候选、简介、话题和首评整理到一个文件夹，并与素材做发布前重复度检测。文案可手写，也可交给 AI 依据字幕撰写，发布前请核对。", "publish", document, folder)
    {
        // The factory's values are a title from the project's cover, a folder under the user's
        // Videos, and subtitles ticked only when the project already has caption cues.
        var saved = LoadOptions(() => new PublishingOptions
        {
            Title = Document.Project.Cover?.Design.Title ?? "",
            Destination = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "短剧剪辑助手", "发布素材"),
            IncludeSubtitles = Document.Project.Captions.Cues.Count > 0
        });
        Field(Body, "发布标题（最多40字）", title);
        Field(Body, "标题候选", alternatives);
        Field(Body, "发布简介", description);
        Field(Body, "话题", tags);
        Field(Body, "首条评论", comment);
        Field(Body, "身份说明（AI 撰写时参考）", identity);
        Body.Children.Add(Buttons(Button("AI 撰写发布文案", WriteAsync)));
        Field(Body, "封面字体（项目没有封面时使用）", font);
        Field(Body, "封面配色（项目没有封面时使用）", palette);
        Body.Children.Add(subtitles);
        Field(Body, "保存到", destination);
        Body.Children.Add(Buttons(Button("选择保存文件夹", () =>
        {
            var picker = new OpenFolderDialog { Title = "选择发布素材保存位置" };
            if (picker.ShowDialog(DialogOwner) == true) destination.Text = picker.FolderName;
            return Task.CompletedTask;
        })));
        Field(Body, "重复度检测的参考素材（项目中的画面已包含）", references);
        Body.Children.Add(Buttons(Button("添加参考素材", () =>
        {
            var picker = new OpenFileDialog { Title = "选择参考视频或图片", Multiselect = true, Filter = "视频和图片|*.mp4;*.mov;*.mkv;*.webm;*.avi;*.png;*.jpg;*.jpeg;*.webp;*.bmp|全部文件|*.*" };
            if (picker.ShowDialog(DialogOwner) == true)
                foreach (var file in picker.FileNames.Where(file => !references.Items.Contains(file))) references.Items.Add(file);
            return Task.CompletedTask;
        }), Button("移除所选参考", () =>
        {
            if (references.SelectedItem is string file) references.Items.Remove(file);
            return Task.CompletedTask;
        })));
        title.Text = saved.Title; alternatives.Text = saved.Alternatives; description.Text = saved.Description; tags.Text = saved.Tags; comment.Text = saved.FirstComment;
        // Font and palette are restored by Id through SelectedValuePath; an Id missing from the
        // lists leaves nothing selected, and Read then falls back to the first entry.
        destination.Text = saved.Destination; subtitles.IsChecked = saved.IncludeSubtitles; font.SelectedValue = saved.Font; palette.SelectedValue = saved.Palette;
        foreach (var file in saved.ReferencePaths) references.Items.Add(file);
        Command("打开素材文件夹", () =>
        {
            if (pack.Length == 0 || !Directory.Exists(pack)) throw new IOException("请先生成发布素材包。");
            Process.Start(new ProcessStartInfo(pack) { UseShellExecute = true });
            return Task.CompletedTask;
        });
        Command("生成发布素材包", () =>
        {
            RequireIdle();
            // Reading and validating happen before Begin, so invalid options are reported without
            // starting a job.
            var options = Read();
            options.Validate();
            completedMessage = "";
            Begin(options, async token =>
            {
                pack = await PublishingPack.CreateAsync(Document, options, Progress, token);
                completedMessage = "发布素材包已保存到 " + pack + "。";
            });
            return Task.CompletedTask;
        }, true);
    }

    /// <summary>
    /// Snapshot of the controls as PublishingOptions; title and topics are trimmed, multi-line
    /// fields are kept as typed, and identity is left out because only the AI writer uses it.
    /// </summary>
    private PublishingOptions Read() => new()
    {
        Title = title.Text.Trim(),
        Alternatives = alternatives.Text,
        Description = description.Text,
        Tags = tags.Text.Trim(),
        FirstComment = comment.Text,
        Destination = destination.Text,
        IncludeSubtitles = subtitles.IsChecked == true,
        Font = font.SelectedValue as string ?? CoverProduction.Fonts[0],
        Palette = palette.SelectedValue as string ?? CoverProduction.Palettes[0].Id,
        ReferencePaths = [.. references.Items.Cast<string>()]
    };

    /// <summary>
    /// The captions are the source text; the project's cover title is the original title the new
    /// one must not repeat.
    /// </summary>
    private Task WriteAsync()
    {
        RequireIdle();
        // Caption text in timeline order, one line per cue; captions made only of whitespace count
        // as no captions.
        var source = string.Join('\n', CaptionTiming.Project(Document.Project).OrderBy(c => c.Start).Select(c => c.Cue.Text));
        if (source.Trim().Length == 0) throw new IOException("当前项目没有字幕，请先生成字幕再让 AI 撰写，或直接手写发布文案。");
        // Identity is captured before Begin, so the job uses the text as it was when the button
        // was pressed.
        var who = identity.Text.Trim();
        completedMessage = "";
        Begin(Read(), async token =>
        {
            AiAccountSetup.Ensure(AiService.Tornerex, token);
            // Earlier copies from this window are passed so the new one differs from them; the
            // title alternatives field is not changed by the AI.
            var copy = await PublishingCopy.GenerateAsync(TornerexSettings.Load().TextModel, source, Document.Project.Cover?.Design.Title ?? "", who, copies, token);
            copies.Add(copy);
            title.Text = copy.Title;
            description.Text = copy.Description;
            tags.Text = string.Join(' ', copy.Tags.Select(tag => "#" + tag));
            comment.Text = copy.FirstComment;
            completedMessage = "AI 文案已填入，请核对事实后再生成素材包。";
        });
        return Task.CompletedTask;
    }
}
