/*
 * A dialog for choosing how captions move as they appear: style, duration and amount, starting
 * from the project's saved motion settings. Each command first calls RequireIdle, then Read turns
 * the controls into a validated CaptionMotion, which is handed to Begin together with the work to
 * run. The preview renders a few seconds around the chosen sentence from a cloned project and
 * plays it in the embedded player. Applying sets the motion on a clone of the document as Result.
 * Closing the dialog closes the player.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace VideoWorkbench;

internal sealed class CaptionMotionDialog : UtilityDialog
{
    /// <summary>
    /// Item order matches the keys "none", "fade", "rise", "pop" used in the constructor and in
    /// Read, so reordering the labels would change which style each label saves.
    /// </summary>
    private readonly ComboBox effect = new() { ItemsSource = new[] { "平稳显示", "淡入淡出", "上移出现", "轻弹出现" } };
    /// <summary>
    /// Items are boxed doubles, so selection works by value equality, and the constructor adds a
    /// saved duration that is not in this list.
    /// </summary>
    private readonly ComboBox speed = new() { ItemsSource = new[] { .08, .15, .25, .35, .5, .75, 1d } };
    /// <summary>
    /// The range and the snapping limit the amount to .05, .10, …, .30, and WPF coerces a loaded
    /// value outside the range back into it.
    /// </summary>
    private readonly Slider amount = new() { Minimum = .05, Maximum = .3, TickFrequency = .05, IsSnapToTickEnabled = true, Margin = new(0, 10, 0, 20) };
    private readonly ComboBox sentences = new() { DisplayMemberPath = nameof(SentenceChoice.Label) };
    /// <summary>
    /// With Manual loading, playback only starts when Play is called, and Close on unload releases
    /// the rendered preview file.
    /// </summary>
    private readonly MediaElement preview = new() { Height = 240, LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, Stretch = System.Windows.Media.Stretch.Uniform };
    /// <summary>
    /// A saved Style that is not among the four keys gives index -1, and Read then falls back to
    /// "none". If the saved Seconds is not a preset, for example .2, the list is rebuilt as the
    /// sorted distinct set .08, .15, .2, .25, … so that it can still be selected.
    /// </summary>
    internal CaptionMotionDialog(CompositionDocument document, string? folder = null) : base("字幕动效", "给字幕添加淡入、上移或轻弹效果，选择速度和幅度，先播放检查再应用。画面、声音与字幕内容保留；效果会跟随每句字幕出现。需要先有可编辑字幕。", "caption-motion", document, folder)
    { var motion = LoadOptions(() => Document.Project.Captions.Motion); motion.Validate(); effect.SelectedIndex = Array.IndexOf(["none", "fade", "rise", "pop"], motion.Style); speed.SelectedItem = motion.Seconds; amount.Value = motion.Amount; if (speed.SelectedItem is null) { speed.ItemsSource = new[] { motion.Seconds, .08, .15, .25, .35, .5, .75, 1d }.Distinct().Order().ToArray(); speed.SelectedItem = motion.Seconds; }
        Field(Body, "出现方式", effect); Field(Body, "出现时间（秒，越小越快）", speed); Field(Body, "动作幅度", amount);
        // Sentences are sorted by start time and labelled as hours:minutes:seconds, then the cue
        // text, so a cue at 75.4 s reads 00:01:15 · text.
        sentences.ItemsSource = CaptionTiming.Project(Document.Project).OrderBy(c => c.Start).Select(c => new SentenceChoice(c.Start, TimeSpan.FromSeconds(c.Start).ToString(@"hh\:mm\:ss") + " · " + c.Cue.Text)).ToArray();
        sentences.SelectedIndex = 0;
        Field(Body, "预览这句字幕", sentences);
        Body.Children.Add(preview); Command("播放预览", () =>
        {
            // With no captions, nothing is selected and the preview stops here with the message
            // asking for captions first.
            RequireIdle(); var selected = sentences.SelectedItem as SentenceChoice ?? throw new IOException("请先在字幕编辑中识别或导入字幕。"); var motion = Read(); Begin(motion, (async token =>
            {
                // The player is stopped before its source is replaced. Rendering from a clone with
                // captions forced visible shows the effect even when the project hides captions,
                // and leaves the document unchanged.
                preview.Stop(); var clip = Document.Project.Clone(); clip.Captions.Motion = motion; clip.Captions.Visible = true;
                // The clip starts a quarter second before the sentence, clamped at 0, and lasts at
                // most 6 s: a cue at 10.1 s renders from 9.85 s. Each preview gets a new GUID file
                // name, so it never overwrites a file the player still holds.
                double start = Math.Max(0, selected.Start - .25); string file = Path.Combine(Folder, "字幕预览_" + Guid.NewGuid().ToString("N") + ".mp4"); await CompositionRenderer.RenderAsync(clip, CreationPipeline.PreviewPlan(clip, Document.AspectRatio, 480), file, (text, _) => Progress(text), token, true, start, Math.Min(6, clip.Duration - start));
                preview.Source = new Uri(file); preview.Play(); Message.Text = "正在播放字幕效果，满意后应用。";
            })); return Task.CompletedTask;
        }, false);
        Command("停止预览", () => { preview.Stop(); return Task.CompletedTask; }, false);
        Command("保存选择", () =>
        {
            // The queued action only updates the message; the chosen motion goes to Begin
            // alongside it.
            RequireIdle(); var selected = Read(); Begin(selected, _ => { Message.Text = "字幕效果选择已保存，可在任务中心恢复。"; return Task.CompletedTask; }); return Task.CompletedTask;
        }, false);
        // Document is not modified: Result is a clone carrying the new motion, and the whole clone
        // is validated. Cancellation is checked before any work is done.
        Command("应用效果", () => { RequireIdle(); if (Document.Project.Captions.Cues.Count == 0) throw new IOException("请先识别或导入字幕。"); var motion = Read(); Begin(motion, token => { token.ThrowIfCancellationRequested(); Result = Document.Clone(); Result.Project.Captions.Motion = motion; Result.Validate(); return Task.CompletedTask; }); return Task.CompletedTask; }); Closed += (_, _) => preview.Close();
    }
    /// <summary>
    /// An unselected effect maps to "none" and a missing speed to .08, so Read always produces a
    /// value before validation.
    /// </summary>
    private CaptionMotion Read() { var value = new CaptionMotion(new[] { "none", "fade", "rise", "pop" }[Math.Max(0, effect.SelectedIndex)], (double)(speed.SelectedItem ?? .08), amount.Value); value.Validate(); return value; }

    /// <summary>
    /// Start is kept beside the label so the preview window can be positioned without parsing the
    /// label text.
    /// </summary>
    private sealed record SentenceChoice(double Start, string Label);
}
