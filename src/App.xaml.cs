/*
 * Logs any exception the dispatcher does not handle to error.log under AiConfig.Root, and on exit
 * disposes the shared Whisper worker before forcing the process to end.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace VideoWorkbench;

public partial class App : Application
{
    static readonly string Log = Path.Combine(AiConfig.Root, "error.log");

    protected override void OnStartup(StartupEventArgs exception)
    {
        DispatcherUnhandledException += delegate (object? sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                // Each entry is one timestamped line. Failures to write the log are swallowed. The
                // event is not marked handled, so default crash handling still follows.
                File.AppendAllText(Log, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + e.Exception + Environment.NewLine);
            }
            catch { }
        };
        base.OnStartup(exception);
    }

    protected async override void OnExit(ExitEventArgs exception)
    {
        base.OnExit(exception);
        try
        {
            if (TranscodeJob.WhisperWorker != null)
                await TranscodeJob.WhisperWorker.DisposeAsync();
        }
        catch { }
        // This line runs only after the worker's disposal completes or fails, because of the await
        // above. The process is then ended 8000 ms later.
        System.Threading.Timer t = new System.Threading.Timer(_=>Environment.Exit(0), null, 8000, Timeout.Infinite);
    }
}
