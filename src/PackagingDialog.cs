/*
 * Builds the packaging-template dialog. Its controls hold one template's fields: a local Read
 * turns them into a validated PackagingTemplate, and Apply writes a template back into them.
 * Templates come from the options LoadOptions returns and from the saved list PackagingTemplates
 * loads. The commands preview a frame, save the template, or start work through Begin that applies
 * or strips packaging and stores the new document in Result.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace VideoWorkbench;

internal sealed class PackagingDialog : UtilityDialog
{
    /// <summary>
    /// Identity of the template being edited. It starts as a fresh Guid, and Apply replaces it with
    /// the Id of a loaded or selected template, so saving after a selection reuses that Id.
    /// </summary>
    private Guid id = Guid.NewGuid();

    internal PackagingDialog(CompositionDocument document, string? folder = null)
        : base("包装模板", "给一组视频统一片头、片尾、标题条与角标。修改文字、背景图片和配色，保存为自己的模板，下次直接复用。先查看包装预览再应用，所有元素都会进入可编辑轨道；原素材保留，应用后可撤销。", "packaging", document, folder)
    {
        var templates = new ComboBox { MinWidth = 260 };
        Field(Body, "已有模板", templates);
        var name = new TextBox { MaxLength = 40 };
        var title = new TextBox { MaxLength = 60 };
        var subtitle = new TextBox { MaxLength = 100 };
        var ending = new TextBox { MaxLength = 60 };
        var badge = new TextBox { MaxLength = 16 };
        var image = new TextBox { IsReadOnly = true };
        var intro = new CheckBox { Content = "片头", IsChecked = true };
        var outro = new CheckBox { Content = "片尾", IsChecked = true };
        var bar = new CheckBox { Content = "标题条", IsChecked = true };
        var features = new WrapPanel();
        foreach (var item in new[] { intro, outro, bar })
        {
            item.Margin = new Thickness(0, 8, 28, 12);
            features.Children.Add(item);
        }
        Body.Children.Add(features);
        foreach (var pair in new[]
        {
            ("模板名称", (Control)name),
            ("视频标题", title),
            ("副标题", subtitle),
            ("片尾文字", ending),
            ("角标文字", badge)
        })
            Field(Body, pair.Item1, pair.Item2);
        // Item order must match the "teal", "blue", "gold" and 1, 2, 3, 5 arrays in Read and
        // Apply, which map by index.
        var theme = new ComboBox { ItemsSource = new[] { "青绿 · 简洁", "蓝色 · 清晰", "金色 · 稳重" }, SelectedIndex = 0 };
        var duration = new ComboBox { ItemsSource = new[] { "1秒", "2秒", "3秒", "5秒" }, SelectedIndex = 1 };
        Field(Body, "配色", theme);
        Field(Body, "片头与片尾时长", duration);
        Field(Body, "背景图片（可选）", image);
        var pick = new Button { Content = "选择背景图片", HorizontalAlignment = HorizontalAlignment.Left };
        pick.Click += (_, _) =>
        {
            var dialog = new OpenFileDialog
            {
                Filter = "图片|*.png;*.jpg;*.jpeg;*.webp;*.bmp"
            };
            if (dialog.ShowDialog(DialogOwner) == true)
                image.Text = dialog.FileName;
        };
        Body.Children.Add(pick);
        var preview = new Image
        {
            Height = 260,
            Stretch = System.Windows.Media.Stretch.Uniform,
            Margin = new Thickness(0, 20, 0, 0)
        };
        Body.Children.Add(preview);

        // Validate runs before the template is returned, so saving, previewing and applying all go
        // through the same checks.
        PackagingTemplate Read()
        {
            var template = new PackagingTemplate
            {
                Id = id,
                Name = name.Text,
                Title = title.Text,
                Subtitle = subtitle.Text,
                Ending = ending.Text,
                Badge = badge.Text,
                Image = image.Text,
                Theme = new[] { "teal", "blue", "gold" }[theme.SelectedIndex],
                Seconds = new[] { 1, 2, 3, 5 }[duration.SelectedIndex],
                Intro = intro.IsChecked == true,
                Outro = outro.IsChecked == true,
                TitleBar = bar.IsChecked == true
            };
            template.Validate();
            return template;
        }
        void Apply(PackagingTemplate value)
        {
            id = value.Id;
            name.Text = value.Name;
            title.Text = value.Title;
            subtitle.Text = value.Subtitle;
            ending.Text = value.Ending;
            badge.Text = value.Badge;
            image.Text = value.Image;
            theme.SelectedIndex = Array.IndexOf(new[] { "teal", "blue", "gold" }, value.Theme);
            // A duration not in the list falls back to the first item. For example, Seconds 4
            // gives IndexOf −1, Math.Max lifts it to 0, and the box shows 1秒.
            duration.SelectedIndex = Math.Max(0, Array.IndexOf(new double[] { 1, 2, 3, 5 }, value.Seconds));
            intro.IsChecked = value.Intro;
            outro.IsChecked = value.Outro;
            bar.IsChecked = value.TitleBar;
        }
        // Fills the form from LoadOptions, which is given a default-template factory, before the
        // saved list arrives.
        Apply(LoadOptions(() => new PackagingTemplate()));
        templates.SelectionChanged += (_, _) =>
        {
            if (templates.SelectedItem is PackagingTemplate item)
                Apply(item);
        };
        // The saved list loads asynchronously once the dialog is shown, and a failure is shown in
        // Message.
        Loaded += async (_, _) =>
        {
            try { templates.ItemsSource = await PackagingTemplates.LoadAsync(); }
            catch (Exception exception) { Message.Text = StudioUserText.Reason(exception); }
        };
        Command("新建模板", () => { RequireIdle(); Apply(new PackagingTemplate()); return Task.CompletedTask; });
        Command("保存模板", async () =>
        {
            RequireIdle();
            await PackagingTemplates.SaveAsync(Read());
            // Reloads the list so the template just saved can be picked from the combo box.
            templates.ItemsSource = await PackagingTemplates.LoadAsync();
            Message.Text = "模板已保存，下次可以直接选择。";
        });
        Command("预览片头", () =>
        {
            RequireIdle();
            // The preview size is derived from the project and aspect ratio with 720 passed in.
            // Draw's last argument is false here for the intro, and true under 预览标题角标.
            var size = CreationPipeline.PreviewPlan(Document.Project, Document.AspectRatio, 720);
            preview.Source = PackagingTemplates.Draw(Read(), size.Width, size.Height, false);
            return Task.CompletedTask;
        });
        Command("预览标题角标", () =>
        {
            RequireIdle();
            var size = CreationPipeline.PreviewPlan(Document.Project, Document.AspectRatio, 720);
            preview.Source = PackagingTemplates.Draw(Read(), size.Width, size.Height, true);
            return Task.CompletedTask;
        });
        Command("移除包装", () =>
        {
            RequireIdle();
            Begin(Read(), token =>
            {
                token.ThrowIfCancellationRequested();
                // Removing the intro shortens the timeline by its length, so the cursor moves back
                // by IntroSeconds and stops at zero. For example, cursor 10 with a 2-second intro
                // becomes 8, and cursor 1 becomes 0.
                Result = StudioStorage.Document(PackagingTemplates.Remove(Document.Project), Document.AspectRatio,
                    Math.Max(0, Document.Cursor - (Document.Project.Packaging?.IntroSeconds ?? 0)), Document.Library);
                return Task.CompletedTask;
            });
            return Task.CompletedTask;
        });
        Command("应用包装", () =>
        {
            RequireIdle();
            // Read runs on the UI thread before Begin, so the background apply works from this
            // snapshot.
            var value = Read();
            Begin(value, async token => Result = await PackagingTemplates.ApplyAsync(Document, value, Folder, Progress, token));
            return Task.CompletedTask;
        }, true);
    }
}
