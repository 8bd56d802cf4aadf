namespace VideoWorkbench;

/// <summary>
/// The saved key of each AI account, kept in the CredentialStore. A missing key is asked for only
/// in an interactive session; elsewhere the job stops before any paid call.
/// </summary>
internal static class AiAccountSetup
{
    /// <summary>Set at start-up once a window can show a key prompt.</summary>
    internal static bool Interactive { get; set; }

    /// <summary>
    /// Makes sure every account the requirement needs has a key, asking for the missing ones in
    /// order.
    /// </summary>
    internal static void Ensure(AiService service, CancellationToken token)
    {
        foreach (AiService account in Accounts(service)) Key(account, token);
    }

    internal static string Key(AiService service) => Key(service, CancellationToken.None);

    /// <summary>Returns the stored key, trimmed, asking for it first when it is missing.</summary>
    internal static string Key(AiService service, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        string target = Target(service);
        string key = CredentialStore.Load(target).Trim();
        if (key.Length > 0) return key;
        if (!Interactive) throw new IOException($"请先在设置中保存{Name(service)} API Key，再开始这项操作。");
        Prompt(service, target, token);
        return CredentialStore.Load(target).Trim();
    }

    /// <summary>Reads without asking; "" when the account is not set up.</summary>
    internal static string Read(AiService service) => CredentialStore.Load(Target(service)).Trim();

    internal static void Save(AiService service, string key) => CredentialStore.Save(key.Trim(), Target(service));

    private static AiService[] Accounts(AiService service) => service switch
    {
        AiService.Tornerex or AiService.MiniMax or AiService.VolcArk or AiService.MediaKit => [service],
        // Dubbing recognizes with MiniMax, rewrites with Tornerex and speaks with either.
        AiService.Both => [AiService.MiniMax, AiService.Tornerex],
        // Creative work analyses, writes and generates through Tornerex.
        AiService.Script or AiService.Video or AiService.EditingReference or AiService.EditingMangaAnimate => [AiService.Tornerex],
        _ => throw new ArgumentOutOfRangeException(nameof(service))
    };

    private static string Target(AiService service) => service switch
    {
        AiService.Tornerex => "DramaCutAssistant/Tornerex/ApiKey",
        AiService.MiniMax => "DramaCutAssistant/MiniMax/ApiKey",
        AiService.VolcArk => "DramaCutAssistant/VolcArk/ApiKey",
        AiService.MediaKit => "DramaCutAssistant/MediaKit/ApiKey",
        _ => throw new ArgumentOutOfRangeException(nameof(service))
    };

    private static string Name(AiService service) => service switch
    {
        AiService.Tornerex => "典名",
        AiService.MiniMax => "MiniMax 官方",
        AiService.VolcArk => "火山方舟",
        _ => "火山 MediaKit"
    };

    private static string Url(AiService service) => service switch
    {
        AiService.Tornerex => "https://www.aa.com.cn/?icode=YOUR_INVITE_CODE",
        AiService.MiniMax => "https://www.minimax.cn/",
        AiService.VolcArk => "https://console.volcengine.com/ark/region:cn-beijing/apiKey",
        _ => "https://docs.volcengine.com/docs/Intelligentprocessing/Subtitleerasure?lang=zh"
    };

    /// <summary>
    /// Shows the key dialog on the UI thread, owned by the active window, as
    /// ExternalCloudKeys.EnsureRunway does. Kept apart from Key so code without WPF never loads it.
    /// </summary>
    private static void Prompt(AiService service, string target, CancellationToken token)
    {
        var app = System.Windows.Application.Current;
        if (app is null) throw new IOException($"请先在设置中保存{Name(service)} API Key，再开始这项操作。");
        var saved = app.Dispatcher.Invoke(() =>
        {
            var dialog = new ExternalCloudKeyDialog(Name(service), Url(service), target);
            var owner = app.Windows.OfType<System.Windows.Window>().LastOrDefault(window => window.IsActive && window.IsVisible) ?? app.MainWindow;
            if (owner?.IsVisible == true) dialog.Owner = owner;
            // Cancellation closes the dialog; the token is checked again afterwards, so a cancel
            // wins over a save.
            using var cancelation = token.Register(() => app.Dispatcher.BeginInvoke(() => dialog.Close()));
            return dialog.ShowDialog() == true;
        });
        token.ThrowIfCancellationRequested();
        if (!saved) throw new OperationCanceledException("尚未设置服务Key，当前工程和选择保留。", token);
    }
}
