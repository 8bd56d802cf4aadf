/*
 * Settings object for a composition workflow: the project, chosen clip, canvas ratio, detected
 * shots, text notes, and speech and translation options. Validate checks each field against fixed
 * limits and the known ratio, motion and local model lists, then hands off to the project's own
 * check.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace VideoWorkbench;

internal sealed class WorkflowTask
{
    public int Version { get; set; } = 1;
    public CompositionProject Project { get; set; } = new();
    public Guid SelectedClip { get; set; }
    public string Ratio { get; set; } = "source";
    public double Sensitivity { get; set; } = 0.32;
    public List<ShotRange> Shots { get; set; } = new();
    public string Hooks { get; set; } = "";
    public string Notes { get; set; } = "";
    public string Motion { get; set; } = "none";
    public int SpeechEngine { get; set; }
    public int SpeechLanguage { get; set; }
    public string LocalModel { get; set; } = "base";
    public string TranslationSource { get; set; } = "";
    public void Validate()
    {
        // One bad field, such as Sensitivity 0.9 or SpeechLanguage 7, rejects the whole task with
        // an IOException. The nested project is checked only after these fields pass.
        if (Version != 1 || Project is null || Shots is null || Hooks is null || Hooks.Length > 1000 || Notes is null
            || Notes.Length > 8000 || !CanvasRatios.Values.Contains(Ratio)
            || !WorkflowProduction.Motions.Contains(Motion)
            || !double.IsFinite(Sensitivity)
            || Sensitivity < 0.1 || Sensitivity > 0.8
            || SpeechEngine is < 0 or > 1
            || SpeechLanguage is < 0 or > 6
            || !LocalSpeech.Models.Any(m => m.Id == LocalModel)
            || TranslationSource is null || TranslationSource.Length > 24000)
        {
            throw new IOException("编排任务无效。");
        }
        Project.Validate(false);
    }
}
