using System.Text.Json.Serialization;

namespace VideoWorkbench;

/// <summary>
/// The shot workflow as saved with its task: the sources, the detected shots and the user's keep
/// choices, manual merges, the confirmed recipes and the exported run.
/// </summary>
internal sealed class ShotWorkflowSession
{
    public List<MaterialSelectionItem> Sources { get; set; } = [];
    public List<WorkflowShot> Shots { get; set; } = [];
    /// <summary>Keep flags by source path, content hash and exact range, so a new detection can restore them.</summary>
    public Dictionary<string, bool> Choices { get; set; } = [];
    public List<ShotWindow> ManualWindows { get; set; } = [];
    public bool Detected { get; set; }
    public bool Confirmed { get; set; }
    public DuplicateReport Candidates { get; set; } = new();
    public List<List<WorkflowShot>> Recipes { get; set; } = [];
    public string RecipeKey { get; set; } = "";
    public string RecipeHash { get; set; } = "";
    public MontageRun? Results { get; set; }
    public string OutputFolder { get; set; } = "";
    /// <summary>Cut sensitivity: 2 (细致), 3 (均衡) or 4.5 (稳健).</summary>
    public double Threshold { get; set; } = 3.0;
    public double Target { get; set; } = 30;
    public int Count { get; set; } = 1;
    public int Seed { get; set; } = 1;
}

/// <summary>One shot: a range of a source video and whether it is kept for the edits.</summary>
internal sealed class WorkflowShot
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Source { get; set; } = "";
    public double Start { get; set; }
    public double End { get; set; }
    public bool Keep { get; set; }
    public string Preview { get; set; } = "";
    public string Image { get; set; } = "";
    [JsonIgnore] public double Seconds => End - Start;
}

/// <summary>
/// A range the user merged into one shot, tied to the source's content hash; it is applied again
/// after each detection while the source is unchanged.
/// </summary>
internal sealed class ShotWindow
{
    public string Source { get; set; } = "";
    public string Hash { get; set; } = "";
    public double Start { get; set; }
    public double End { get; set; }
    public bool Keep { get; set; }
}
