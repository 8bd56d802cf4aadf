/*
 * Builds wrapping text blocks and labelled input fields with the app's shared spacing.
 */
using System.Windows;
using System.Windows.Automation;
using Brush=System.Windows.Media.Brush;
using Control=System.Windows.Controls.Control;
using Panel=System.Windows.Controls.Panel;
using StackPanel=System.Windows.Controls.StackPanel;
using TextBlock=System.Windows.Controls.TextBlock;

namespace VideoWorkbench;

internal static class UiSpacing
{
 /// <summary>Height of a table's column header row.</summary>
 internal const double TableHeaderHeight=28;
 /// <summary>Height of a single-line input, the minimum Field gives its input.</summary>
 internal const double ControlHeight=38;
 /// <summary>
 /// Line height is 1.45 times the font size from 18 up and 1.65 times below, rounded up: size 12
 /// gives 20, and size 18 gives 27.
 /// </summary>
 internal static TextBlock Copy(string text,double size,Brush color,Thickness?margin=null)=>new()
 {Text=text,FontSize=size,Foreground=color,TextWrapping=TextWrapping.Wrap,LineHeight=Math.Ceiling(size*(size>=18?1.45:1.65)),LineStackingStrategy=LineStackingStrategy.BlockLineHeight,Margin=margin??new()};
 internal static void Field(Panel parent,string label,Control input,Brush color,double width=double.NaN,Thickness?margin=null)
 {
  var box=new StackPanel{Width=width,Margin=margin??new(0,8,16,16)};
  box.Children.Add(Copy(label,12,color,new(0,0,0,10)));
  // Raises the input's minimum height to at least 38 but never lowers a larger one.
  input.MinHeight=Math.Max(38,input.MinHeight);
  box.Children.Add(input);
  // The label text also becomes the input's automation name, so screen readers announce the field
  // by its label.
  AutomationProperties.SetName(input,label);
  parent.Children.Add(box);
 }
}
