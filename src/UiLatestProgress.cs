/*
 * Passes progress values from any thread to the UI and keeps only the newest one. Report swaps it
 * in, and a background-priority timer calls Flush every 100 ms, which takes and clears the value
 * before applying it.
 */
using System.Threading;
using System.Windows.Threading;

namespace VideoWorkbench;

internal sealed class UiLatestProgress<T>:IDisposable where T:class
{
 private readonly DispatcherTimer timer;
 private readonly Action<T> apply;
 private T latest;
 private int disposed;
 internal UiLatestProgress(Action<T> apply)
 {
  this.apply=apply;
  timer=new DispatcherTimer(DispatcherPriority.Background){Interval=TimeSpan.FromMilliseconds(100)};
  timer.Tick+=(_,_)=>Flush();
  timer.Start();
 }
 internal void Report(T value){if(Volatile.Read(ref disposed)==0)Interlocked.Exchange(ref latest,value);}
 internal void Flush()
 {
  var value=Interlocked.Exchange(ref latest,null);
  if(value!=null&&Volatile.Read(ref disposed)==0)apply(value);
 }
 internal void Clear(){Interlocked.Exchange(ref latest,null);}
 /// <summary>
 /// After disposal, Report and Flush both drop values, so apply never runs again.
 /// </summary>
 public void Dispose(){Interlocked.Exchange(ref disposed,1);timer.Stop();Interlocked.Exchange(ref latest,null);}
}
