// Stands in for MiniMax's official API (https://api.minimax.cn/v1/): speech synthesis (t2a_v2),
// speech recognition (speech_to_text), sample upload (files/upload), voice clone and voice list.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace VideoWorkbench.Stubs;

/// <summary>
/// Speech is espeak-ng reading the text in the asked format, with a pitch of its own for each voice
/// id; recognition splits the uploaded audio at ffmpeg's silences (the words can't be recognized
/// here, so each segment's text is "片段N", its speaker told by pitch); a clone is made only from an
/// uploaded sample of 10 s to 5 min with sound in it, and is then listed and usable.
/// </summary>
public sealed class MiniMaxService : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Plain = new();
    private readonly string folder = Directory.CreateTempSubdirectory("standin-minimax-").FullName;
    private readonly ConcurrentDictionary<long, string> uploads = new();
    private readonly ConcurrentDictionary<string, long> clones = new(StringComparer.Ordinal);
    private long nextFile = 300_000_000_000;
    private StandIn host = null!;

    public Uri Address => host.Address;
    /// <summary>VIDEOWORKBENCH_MINIMAX_BASE points here.</summary>
    public string ApiBase => Address + "v1/";
    /// <summary>Every request the stand-in received, as "path".</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    public static async Task<MiniMaxService> StartAsync()
    {
        var service = new MiniMaxService();
        service.host = await StandIn.StartAsync(app =>
        {
            app.Use(async (context, next) =>
            {
                service.Requests.Enqueue(context.Request.Path);
                if (!context.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal) || context.Request.Headers.Authorization.ToString().Length < 10)
                {
                    await context.Response.WriteAsJsonAsync(Failure(1004, "login fail: Please carry the API secret key in the 'Authorization' field of the request header"), Plain);
                    return;
                }
                await next();
            });
            app.MapPost("/v1/t2a_v2", service.SpeakAsync);
            app.MapPost("/v1/speech_to_text", service.TranscribeAsync);
            app.MapPost("/v1/files/upload", service.UploadAsync);
            app.MapPost("/v1/voice_clone", service.CloneAsync);
            app.MapPost("/v1/get_voice", service.VoicesAsync);
        });
        return service;
    }

    public async ValueTask DisposeAsync()
    {
        await host.DisposeAsync();
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    private static object Failure(int code, string message) => new { base_resp = new { status_code = code, status_msg = message } };
    private static object Success => new { status_code = 0, status_msg = "success" };

    private async Task<IResult> SpeakAsync(HttpRequest request, CancellationToken token)
    {
        var body = await JsonNode.ParseAsync(request.Body, cancellationToken: token) ?? new JsonObject();
        var text = (string?)body["text"] ?? "";
        var voice = (string?)body["voice_setting"]?["voice_id"] ?? "";
        var speed = (double?)body["voice_setting"]?["speed"] ?? 1;
        var audio = body["audio_setting"];
        var format = (string?)audio?["format"] ?? "mp3";
        var sampleRate = (int?)audio?["sample_rate"] ?? 32000;
        var channels = (int?)audio?["channel"] ?? 1;
        if (string.IsNullOrWhiteSpace(text) || text.Length > 10_000) return Results.Json(Failure(2013, "invalid params: text"), Plain);
        if (voice.Length == 0) return Results.Json(Failure(2013, "invalid params: voice_id"), Plain);
        if (format is not ("wav" or "mp3") || speed is < 0.5 or > 2) return Results.Json(Failure(2013, "invalid params: audio_setting"), Plain);
        // Each voice id has a pitch of its own, so two roles never share one voice.
        var pitch = 25 + SHA256.HashData(Encoding.UTF8.GetBytes(voice))[0] % 50;
        var (pcm, _) = await StandInMedia.SpeakAsync(text, StandInMedia.Voice((string?)body["language_boost"] == "English" ? "en" : null, text), (int)Math.Round(175 * speed), pitch, token);
        var bytes = await StandInMedia.EncodeAsync(pcm, format, sampleRate, channels, token);
        // When output_format asks for url, this stub sends null as the audio, where MiniMax's API
        // sends a link to the generated audio file.
        var output = (string?)body["output_format"] == "url" ? null : Convert.ToHexString(bytes).ToLowerInvariant();
        return Results.Json(new
        {
            data = new { audio = output, status = 2 },
            extra_info = new
            {
                audio_length = (long)Math.Round(pcm.Length / 2d / 22050 * 1000), audio_sample_rate = sampleRate, audio_size = bytes.Length,
                audio_format = format, audio_channel = channels, usage_characters = text.Length, word_count = text.Length
            },
            trace_id = Guid.NewGuid().ToString("N"),
            base_resp = Success
        }, Plain);
    }

    private async Task<IResult> TranscribeAsync(HttpRequest request, CancellationToken token)
    {
        var form = await request.ReadFormAsync(token);
        var file = form.Files["file"];
        if (file is null || file.Length == 0) return Results.Json(Failure(2013, "invalid params: file"), Plain);
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + Path.GetExtension(file.FileName));
        await using (var stream = File.Create(path)) await file.CopyToAsync(stream, token);
        var (duration, segments) = await StandInMedia.SegmentsAsync(path, token);
        var text = string.Concat(segments.Select((_, index) => $"片段{index + 1}"));
        if (form["response_format"].ToString() != "verbose_json")
            return Results.Json(new { text, base_resp = Success }, Plain);
        var words = form["timestamp_level"].ToString() == "word";
        // Speakers are told apart by pitch: a segment whose zero-crossing rate is within 20% of an earlier speaker's
        // is that speaker's, any other is a new speaker, numbered from 0 in order of first sound.
        var pitches = new List<double>(); var speakers = new List<int>();
        foreach (var segment in segments)
        {
            var log = await StandInMedia.RunAsync("ffmpeg", ["-nostdin", "-hide_banner", "-ss", segment.Start.ToString(CultureInfo.InvariantCulture), "-t",
                (segment.End - segment.Start).ToString(CultureInfo.InvariantCulture), "-i", path, "-map", "0:a:0", "-af", "astats", "-f", "null", "-"], token, stderr: true);
            var rate = double.Parse(Regex.Match(log, @"Zero crossings rate: ([0-9.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
            var speaker = pitches.FindIndex(known => Math.Abs(rate - known) <= .2 * known);
            if (speaker < 0) { speaker = pitches.Count; pitches.Add(rate); }
            speakers.Add(speaker);
        }
        return Results.Json(new
        {
            task = "transcribe", language = "chinese", duration = Math.Round(duration, 3), text,
            segments = segments.Select((segment, index) => new
            {
                id = index, start = segment.Start, end = segment.End, text = $"片段{index + 1}", speaker = speakers[index],
                words = words ? new[] { new { word = $"片段{index + 1}", start = segment.Start, end = segment.End } } : null
            }),
            base_resp = Success
        }, Plain);
    }

    private async Task<IResult> UploadAsync(HttpRequest request, CancellationToken token)
    {
        var form = await request.ReadFormAsync(token);
        var file = form.Files["file"];
        var purpose = form["purpose"].ToString();
        if (file is null || file.Length == 0 || purpose.Length == 0) return Results.Json(Failure(2013, "invalid params: file, purpose"), Plain);
        var id = Interlocked.Increment(ref nextFile);
        var path = Path.Combine(folder, id.ToString(CultureInfo.InvariantCulture) + Path.GetExtension(file.FileName));
        await using (var stream = File.Create(path)) await file.CopyToAsync(stream, token);
        uploads[id] = path;
        return Results.Json(new
        {
            file = new { file_id = id, bytes = file.Length, created_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), filename = file.FileName, purpose },
            base_resp = Success
        }, Plain);
    }

    private async Task<IResult> CloneAsync(HttpRequest request, CancellationToken token)
    {
        var body = await JsonNode.ParseAsync(request.Body, cancellationToken: token) ?? new JsonObject();
        var file = (long?)body["file_id"] ?? 0;
        var voice = (string?)body["voice_id"] ?? "";
        if (!uploads.TryGetValue(file, out var sample)) return Results.Json(Failure(2013, "invalid params: file_id not found"), Plain);
        // The voice id: 8 to 256 characters, a letter first, letters, digits, '-' and '_' after.
        if (!Regex.IsMatch(voice, "^[A-Za-z][A-Za-z0-9_-]{7,255}$")) return Results.Json(Failure(2013, "invalid params: voice_id"), Plain);
        if (clones.ContainsKey(voice)) return Results.Json(Failure(2039, "voice clone voice id duplicate"), Plain);
        var seconds = await StandInMedia.DurationAsync(sample, token);
        if (seconds is < 10 or > 300) return Results.Json(Failure(2013, $"invalid params: sample is {seconds:0.#} s, 10 s to 5 min are accepted"), Plain);
        var (_, segments) = await StandInMedia.SegmentsAsync(sample, token);
        if (segments.Count == 0) return Results.Json(Failure(2013, "invalid params: the sample holds no voice"), Plain);
        clones[voice] = file;
        return Results.Json(new { input_sensitive = false, input_sensitive_type = 0, base_resp = Success }, Plain);
    }

    private async Task<IResult> VoicesAsync(HttpRequest request, CancellationToken token)
    {
        var body = await JsonNode.ParseAsync(request.Body, cancellationToken: token) ?? new JsonObject();
        var type = (string?)body["voice_type"] ?? "all";
        // Each cloned voice is dated with the current day, not the day it was cloned.
        var cloned = clones.Keys.Order(StringComparer.Ordinal).Select(id => new { voice_id = id, description = Array.Empty<string>(), created_time = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) });
        // Only cloned voices are listed. For voice_type all, MiniMax's API also returns its system
        // voices.
        return Results.Json(new { voice_cloning = type is "voice_cloning" or "all" ? cloned.ToArray() : [], base_resp = Success }, Plain);
    }
}
