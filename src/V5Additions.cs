/*
 * Turns a narration script into one stereo WAV file. The script is split into sentences, speech is
 * obtained for each sentence from a paid text-to-speech endpoint, and the results are joined with
 * ffmpeg. Each sentence has a folder whose name comes from hashing the account and the request
 * payload. That folder holds a receipt whose state is saved before and after submission, so an
 * interrupted request is never sent again automatically. Stored hashes show when cached audio or a
 * joined file has changed. The second class holds small WPF helpers that apply a shared resource
 * dictionary and build a heading and an empty-sources placeholder.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VideoWorkbench;

internal static class V5SentenceSpeech
{
    /// <summary>
    /// Redirects are not followed, so a 3xx reply comes back as it is and is later rejected as a
    /// non-2xx status.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// Keyed by sentence folder path, ignoring case; entries are added but never removed, so each
    /// folder keeps one semaphore for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyList<string> Split(string script)
    {
        // The length limit depends on detected language: 3000 characters when Detect returns "en",
        // otherwise 1000.
        if (string.IsNullOrWhiteSpace(script) || script.Length > (V5ContentLanguage.Detect(script) == "en" ? 3000 : 1000)) throw new IOException("解说不能为空；中文最多1000字，英文最多3000字符。");
        // Splits after any of 。！？!?；; (keeping the mark), or at whitespace after a period when an
        // uppercase letter follows, unless the period ends Mr., Mrs., Ms. or Dr.; for example "Dr.
        // Smith left. Then he came." gives two sentences, and a regex taking over one second
        // throws a timeout.
        IEnumerable<string> raw = Regex.Split(script.Trim(), @"(?<=[。！？!?；;])|(?<!\bMr\.)(?<!\bMrs\.)(?<!\bMs\.)(?<!\bDr\.)(?<=\.)\s+(?=[A-Z])", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)).Select(value => value.Trim()).Where(value => value.Length > 0);
        var sentences = new List<string>();
        foreach (string sentence in raw)
        {
            string remaining = sentence;
            // An over-long sentence is cut at the last space found searching backward from index
            // 900; for example 1500 characters with a space at index 880 yield 880 characters,
            // then the remaining 619.
            while (remaining.Length > 1000)
            {
                int split = remaining.LastIndexOf(' ', 900);
                // No space, or a space only at index 0, means the text cannot be split without
                // cutting a word, so it throws instead.
                if (split < 1) throw new IOException("单个配音词超过服务容量，请在单词之间加入正常空格后继续；不会截断文字。");
                sentences.Add(remaining[..split].Trim());
                remaining = remaining[(split + 1)..].TrimStart();
            }
            if (remaining.Length > 0) sentences.Add(remaining);
        }
        if (sentences.Count < 1 || sentences.Count > 80) throw new IOException("解说句子超过80句，请先合并短句。");
        return sentences;
    }

    /// <summary>
    /// When submit is given, it replaces the HTTP call and no spending is reserved. testAccount
    /// replaces the stored key. With cacheOnly set, only completed or already-answered receipts are
    /// used and nothing new is submitted.
    /// </summary>
    public static async Task<Result> PrepareAsync(string script, DubbingOptions options, string outputFolder, Action<string> progress, CancellationToken token, Func<string, string, CancellationToken, Task<(int Status, string Text)>>? submit = null, string? testAccount = null, bool cacheOnly = false)
    {
        IReadOnlyList<string> parts = Split(script);
        options.Validate();
        string key = testAccount ?? (cacheOnly ? AiAccountSetup.Read(AiService.MiniMax) : AiAccountSetup.Key(AiService.MiniMax));
        if (cacheOnly && key.Length == 0) throw new BudgetNotSubmittedException("旧任务没有可核验的已付费语音缓存。请新建火山任务，现有成片保持不变。");
        if (submit is null && !cacheOnly) AiAccountSetup.Ensure(AiService.MiniMax, token);
        if (!cacheOnly) key = testAccount ?? AiAccountSetup.Key(AiService.MiniMax);
        // Only a hash of the key reaches the path, and its first 24 characters separate caches per
        // account.
        string account = V5MixEnhancements.Hash(new { Service = "MiniMax", Account = key });
        string root = Path.Combine(StudioStorage.Root, "v5-sentence-speech", account[..24]);
        Directory.CreateDirectory(root);
        List<string> files = [];
        int reused = 0;
        foreach (string part in parts)
        {
            token.ThrowIfCancellationRequested();
            string payload = JsonSerializer.Serialize(MiniMaxAudioClient.DubbingPayload(options, part));
            // The identity covers account, options and sentence text, so an identical sentence
            // with identical options reuses the same folder; changing Version invalidates every
            // cached entry.
            string identity = V5MixEnhancements.Hash(new { Version = 1, Account = account, Payload = payload });
            string folder = Path.Combine(root, identity);
            Directory.CreateDirectory(folder);
            SemaphoreSlim gate = Gates.GetOrAdd(folder, _ => new SemaphoreSlim(1, 1));
            // A zero timeout makes a second caller in this process fail at once instead of waiting
            // for the same sentence.
            if (!await gate.WaitAsync(0, token)) throw new IOException("这句配音正在处理，请等待后恢复。");
            try
            {
                // FileShare.None turns the lock file into a cross-process lease; a second process
                // fails to open it while this one holds it.
                await using FileStream lease = new(Path.Combine(folder, "speech.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                string receiptFile = Path.Combine(folder, "receipt.json");
                string audioFile = Path.Combine(folder, "speech.audio");
                Receipt receipt;
                if (File.Exists(receiptFile))
                {
                    if (new FileInfo(receiptFile).Length > 36_000_000L) throw new IOException("逐句配音回执过大，停止重试。");
                    string text = await File.ReadAllTextAsync(receiptFile, token);
                    receipt = JsonSerializer.Deserialize<Receipt>(text, JsonStore.Options) ?? throw new IOException("逐句配音回执为空。");
                }
                else receipt = new Receipt { Identity = identity };
                if (receipt.Identity != identity) throw new IOException("逐句配音回执与内容不符。");
                // A non-empty AudioHash marks a finished sentence; the audio must still match it,
                // and a mismatch stops the run rather than paying again.
                if (receipt.AudioHash.Length > 0)
                {
                    if (!File.Exists(audioFile) || await ProjectTransport.HashAsync(audioFile, token) != receipt.AudioHash) throw new IOException("已付费句子音频已变化，不自动重新生成。");
                    reused++;
                }
                else
                {
                    if (receipt.Raw.Length == 0)
                    {
                        if (cacheOnly) throw new BudgetNotSubmittedException("旧解说缺少这句的成功语音缓存，不再提交MiniMax费用。请新建火山短解说任务，旧结果保留。");
                        // Only the default state or a confirmed non-submission permits a request;
                        // a state left at pending by a crash after sending means the charge is
                        // unknown.
                        if (receipt.State is not ("未提交" or "确认未提交")) throw new IOException("这句配音上次受理状态不明，不自动再次收费。");
                        // The pending state is written before the request so that an interruption
                        // during the call leaves evidence on disk.
                        receipt.State = "提交待确认";
                        await JsonStore.SaveAsync(receiptFile, receipt, token);
                        try
                        {
                            SpendingEntry? spending = submit is null ? await Spending.ReserveAsync(Spending.Speech(options, part), token) : null;
                            (int Status, string Raw) response = submit is null ? await SubmitAsync(key, payload, token) : await submit(part, payload, token);
                            // The key is removed from the stored reply text, and RawHash then lets
                            // later runs detect edits to that text.
                            receipt.Raw = response.Raw.Replace(key, "[已隐藏]", StringComparison.Ordinal);
                            receipt.HttpStatus = response.Status;
                            receipt.RawHash = V5MixEnhancements.Hash(receipt.Raw);
                            receipt.State = "答复已保存";
                            // Saved with CancellationToken.None so a reply that may already be
                            // paid for is kept even if the caller cancels.
                            await JsonStore.SaveAsync(receiptFile, receipt, CancellationToken.None);
                            if (response.Status is >= 200 and < 300 && spending is not null) await Spending.MarkAsync(spending, "已提交");
                        }
                        catch (BudgetNotSubmittedException)
                        {
                            receipt.State = "确认未提交";
                            await JsonStore.SaveAsync(receiptFile, receipt, CancellationToken.None);
                            throw;
                        }
                    }
                    // This check also runs on replies saved by earlier runs, so a stored error
                    // reply blocks the sentence on every attempt until handled by hand.
                    if (receipt.HttpStatus is < 200 or >= 300 || receipt.RawHash != V5MixEnhancements.Hash(receipt.Raw)) throw new IOException("逐句配音答复未成功或校验失败，请核对服务商，不自动重发。");
                    using JsonDocument reply = JsonDocument.Parse(receipt.Raw);
                    await MiniMaxAudioClient.WriteSpeechAsync(reply.RootElement, audioFile, token);
                    receipt.AudioHash = await ProjectTransport.HashAsync(audioFile, token);
                    receipt.State = "已完成";
                    await JsonStore.SaveAsync(receiptFile, receipt, token);
                }
                // Both fresh and reused audio must probe as exactly one audio track with a finite
                // duration above 0 and at most 300 seconds.
                VideoInfo info = await new Transcoder().ProbeAsync(audioFile, token);
                if (info.AudioTracks != 1 || !double.IsFinite(info.Duration) || info.Duration <= 0 || info.Duration > 300) throw new IOException("逐句语音不是有效单音轨。");
                files.Add(audioFile);
                progress($"逐句配音 {files.Count}/{parts.Count} · 已复用 {reused} 句");
            }
            finally { gate.Release(); }
        }
        Directory.CreateDirectory(outputFolder);
        // The joined file's name depends on the sentence list, account, model, speed and voice, so
        // any change produces a different file.
        string joinIdentity = V5MixEnhancements.Hash(new { parts, account, options.Model, options.Speed, options.Voice });
        string joined = Path.Combine(outputFolder, "逐句合成_" + joinIdentity[..24] + ".wav");
        string hashFile = joined + ".sha256";
        // The WAV and its .sha256 sidecar must both exist and match; a partial or altered pair
        // throws instead of being rebuilt.
        if (File.Exists(joined) || File.Exists(hashFile))
        {
            if (!File.Exists(joined) || !File.Exists(hashFile) || await ProjectTransport.HashAsync(joined, token) != (await File.ReadAllTextAsync(hashFile, token)).Trim()) throw new IOException("逐句合成缓存缺失或已变化，成功语音保留。");
        }
        else
        {
            List<string> arguments = ["-v", "error", "-nostdin", "-filter_complex_threads", "2"];
            foreach (string file in files) arguments.AddRange(["-i", file]);
            // With two inputs this yields
            // "[0:a]aresample=48000,…[v0];[1:a]aresample=48000,…[v1];[v0][v1]concat=n=2:v=0:a=1[out]";
            // each input is brought to 48 kHz stereo float with timestamps reset to zero before
            // concatenation.
            string filter = string.Join(';', files.Select((_, index) => $"[{index}:a]aresample=48000,aformat=sample_fmts=fltp:channel_layouts=stereo,asetpts=PTS-STARTPTS[v{index}]")) + ";" +
                string.Concat(files.Select((_, index) => $"[v{index}]")) + $"concat=n={files.Count}:v=0:a=1[out]";
            arguments.AddRange(["-filter_complex", filter, "-map", "[out]", "-ar", "48000", "-ac", "2", "-c:a", "pcm_s16le", joined]);
            await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, [..arguments], outputFolder, token);
            // The sidecar is written only after ffmpeg returns, so a failed run leaves no hash
            // beside a partial file.
            await File.WriteAllTextAsync(hashFile, await ProjectTransport.HashAsync(joined, token), token);
        }
        VideoInfo joinedInfo = await new Transcoder().ProbeAsync(joined, token);
        // The hash is computed again from the file on disk rather than taken from the sidecar.
        return new(joined, await ProjectTransport.HashAsync(joined, token), joinedInfo, parts.Count, reused);
    }

    /// <summary>
    /// Returns the status together with the body for any response, successful or not; the caller
    /// decides what counts as success.
    /// </summary>
    private static async Task<(int Status, string Text)> SubmitAsync(string key, string payload, CancellationToken token)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, MiniMaxAudioClient.BaseUrl + "t2a_v2") { Content = new StringContent(payload, Encoding.UTF8, "application/json") };
        request.Headers.Authorization = new("Bearer", key);
        using HttpResponseMessage response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        // Headers are read first and the body is then read through a bounded reader with a limit
        // of 32,000,000.
        string raw = await TornerexClient.ReadBoundedAsync(response.Content, 32_000_000, token);
        return ((int)response.StatusCode, raw);
    }

    /// <summary>
    /// Persisted per sentence as receipt.json. State moves from not submitted to pending, then
    /// reply saved, then finished, or to confirmed not submitted.
    /// </summary>
    private sealed class Receipt
    {
        public string Identity { get; set; } = "";
        public string State { get; set; } = "未提交";
        public int HttpStatus { get; set; }
        public string Raw { get; set; } = "";
        public string RawHash { get; set; } = "";
        public string AudioHash { get; set; } = "";
    }

    internal sealed record Result(string Path, string Hash, VideoInfo Info, int TotalSentences, int ReusedSentences);
}

internal static class V5StudioVisuals
{
    /// <summary>
    /// The dictionary is added only when no merged dictionary already has that source string, so
    /// repeated calls do not stack copies; the window colours are then set.
    /// </summary>
    public static void Apply(Window window) { if (window.Resources.MergedDictionaries.All(value => value.Source?.OriginalString != "V5Polish.xaml")) window.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("V5Polish.xaml", UriKind.Relative) }); window.Background = ProductVisuals.Brush("#F5F7FC"); window.Foreground = ProductVisuals.Brush("#2F3C55"); window.UseLayoutRounding = true; }
    /// <summary>
    /// Puts a rounded icon badge docked left beside a stacked title and wrapping description.
    /// </summary>
    public static FrameworkElement Heading(string title, string description, string icon = "settings") { DockPanel panel = new() { Margin = new Thickness(0, 0, 0, 22) }; Border badge = new() { Width = 46, Height = 46, CornerRadius = new CornerRadius(14), Background = ProductVisuals.Brush("#EAEFFE"), Child = V5Toolbar.Icon(icon, 23, "#6974AF"), Margin = new Thickness(0, 2, 14, 0), VerticalAlignment = VerticalAlignment.Top }; DockPanel.SetDock(badge, Dock.Left); panel.Children.Add(badge); StackPanel text = new(); text.Children.Add(new TextBlock { Text = title, FontSize = 23, FontWeight = FontWeights.SemiBold, Foreground = ProductVisuals.Brush("#2E3A52"), Margin = new Thickness(0, 0, 0, 7) }); text.Children.Add(new TextBlock { Text = description, FontSize = 12, Foreground = ProductVisuals.Brush("#8A95AB"), TextWrapping = TextWrapping.Wrap, LineHeight = 19 }); panel.Children.Add(text); return panel; }
    /// <summary>
    /// Builds a centred placeholder: icon plus two text lines inside a rounded bordered card,
    /// capped at 440 wide.
    /// </summary>
    public static Border EmptySources() { DockPanel row = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(22), MaxWidth = 440 }; Border icon = new() { Width = 52, Height = 52, CornerRadius = new CornerRadius(17), Background = ProductVisuals.Brush("#EDF1FF"), Child = V5Toolbar.Icon("picture", 25, "#6974AF"), Margin = new Thickness(0, 0, 18, 0) }; DockPanel.SetDock(icon, Dock.Left); row.Children.Add(icon); StackPanel text = new() { VerticalAlignment = VerticalAlignment.Center }; text.Children.Add(new TextBlock { Text = "从第一集开始", FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = ProductVisuals.Brush("#53617F"), Margin = new Thickness(0, 0, 0, 7) }); text.Children.Add(new TextBlock { Text = "点击上方“导入分集”，添加同一短剧的视频", FontSize = 11, Foreground = ProductVisuals.Brush("#9AA4B8"), TextWrapping = TextWrapping.Wrap }); row.Children.Add(text); return new Border { Background = ProductVisuals.Brush("#FBFCFF"), BorderBrush = ProductVisuals.Brush("#E5EAF5"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Child = row }; }
}
