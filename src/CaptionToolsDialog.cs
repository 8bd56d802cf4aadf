/*
 * Two plain data holders: a text replacement pair, and one caption search hit with its id, time
 * span, text and speaker.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace VideoWorkbench;

internal sealed class CorrectionRule { public string From { get; set; } = ""; public string To { get; set; } = ""; }

internal sealed class CaptionSearchRow { public Guid Id { get; set; } public double At { get; set; } public double End { get; set; } public string Text { get; set; } = ""; public string Speaker { get; set; } = ""; }
