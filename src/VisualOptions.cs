/*
 * Holds visual settings for a group of clips: a custom flag, a named preset, clip ids, and colour
 * and animation values.
 */
namespace VideoWorkbench;

using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Runtime.InteropServices; using System.Threading; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Media; using System.Windows.Shapes; using Forms = System.Windows.Forms; using Drawing = System.Drawing;

sealed class VisualOptions{
 public bool Custom{get;set;} public string Preset{get;set;}="自然明亮"; public List<Guid> Clips{get;set;}=new();
 /// <summary>
 /// New instances start with fixed default colour and animation values instead of null.
 /// </summary>
 public ColorTreatment Color{get;set;}=new(0,1,1,0); public VisualAnimation Animation{get;set;}=new(0,0,0,0,1,1,.3,.3,true,0,0);
}
