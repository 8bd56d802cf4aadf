/*
 * Routes application-wide unhandled exceptions into V5Diagnostics for as long as this object
 * lives. The constructor configures diagnostics with the account scope and event sender, then
 * attaches dispatcher, app-domain and unobserved-task handlers. Each handler passes the error to
 * TryRecord with its own stage label. Dispose detaches the same handlers and then shuts
 * diagnostics down.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Threading.Tasks;

namespace VideoWorkbench;

internal sealed class V5DiagnosticsRuntime : IDisposable
{
    private readonly Application application;
    public V5DiagnosticsRuntime(Application application)
    {
        this.application = application;
        V5Diagnostics.Configure(AccountClient.DiagnosticAccountScope, AccountClient.SendDiagnosticEventsAsync);
        AccountClient.Changed += V5Diagnostics.AccountChanged;
        application.DispatcherUnhandledException += OnDispatcherException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedException;
    }
    private static void OnDispatcherException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs args)
    {
        string id = TryRecord(args.Exception, "dispatcher");
        string message = StudioUserText.Reason(args.Exception);
        // An empty id comes back for cancellations or when recording throws, so the diagnostic
        // number is added only when a record id exists.
        if (id.Length > 0)
            message += $"\n\n诊断编号：{id}\n可在“帮助与诊断”查看上传状态。";
        MessageBox.Show(message, "操作未完成", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Marking the exception handled lets the application keep running after the warning
        // instead of ending on a dispatcher exception.
        args.Handled = true;
    }
    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
    {
        // The pattern skips non-Exception objects and cancellations, and nothing is shown to the
        // user because the process may be ending.
        if (args.ExceptionObject is Exception error and not OperationCanceledException)
            TryRecord(error, "unhandled");
    }
    private static void OnUnobservedException(object sender, UnobservedTaskExceptionEventArgs args)
    {
        TryRecord(args.Exception, "background");
    }
    private static string TryRecord(Exception error, string stage)
    {
        if (error is OperationCanceledException)
            return "";
        // Any failure while recording is swallowed, so a diagnostics fault cannot throw a second
        // exception from inside a handler.
        try { return V5Diagnostics.Record(error, new V5DiagnosticContext("application", stage)); }
        catch (Exception) { return ""; }
    }
    public void Dispose()
    {
        AccountClient.Changed -= V5Diagnostics.AccountChanged;
        application.DispatcherUnhandledException -= OnDispatcherException;
        AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
        TaskScheduler.UnobservedTaskException -= OnUnobservedException;
        // Shutdown comes after the handlers are removed, so no handler can record into diagnostics
        // that have already shut down.
        V5Diagnostics.Shutdown();
    }
}
