/*
 * Declares property-only shapes for a detected person: timed appearances with a frame and box,
 * time ranges with a confirmation flag and view, and a person record holding these plus sample
 * counts, embeddings and descriptive text. All array and list members default to empty rather than
 * null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VideoWorkbench;

internal sealed class V4PersonAppearance { public double At { get; set; } public string Frame { get; set; } = ""; public double[] Box { get; set; } = Array.Empty<double>(); }

internal sealed class V4PersonRange { public double Start { get; set; } public double End { get; set; } public bool Confirmed { get; set; } public string View { get; set; } = ""; }

internal sealed class V4Person
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Thumbnail { get; set; } = "";
    public string ReferenceFrame { get; set; } = "";
    public double FirstAt { get; set; }
    public double LastAt { get; set; }
    public int SampleCount { get; set; }
    public double[] PortraitBox { get; set; } = Array.Empty<double>();
    /// <summary>
    /// Embeddings and ReferenceEvidence are jagged arrays with one inner array per vector.
    /// </summary>
    public double[][] Embeddings { get; set; } = Array.Empty<double[]>();
    public double[][] ReferenceEvidence { get; set; } = Array.Empty<double[]>();
    public List<V4PersonAppearance> Appearances { get; set; } = new();
    public string Description { get; set; } = "";
    public string Uncertainty { get; set; } = "";
    public List<V4PersonRange> Ranges { get; set; } = new();
}
