/*
 * Sends dubbing speech requests to one of two provider clients, and implements the MiniMax client
 * for speech recognition, voice-sample upload, voice cloning, cloned-voice lookup and speech
 * synthesis. Every MiniMax call goes through RequestAsync. It posts with the bearer key, reads a
 * size-capped body, removes the key from that body, and turns both HTTP failures and failure
 * statuses inside the JSON into exceptions. Billable calls first reserve an estimated cost with
 * Spending, then mark it submitted only after the request returns without throwing. Synthesized
 * audio is written to a temporary file, decoded once by ffmpeg as a check, and only then moved
 * onto the target path.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using WF = System.Windows.Forms;

namespace VideoWorkbench;

/// <summary>
/// Picks the provider per request: official voices go to the MiniMax client, all others to the
/// Tornerex client, each built with its own saved key.
/// </summary>
internal sealed class DubbingSpeech : IDubbingSpeech
{
    /// <summary>
    /// A new client is built on every call with the key read at that moment, so a newly saved key
    /// applies to the next sentence; the MiniMax client still reuses its static HttpClient.
    /// </summary>
    public Task SpeakAsync(DubbingOptions options, string text, string output, CancellationToken token)
        => options.Voice.Official
            ? new MiniMaxAudioClient(AiAccountSetup.Key(AiService.MiniMax)).SpeakAsync(options, text, output, token)
            : new TornerexClient(AiAccountSetup.Key(AiService.Tornerex)).SpeakDubbingAsync(options, text, output, token);
}

/// <summary>
/// Derives from IOException, so handlers for IOException also catch provider rejections;
/// RequestAsync throws it for non-5xx HTTP statuses and for error statuses inside the JSON body.
/// </summary>
internal sealed class MiniMaxApiException : IOException
{
    public MiniMaxApiException(string message) : base(message) { }
}

internal sealed class MiniMaxAudioClient
{
    internal const string CredentialTarget = "DramaCutAssistant/MiniMax/ApiKey";
    internal static readonly string BaseUrl = Environment.GetEnvironmentVariable("VIDEOWORKBENCH_MINIMAX_BASE") is { Length: > 0 } value ? value.TrimEnd('/') + "/" : "https://api.minimax.cn/v1/";
    private static readonly HttpClient Shared;
    private readonly HttpClient client;
    private readonly string key;
    internal string AccountHash => DubbingProject.Hash(key);
    static MiniMaxAudioClient()
    {
        // Redirects are not followed, so a 3xx answer reaches RequestAsync as a non-success status
        // and is reported as an error; the eight-minute timeout applies to every request on this
        // shared client.
        Shared = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(8) };
    }
    internal MiniMaxAudioClient(string key, HttpClient? client = null)
    {
        // The length limit is checked before trimming, so surrounding whitespace counts toward the
        // 1200 characters; blank keys are rejected.
        if (string.IsNullOrWhiteSpace(key) || key.Length > 1200) throw new ArgumentException("请在设置中保存 MiniMax 官方按量付费 API Key。");
        this.key = key.Trim();
        // A caller-supplied HttpClient replaces the static one; otherwise all instances share a
        // single client.
        this.client = client ?? Shared;
    }
    private async Task<JsonElement> RequestAsync(string path, HttpContent body, CancellationToken token)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, BaseUrl + path) { Content = body };
        request.Headers.Authorization = new("Bearer", key);
        using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        // The whole body, up to 32,000,000 characters, is read before the status is checked, so
        // error responses can be quoted in the exception message.
        string text = await TornerexClient.ReadBoundedAsync(response.Content, 32_000_000, token);
        // The exact key is replaced first, then any "sk-" style token; only this redacted copy
        // goes into messages, while the unredacted text is what gets parsed.
        string redacted = Regex.Replace(text.Replace(key, "[已隐藏]", StringComparison.Ordinal), "sk-[A-Za-z0-9_-]+", "[已隐藏]");
        if (!response.IsSuccessStatusCode)
        {
            string message = $"MiniMax 官方返回 {(int)response.StatusCode}：{redacted[..Math.Min(600, redacted.Length)]}";
            // Status 500 and above becomes HttpRequestException; every other failure, including
            // 3xx and 4xx, becomes MiniMaxApiException. Both messages keep at most the first 600
            // characters of the body.
            if ((int)response.StatusCode >= 500) throw new HttpRequestException(message); else throw new MiniMaxApiException(message);
        }
        using JsonDocument document = JsonDocument.Parse(text);
        var root = document.RootElement;
        // A 200 response can still report failure, through a non-zero base_resp.status_code or a
        // non-null error property. If base_resp exists but lacks status_code, GetProperty throws
        // instead.
        if ((root.TryGetProperty("base_resp", out var baseResp) && baseResp.GetProperty("status_code").GetInt32() != 0) || (root.TryGetProperty("error", out var error) && error.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)))
            throw new MiniMaxApiException("MiniMax 官方未完成：" + redacted[..Math.Min(600, redacted.Length)]);
        // Cloned because the JsonDocument is disposed when this method returns, which would
        // invalidate its RootElement.
        return root.Clone();
    }
    private Task<JsonElement> JsonAsync(string path, object payload, CancellationToken token)
        => RequestAsync(path, new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"), token);
    internal async Task<string> TranscribeAsync(string path, CancellationToken token)
    {
        if (new FileInfo(path).Length > 20_000_000) throw new IOException("识别音频超过20MB，请缩短项目或导入文案。");
        var info = await new Transcoder().ProbeAsync(path, token);
        // The cost is reserved by duration in hours at a rate of 2.5; for example, a 90-second
        // file reserves 0.025 hours.
        var spending = await Spending.ReserveAsync(new("在线语音识别", "minimax:asr", (decimal)info.Duration / 3600m, 2.5m, "按官方公布价格估算，实际费用以平台账单为准。"), token);
        using MultipartFormDataContent form = new();
        form.Add(new StringContent("asr-1.0"), "model"); form.Add(new StringContent("json"), "response_format"); form.Add(new StringContent("false"), "stream");
        // The part is always labelled audio/mpeg, whatever the file extension; the form owns the
        // file stream and disposes it with itself.
        var media = new StreamContent(File.OpenRead(path)); media.Headers.ContentType = new("audio/mpeg"); form.Add(media, "file", Path.GetFileName(path));
        var root = await RequestAsync("speech_to_text", form, token);
        string text = root.GetProperty("text").GetString() ?? "";
        // The reservation is marked submitted before the text is checked, so an empty or oversized
        // transcript still counts as spent.
        await Spending.MarkAsync(spending, "已提交");
        if (string.IsNullOrWhiteSpace(text) || text.Length > 24_000) throw new IOException("没有识别到有效文案；可粘贴或导入文案继续。");
        return text;
    }
    internal async Task<V4RoleVoiceState> TranscribeRolesAsync(string path, string originalHash, double expectedDuration, CancellationToken token)
    {
        // Cancellation is checked before any file or probe work begins.
        token.ThrowIfCancellationRequested();
        var info = new FileInfo(path);
        if (!info.Exists || info.Length <= 0 || info.Length > 50_000_000) throw new IOException("角色声音识别音频需为有效文件，且不能超过 50 MB。");
        var media = await new Transcoder().ProbeAsync(path, token);
        // The file needs an audio track, a duration in (0, 500] seconds, and a probed length
        // within 0.25 s of expectedDuration; for example, expected 120.0 with a probed 120.3 is
        // rejected.
        if (media.AudioTracks == 0 || !double.IsFinite(media.Duration) || media.Duration <= 0 || media.Duration > 500 || !double.IsFinite(expectedDuration) || expectedDuration <= 0 || expectedDuration > 500 || Math.Abs(media.Duration - expectedDuration) > 0.25)
            throw new IOException("角色声音识别单次支持 500 秒内的音频；请先剪短，软件不会自动截断或混合不同分块的角色编号。");
        var spending = await Spending.ReserveAsync(new("识别角色与台词", "minimax:asr", (decimal)media.Duration / 3600m, 2.5m, "识别人声角色和台词时间，按官方公布价格估算，实际费用以平台账单为准。"), token);
        using MultipartFormDataContent form = new();
        form.Add(new StringContent("asr-1.0"), "model");
        // The verbose JSON with sentence-level timestamps is what V4RoleVoices.ParseRecognition
        // reads below, together with the original hash and expected duration.
        form.Add(new StringContent("verbose_json"), "response_format");
        form.Add(new StringContent("sentence"), "timestamp_level");
        form.Add(new StringContent("false"), "stream");
        var stream = new StreamContent(File.OpenRead(path));
        stream.Headers.ContentType = new("audio/mpeg");
        form.Add(stream, "file", Path.GetFileName(path));
        var root = await RequestAsync("speech_to_text", form, token);
        await Spending.MarkAsync(spending, "已提交");
        return V4RoleVoices.ParseRecognition(root, originalHash, expectedDuration);
    }
    internal async Task<JsonElement> TranscribeWordsAsync(string path, CancellationToken token)
    {
        var info = await new Transcoder().ProbeAsync(path, token);
        // Probing runs before the size check. The file must have exactly one audio track, a
        // duration in (0, 300.5] seconds, and a size of at most 20,000,000 bytes.
        if(new FileInfo(path).Length > 20_000_000 || info.AudioTracks!=1 || info.Duration<=0 || info.Duration>300.5) throw new IOException("新解说字幕识别音轨超出容量。");
        var spending = await Spending.ReserveAsync(new("新解说字幕识别", "minimax:asr", (decimal)info.Duration / 3600m, 2.5m, "按实际解说音轨时长预留；实际账单待核对。"), token);
        using MultipartFormDataContent form=new(); form.Add(new StringContent("asr-1.0"), "model"); form.Add(new StringContent("verbose_json"),"response_format"); form.Add(new StringContent("word"),"timestamp_level"); form.Add(new StringContent("false"),"stream");
        var media=new StreamContent(File.OpenRead(path)); media.Headers.ContentType=new("audio/mpeg"); form.Add(media,"file",Path.GetFileName(path));
        // Returns the raw verbose JSON with word-level timestamps; the caller is left to parse the
        // words.
        var root=await RequestAsync("speech_to_text",form,token); await Spending.MarkAsync(spending,"已提交，识别答复已返回，账单待核对"); return root;
    }
    /// <summary>
    /// Uploads without any Spending reservation; the returned file id is what CloneAsync expects in
    /// voice.FileId.
    /// </summary>
    internal async Task<long> UploadAsync(string wav, CancellationToken token)
    {
        if (new FileInfo(wav).Length > 20_000_000) throw new IOException("克隆样本不能超过20MB。");
        using MultipartFormDataContent form = new();
        form.Add(new StringContent("voice_clone"), "purpose");
        var media = new StreamContent(File.OpenRead(wav)); media.Headers.ContentType = new("audio/wav");
        form.Add(media, "file", "voice-sample.wav");
        var root = await RequestAsync("files/upload", form, token);
        var element = root.GetProperty("file").GetProperty("file_id");
        // file_id may arrive as a JSON number or a string; both become a long, and strings are
        // parsed with invariant culture.
        return element.ValueKind == JsonValueKind.Number ? element.GetInt64() : long.Parse(element.GetString()!, System.Globalization.CultureInfo.InvariantCulture);
    }
    internal async Task CloneAsync(ClonedVoice voice, CancellationToken token)
    {
        // UploadAsync must have run first and its id stored on the voice; zero or a negative id is
        // rejected before anything is reserved.
        if (voice.FileId <= 0) throw new ArgumentException("请先上传声音样本。");
        var spending = await Spending.ReserveAsync(new("创建克隆声音", "minimax:clone", 1m, 9.9m, "新声音首次用于配音时计费，这里提前计入预算；试听另计。实际费用以平台账单为准。"), token);
        var root = await JsonAsync("voice_clone", new { file_id = voice.FileId, voice_id = voice.Id, need_noise_reduction = true, need_volume_normalization = true }, token);
        // A true input_sensitive flag rejects the sample after the request; the reservation is
        // then left unmarked.
        if (root.TryGetProperty("input_sensitive", out var sensitive) && sensitive.ValueKind == JsonValueKind.True) throw new MiniMaxApiException("MiniMax未接受该声音样本，请检查服务平台返回的样本限制。");
        await Spending.MarkAsync(spending, "已提交");
    }
    internal async Task<bool> ExistsAsync(string id, CancellationToken token)
    {
        var root = await JsonAsync("get_voice", new { voice_type = "voice_cloning" }, token);
        // Returns false when voice_cloning is absent; otherwise true only on an exact ordinal
        // match of voice_id. A non-array value makes EnumerateArray throw.
        return root.TryGetProperty("voice_cloning", out var voices) && voices.EnumerateArray().Any(v => v.GetProperty("voice_id").GetString() == id);
    }
    internal async Task SpeakAsync(DubbingOptions options, string text, string output, CancellationToken token)
    {
        // Options are validated before reserving, so invalid settings cost nothing.
        options.Validate();
        var spending = await Spending.ReserveAsync(Spending.Speech(options, text), token);
        var root = await JsonAsync("t2a_v2", DubbingPayload(options, text), token);
        await Spending.MarkAsync(spending, "已提交");
        // The cost is marked before the audio is written, so a later decode failure still counts
        // as submitted.
        await WriteSpeechAsync(root, output, token);
    }
    internal static object DubbingPayload(DubbingOptions options, string text)
    {
        // Text must be 1 to 1000 characters and not only whitespace.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 1000) throw new ArgumentException("每句配音需为1–1000字。");
        // Volume 1, pitch 0, 32 kHz mono WAV and hex output are fixed; a null Language falls back
        // to "Chinese".
        return new { model = options.Model, text, stream = false, voice_setting = new { voice_id = options.Voice.Id, speed = options.Speed, vol = 1d, pitch = 0 }, audio_setting = new { sample_rate = 32000, format = "wav", channel = 1 }, language_boost = options.Language ?? "Chinese", output_format = "hex" };
    }
    internal static async Task WriteSpeechAsync(JsonElement root, string output, CancellationToken token)
    {
        // Checked again here because this static method can receive a root that did not pass
        // through RequestAsync.
        if (root.TryGetProperty("base_resp", out var baseResp) && baseResp.GetProperty("status_code").GetInt32() != 0) throw new IOException("语音合成没有成功。");
        string hex = root.GetProperty("data").GetProperty("audio").GetString() ?? "";
        // A 30,000,000-character limit allows up to 15,000,000 bytes of audio; odd-length or
        // non-hex text makes Convert.FromHexString throw FormatException.
        if (string.IsNullOrWhiteSpace(hex) || hex.Length > 30_000_000) throw new IOException("合成音频为空或过大。");
        string temporary = output + ".partial.wav";
        try
        {
            await File.WriteAllBytesAsync(temporary, Convert.FromHexString(hex), token);
            // ffmpeg decodes the first audio stream into the null muxer and stops at the first
            // error, so a damaged file is caught before it replaces the output.
            await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, new[] { "-v", "error", "-xerror", "-i", temporary, "-map", "0:a:0", "-f", "null", "-" }, token: token);
            // Overwrites any existing output; if anything fails, the finally block removes the
            // partial file.
            File.Move(temporary, output, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
