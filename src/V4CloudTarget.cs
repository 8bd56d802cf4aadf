/*
 * Holds one cloud target as settable data: its description and uncertainty, a box, person ranges,
 * and a reference frame with its time.
 */
using System.Text.Json;

namespace VideoWorkbench;

internal sealed class V4CloudTarget
{
    public string Id { get; set; } = ""; public string Description { get; set; } = ""; public string Uncertainty { get; set; } = "";
    public double[] Box { get; set; } = Array.Empty<double>(); public List<V4PersonRange> Ranges { get; set; } = new();
    public double ReferenceAt { get; set; } public string ReferenceFrame { get; set; } = "";
}
