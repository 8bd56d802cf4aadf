/*
 * Dialog that collects smart-music settings, previews the result and applies it. Controls are
 * filled from saved options. Both commands read them through `ReadOptions` and call
 * `SmartMusic.BuildAsync`, storing the project in `prepared`. Preview renders up to 30 seconds of
 * the chosen voices plus the new music and plays them through a `MediaPlayer`. Apply turns the
 * built project into the dialog's `Result` document.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace VideoWorkbench;

internal sealed class SmartMusicDialog : UtilityDialog
{
    private readonly TextBox music = new() { IsReadOnly = true };
    /// <summary>
    /// Range and default match the bounds `SmartMusicOptions.Validate` enforces.
    /// </summary>
    private readonly Slider volume = new() { Minimum = .01, Maximum = 1, Value = .3 };
    private readonly TextBox fadeIn, fadeOut;
    private readonly ListBox tracks = new() { SelectionMode = System.Windows.Controls.SelectionMode.Multiple, Height = 110 };
    private readonly MediaPlayer player = new();
    private CompositionProject? prepared;

    internal SmartMusicDialog(CompositionDocument document, string? folder = null)
        : base("智能背景音乐", "选择人声轨道和另一份背景音乐，讲话时自动降低音乐，停顿时恢复。先试听再应用，原声音保持不变。淡入淡出可在此设置，加入时间轴后也能拖动调整。", "music", document, folder)
    {
        var saved = LoadOptions(() => new SmartMusicOptions());
        music.Text = saved.Music; volume.Value = saved.Volume;
        // Fades are shown in the current culture and parsed back by `ReadOptions` with the same
        // culture.
        fadeIn = new TextBox { Text = saved.FadeIn.ToString() }; fadeOut = new TextBox { Text = saved.FadeOut.ToString() };
        var choose = new Button { Content = "选择背景音乐" };
        choose.Click += (_, _) => { var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "音乐|*.wav;*.mp3;*.m4a;*.flac;*.ogg;*.aac" }; if (dlg.ShowDialog(DialogOwner) == true) music.Text = dlg.FileName; };
        Body.Children.Add(choose); Body.Children.Add(music);
        tracks.DisplayMemberPath = nameof(CompositionTrack.Name);
        // Candidates exclude the generated track, muted tracks and tracks with no audible unmuted
        // clip.
        var voiceTracks = Document.Project.Tracks.Where(t => t.Name != "智能背景音乐" && !t.Muted &&
            t.Clips.Any(c => !c.Muted && c.Info.AudioTracks > 0)).ToArray();
        tracks.ItemsSource = voiceTracks;
        // With no saved selection every candidate is preselected; otherwise only saved ids still
        // present are.
        foreach (var track in voiceTracks.Where(t => saved.VoiceTracks.Count == 0 || saved.VoiceTracks.Contains(t.Id)))
            tracks.SelectedItems.Add(track);
        Body.Children.Add(StudioDialog.Text("作为人声参考的轨道（可多选）")); Body.Children.Add(tracks);
        StudioDialog.Field(Body, "停顿时的音乐音量", volume);
        var fade = new UniformGrid { Columns = 2 }; StudioDialog.Field(fade, "淡入时长（秒）", fadeIn); StudioDialog.Field(fade, "淡出时长（秒）", fadeOut);
        Body.Children.Add(fade);
        Command("准备并试听", () =>
        {
            RequireIdle();
            var options = ReadOptions();
            Begin(options, async token =>
            {
                prepared = await SmartMusic.BuildAsync(Document.Project, options, Folder, Progress, token);
                // `Single()` throws unless the last track holds exactly one clip, checking that
                // the appended generated track is where preview expects it.
                _ = prepared.Tracks.Last().Clips.Single();
                var listenPath = Path.Combine(Folder, "音乐试听_" + Guid.NewGuid().ToString("N") + ".wav");
                var preview = prepared.Clone();
                // The preview mixes only the chosen voices and the generated music, leaving out
                // other tracks.
                preview.Tracks.RemoveAll(t => !options.VoiceTracks.Contains(t.Id) && t.Name != "智能背景音乐");
                // A fresh folder per preview keeps each extraction separate from earlier previews.
                var project = new DubbingProject { Original = preview, Folder = Path.Combine(Folder, "试听_" + Guid.NewGuid().ToString("N")) };
                Directory.CreateDirectory(project.Folder);
                await DubbingProduction.ExtractOriginalAsync(project, token);
                // "anull" passes audio through unchanged; only the length is cut, to 30 s or the
                // shorter project.
                await DubbingProduction.FilterAsync(project.OriginalAudio, listenPath, "anull", token, Math.Min(30, prepared.Duration), false);
                player.Open(new Uri(listenPath));
                player.Play();
                Message.Text = "正在试听前30秒，应用后可以播放完整轨道。";
            });
            return Task.CompletedTask;
        }, false);
        Command("停止试听", () => { player.Stop(); return Task.CompletedTask; }, false);
        Command("应用音乐", () =>
        {
            RequireIdle();
            var options = ReadOptions();
            // The build runs again, but the hashed wav from a preview with the same inputs is
            // reused.
            Begin(options, async token =>
            {
                prepared = await SmartMusic.BuildAsync(Document.Project, options, Folder, Progress, token);
                Result = StudioStorage.Document(prepared, Document.AspectRatio, Document.Cursor, Document.Library);
            });
            return Task.CompletedTask;
        }, true);
        // Releases the preview file when the dialog closes.
        Closed += (_, _) => player.Close();
    }

    private SmartMusicOptions ReadOptions()
    {
        // Unparseable fades raise the same exception type as validation failures.
        if (!double.TryParse(fadeIn.Text, out var audioFadeIn) || !double.TryParse(fadeOut.Text, out var audioFadeOut))
            throw new IOException("请填写有效的淡入淡出时长。");
        return new()
        {
            Music = music.Text,
            Volume = volume.Value,
            FadeIn = audioFadeIn,
            FadeOut = audioFadeOut,
            VoiceTracks = [.. tracks.SelectedItems.Cast<CompositionTrack>().Select(t => t.Id)]
        };
    }
}
