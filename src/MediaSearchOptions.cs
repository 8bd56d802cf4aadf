/*
 * Holds a media search's query, interval, provider and model; NewTask loads the saved settings on
 * each call and copies only the provider and model, leaving the query and interval at their
 * defaults.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows.Controls;

namespace VideoWorkbench;

internal sealed class MediaSearchOptions
{
    internal static MediaSearchOptions NewTask()
    {
        var settings = TornerexSettings.Load();
        return new()
        {
            Provider = settings.VisualMatchProvider,
            Model = settings.AnalysisModel,
        };
    }

    public string Query { get; set; } = "";
    public int Interval { get; set; } = 6;
    public string Provider { get; set; } = "local";
    public string Model { get; set; } = "qwen3-vl-32b-instruct";
}
