/*
 * Starts the workbench process. A health-check argument runs a separate check and exits, and an
 * optional --open argument names a video that must already exist. A named mutex keeps one instance
 * per session: a second launch asks the first window to come forward through an activation channel
 * and then exits. The first instance prepares session storage, copies two legacy catalogue files
 * if they are missing, registers UI components, and requires a successful login before running the
 * editor window. ConfigureSpending separately installs the callback that asks the user to confirm
 * AI spending in a modal dialog.
 */
using System.IO;
using System.Windows;

namespace VideoWorkbench;

/// <summary>Process owner for the quality-first workbench.</summary>
internal static class V4App
{
    /// <summary>
    /// WPF windows require a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Health mode returns before the mutex is taken, so it can run while a workbench is
        // already open.
        if (args.Length == 2 && args[0] == "--v4-health")
            return V4Health.Run(args[1]);
        // Optional launch argument: open this video in the editor directly.
        string openVideo = args.Length == 2 && args[0] == "--open"
            ? Path.GetFullPath(args[1]) : null;
        // A missing file ends startup with exit code 1 before any single-instance handling takes
        // place.
        if (openVideo is not null && !File.Exists(openVideo))
        {
            System.Windows.MessageBox.Show("待打开的视频不存在，请检查原文件位置。",
                "马上爆量 V5");
            return 1;
        }
        // The using declaration holds the mutex until Main returns. `first` is false when another
        // process already owns it.
        using var mutex = new System.Threading.Mutex(true, "Local\\MashangBaoliang-V4-Foundation", out bool first);
        if (!first)
        {
            // The message box appears only when the running instance cannot be signalled. Both
            // paths exit with 0.
            if (!V5Activation.TryActivate("Local\\MashangBaoliang-V5.Activate"))
                System.Windows.MessageBox.Show("马上爆量已经打开，请切换到现有窗口或双击托盘图标。", "马上爆量 V5");
            return 0;
        }
        StudioStorage.TestRoot = Path.Combine(V4Session.Root, "studio");
        Directory.CreateDirectory(V4Session.Root);
        string legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DramaCutAssistant", "v1");
        // Copy local model/voice catalogues only.
        foreach (string name in new[] { "tornerex-models.json", "my-voices.json" })
        {
            string source = Path.Combine(legacy, name), destination = Path.Combine(V4Session.Root, name);
            // Files are copied only when the destination is absent, so settings already in the new
            // folder are never overwritten.
            if (File.Exists(source) && !File.Exists(destination)) File.Copy(source, destination);
        }
        // Explicit shutdown keeps the application alive after the login dialog closes, before any
        // main window exists.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        using var diagnostics = new V5DiagnosticsRuntime(app);
        using var activation = new V5Activation(app, null, "Local\\MashangBaoliang-V5.Activate");
        EditorWindowChrome.Register();
        StudioWizard.Register();
        AiAccountSetup.Interactive = true;
        ComponentPreparation.Interactive = true;
        // The workbench only opens for a signed-in account.
        var login = new LoginWindow(null, true, false);
        // A cancelled or failed login must shut down explicitly because of the shutdown mode set
        // above.
        if (login.ShowDialog() != true) { app.Shutdown(); return 0; }
        var main = new V4AutoMixWindow(false, openVideo);
        app.MainWindow = main;
        // Once the editor is the main window, closing it ends the process.
        app.ShutdownMode = ShutdownMode.OnMainWindowClose;
        return app.Run(main);
    }

    internal static void ConfigureSpending()
    {
        Spending.Interactive = true;
        Spending.Confirm = async (quote, estimate, available) =>
        {
            // The check runs on the calling thread. Without a running Application the confirmation
            // fails instead of being silently approved.
            var application = Application.Current ?? throw new InvalidOperationException("请在工作台中确认本次 AI 用量。");
            // Dialogs must be created on the dispatcher thread, so the whole dialog is marshalled
            // there and its Decision is awaited.
            return await application.Dispatcher.InvokeAsync(() =>
            {
                var dialog = new SpendingConfirmDialog(quote, estimate, available);
                // The active visible window is preferred as owner, then the last visible one. With
                // no visible window the dialog opens unowned.
                var owner = application.Windows.OfType<Window>().LastOrDefault(window => window.IsVisible && window.IsActive)
                    ?? application.Windows.OfType<Window>().LastOrDefault(window => window.IsVisible);
                if (owner is not null) dialog.Owner = owner;
                dialog.ShowDialog();
                return dialog.Decision;
            });
        };
    }

}

/// <summary>A measured original-audio comparison between two immutable MP4 results.</summary>
internal sealed class V4AudioReuseReport
{
    /// <summary>Algorithm identifier shown with the evidence.</summary>
    public string Version { get; set; } = "aligned-mixed-audio-dsp-1";
    /// <summary>
    /// Set to the UTC time when the report object is created, not when it is filled in.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public string FilePath { get; set; } = "";
    public string BaselinePath { get; set; } = "";
    public string CandidatePath { get; set; } = "";
    public string BaselineHash { get; set; } = "";
    public string CandidateHash { get; set; } = "";
    public string BaselinePcmHash { get; set; } = "";
    public string CandidatePcmHash { get; set; } = "";
    public string EvidenceHash { get; set; } = "";
    public bool HasBaselineAudio { get; set; }
    public bool HasCandidateAudio { get; set; }
    public bool IsSilent { get; set; }
    public bool BaselineSilent { get; set; }
    public bool CandidateSilent { get; set; }
    /// <summary>
    /// Null when no similarity score is set, unlike the plain doubles below, which default to zero.
    /// </summary>
    public double? SimilarityPercent { get; set; }
    public double ComparedSeconds { get; set; }
    public double BaselineSeconds { get; set; }
    public double CandidateSeconds { get; set; }
    public double? BaselineRmsDb { get; set; }
    public double? CandidateRmsDb { get; set; }
    /// <summary>
    /// A fixed description of the sample rate, alignment, the 75/20/5 weighting of the three
    /// component scores and the ±120 ms tolerance.
    /// </summary>
    public string Method { get; set; } = "8 kHz 单声道；同编排对齐；波形相关 75%、时变频带特征 20%、响度轮廓 5%；允许 ±120 ms 编码偏移。";
    public double? WaveformCorrelationPercent { get; set; }
    public double? SpectralSimilarityPercent { get; set; }
    public double? EnvelopeSimilarityPercent { get; set; }
    public double OffsetMilliseconds { get; set; }
    public string Summary { get; set; } = "";
    public List<string> Warnings { get; set; } = [];
}
