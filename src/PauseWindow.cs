/*
 * A selectable time span: start and end seconds, length rounded to three decimals, selected by
 * default.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace VideoWorkbench;

internal sealed class PauseWindow
{
    public double Start { get; set; }
    public double End { get; set; }
    public double Seconds => Math.Round(End - Start, 3);
    public bool Selected { get; set; } = true;
}
