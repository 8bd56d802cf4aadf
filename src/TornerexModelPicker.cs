using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace VideoWorkbench;

/// <summary>
/// Chooses the Tornerex models a task runs with: analysis, video, speech and voice, from the
/// saved model catalogue. It starts with the saved settings; Read returns a copy of the settings
/// with the chosen models, which the task keeps as its own.
/// </summary>
internal sealed class TornerexModelPicker : UserControl
{
    private readonly ComboBox analysis = Box("Name", "Id"), video = Box("Name", "Id"), speech = Box("Name", "Id"), voice = Box("Value", "Key");
    private TornerexSettings settings = TornerexSettings.Load();

    internal TornerexModelPicker()
    {
        var panel = new WrapPanel();
        foreach (var (label, box) in new[] { ("素材分析模型", analysis), ("画面生成模型", video), ("口播模型", speech), ("口播音色", voice) })
        {
            var field = new StackPanel { Width = 220, Margin = new Thickness(0, 0, 12, 12) };
            field.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 6) });
            field.Children.Add(box);
            panel.Children.Add(field);
        }
        Content = panel;
        Populate(settings);
    }

    private static ComboBox Box(string display, string value) => new() { DisplayMemberPath = display, SelectedValuePath = value, MinHeight = 36 };

    /// <summary>Offers the catalogue of the given settings and selects its models and voice.</summary>
    internal void Populate(TornerexSettings value)
    {
        settings = value;
        analysis.ItemsSource = value.Models.Where(m => m.Purpose == "analysis").ToArray();
        video.ItemsSource = value.Models.Where(m => m.Purpose == "video").ToArray();
        speech.ItemsSource = value.Models.Where(m => m.Purpose == "speech").ToArray();
        voice.ItemsSource = TornerexCatalog.Voices.Select(v => new KeyValuePair<string, string>(v.Id, v.Name)).ToArray();
        analysis.SelectedValue = value.AnalysisModel;
        video.SelectedValue = value.VideoModel;
        speech.SelectedValue = value.SpeechModel;
        voice.SelectedValue = value.Voice;
    }

    /// <summary>A copy of the settings with the chosen models; throws when a choice is missing or unsupported.</summary>
    internal TornerexSettings Read()
    {
        var result = JsonSerializer.Deserialize<TornerexSettings>(JsonSerializer.Serialize(settings, JsonStore.Options), JsonStore.Options)!;
        result.AnalysisModel = analysis.SelectedValue as string ?? throw new ArgumentException("请选择素材分析模型。");
        result.VideoModel = video.SelectedValue as string ?? throw new ArgumentException("请选择画面生成模型。");
        result.SpeechModel = speech.SelectedValue as string ?? throw new ArgumentException("请选择口播模型。");
        result.Voice = voice.SelectedValue as string ?? throw new ArgumentException("请选择口播音色。");
        result.Validate();
        return result;
    }
}
