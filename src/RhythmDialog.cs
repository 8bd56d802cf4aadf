/*
 * Shows a dialog for choosing video clips, a playback speed, a semitone shift and optional
 * black-frame breaks, then hands them to RhythmProduction.ApplyAsync in the background and keeps
 * the returned document in Result. Previously saved options fill the controls first. The apply
 * command turns the control values into RhythmOptions and validates them before any work starts.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
namespace VideoWorkbench;
internal sealed class RhythmDialog : UtilityDialog
{
    internal RhythmDialog(CompositionDocument document, Guid selected = default, string? folder = null)
        : base("节奏与音调", "选择片段后调整速度或声音高低。画面、声音和字幕会同步处理，后续片段自动接上。也可以每10秒加入一帧黑色过渡；应用后可撤销，原素材保留。", "rhythm", document, folder)
    {
        var saved = LoadOptions(static () => new RhythmOptions());
        var videos = Document.Project.Clips.Where(c => c.Info.Kind == MediaKind.Video).Select(c => new CreatorClipChoice(c.Id, Path.GetFileName(c.Source) + $" · {c.At:0.##}秒起")).ToArray();
        var list = new ListBox { ItemsSource = videos, DisplayMemberPath = nameof(CreatorClipChoice.Label), SelectionMode = SelectionMode.Extended, Height = 160 };
        // Saved clip ids take priority. Without them, every video is selected when no clip was
        // passed (selected is Guid.Empty), otherwise only the passed clip.
        foreach (var c in videos.Where(c => saved.Clips.Count > 0 ? saved.Clips.Contains(c.Id) : selected == Guid.Empty || c.Id == selected)) list.SelectedItems.Add(c);
        var speed = new ComboBox { ItemsSource = new[] { .5, .75, .97, 1, 1.03, 1.05, 1.1, 1.25, 1.5, 2 }, SelectedItem = saved.Speed };
        // Range(-12, 25) gives the 25 values from -12 to 12 inclusive.
        var pitch = new ComboBox { ItemsSource = Enumerable.Range(-12, 25).ToArray(), SelectedItem = saved.Semitones };
        var black = new CheckBox { Content = "每10秒插入一帧黑色过渡（每次增加0.04秒，单次最多10分钟）", IsChecked = saved.BlackFrames };
        StudioDialog.Field(Body, "要调整的片段（可多选）", list); StudioDialog.Field(Body, "播放速度", speed); StudioDialog.Field(Body, "音调（0不变，正数提高，负数降低）", pitch);
        Body.Children.Add(black); Body.Children.Add(StudioDialog.Text("不同片段可以分次设置不同速度。字幕和叠加画面会合并到处理后的视频中；需要继续修改文字时，请先完成文字编辑。"));
        Command("应用调整", () => { RequireIdle();
            var options = new RhythmOptions { Clips = list.SelectedItems.Cast<CreatorClipChoice>().Select(c => c.Id).ToList(), Speed = (double)speed.SelectedItem,
                Semitones = (int)pitch.SelectedItem, BlackFrames = black.IsChecked == true };
            // Validate runs before Begin, so bad options throw here instead of inside the
            // background work.
            options.Validate(); Begin(options, async token => Result = await RhythmProduction.ApplyAsync(Document, options, Folder, Progress, token)); return Task.CompletedTask; }, true);
    }
}
