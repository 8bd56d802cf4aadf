/*
 * Builds a dialog for recording where each clip source in the project came from, who holds its
 * rights and how it may be used, with an optional proof file. Choosing a source loads any record
 * already held for it into the fields. Two commands pick a proof file and list unregistered
 * materials. Saving copies the field values on the UI thread and hands them to
 * MaterialRights.RegisterAsync inside Begin, pointing it at a "授权证明" subfolder of Folder. When
 * that finishes, Document becomes the dialog Result.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VideoWorkbench;

internal sealed class MaterialRightsDialog : UtilityDialog
{
    internal MaterialRightsDialog(CompositionDocument document, string? folder = null)
        : base("素材授权", "为素材记录来源、权利人和使用范围，保存授权或公版证明。证明会随项目打包带走；登记用于留存依据，不代替对授权真实性和适用范围的确认。", "rights", document, folder)
    {
        // Clip sources are made distinct, so several clips cut from one file share a single rights
        // record.
        var sources = new ComboBox { ItemsSource = Document.Project.Clips.Select(c => c.Source).Distinct().ToArray(), SelectedIndex = 0 };
        var kind = new ComboBox { ItemsSource = new[] { "自有拍摄", "已获授权", "公版素材" }, SelectedIndex = 0 };
        var owner = new TextBox();
        var scope = new TextBox { AcceptsReturn = true, Height = 80, TextWrapping = TextWrapping.Wrap };
        var proof = new TextBox { IsReadOnly = true };
        void Load()
        {
            // The first record whose Source matches the selection is used; with no match every
            // field falls back to its default, so values from the previously chosen source do not
            // linger.
            var r = Document.Project.Rights.FirstOrDefault(r => r.Source == sources.SelectedItem?.ToString());
            kind.SelectedItem = r?.Kind ?? "自有拍摄";
            owner.Text = r?.Owner ?? "";
            scope.Text = r?.Scope ?? "";
            proof.Text = r?.Evidence ?? "";
        }
        sources.SelectionChanged += (_, _) => Load();
        // Called once directly so the initial selection is shown before any SelectionChanged
        // fires.
        Load();
        Field(Body, "素材", sources);
        Field(Body, "来源类型", kind);
        Field(Body, "权利人或拍摄者", owner);
        Field(Body, "允许的用途、期限及补充说明", scope);
        Field(Body, "证明文件", proof);
        Command("选择证明", () =>
        {
            RequireIdle();
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "文档与图片|*.pdf;*.png;*.jpg;*.jpeg;*.txt;*.docx" };
            if (dialog.ShowDialog(DialogOwner) == true)
            {
                // Only the chosen path is kept here; it reaches RegisterAsync as the evidence
                // argument when saving.
                proof.Text = dialog.FileName;
            }
            return Task.CompletedTask;
        }, false);
        Command("检查登记", async () =>
        {
            RequireIdle();
            var missing = await MaterialRights.MissingAsync(Document.Project, CancellationToken.None);
            Message.Text = missing.Count == 0 ? "当前使用的素材均已登记。请确认授权范围覆盖本次用途。" : string.Join("\n", missing);
        }, false);
        Command("保存并应用", () =>
        {
            RequireIdle();
            // Values are read now, on the UI thread, so the background delegate never touches the
            // controls; a missing selection becomes an empty string.
            var source = sources.SelectedItem?.ToString() ?? "";
            var selectedKind = kind.SelectedItem?.ToString() ?? "";
            var author = owner.Text;
            var notes = scope.Text;
            var evidence = proof.Text;
            Begin(new { source }, async token =>
            {
                await MaterialRights.RegisterAsync(Document.Project, source, selectedKind, author, notes, evidence, Path.Combine(Folder, "授权证明"), token);
                Result = Document;
            });
            return Task.CompletedTask;
        }, true);
    }
}
