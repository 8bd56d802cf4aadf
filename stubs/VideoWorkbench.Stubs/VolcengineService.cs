// Stands in for Volcengine: Ark chat completions and image generation, Doubao speech synthesis (the
// SSE stream) and recording recognition (submit, query), and AI music (GenBGMForTime, QuerySong).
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
/// Answers are worked out from each request: speech is espeak-ng reading the text, with each word's
/// real place in the audio; recognition splits the fetched audio at ffmpeg's silences (the words
/// themselves can't be recognized here, so each segment's text is "片段N"); transition narration
/// recalls a line heard before each window; the highlight plan takes the shot table's shots with
/// evidence up to the target; the mix enhancement's editorial analysis orders, quotes, scores and
/// titles the shots from their own lines and frames them by their pictures' content (asked for English, the
/// bridges and publish texts take the lines' English words or the episode numbers); music is an
/// ffmpeg tone piece of the requested length chosen from the prompt; images are the request's
/// picture put through ffmpeg at the requested size. MediaKit has its own stand-in, MediaKitService.cs.
/// </summary>
public sealed class VolcengineService : IAsyncDisposable
{
    /// <summary>The host the music answers name for their files (the program accepts only these).</summary>
    public const string MusicFileHost = "v1-default.douyinvod.com";
    /// <summary>The host the image answers name for their files.</summary>
    public const string ImageFileHost = "ark-images.volces.test";

    private readonly string folder = Directory.CreateTempSubdirectory("standin-volcengine-").FullName;
    private readonly ConcurrentDictionary<string, Task<JsonObject>> recognitions = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Task<(string File, double Seconds)>> songs = new(StringComparer.Ordinal);
    private StandIn host = null!;
    /// <summary>Member names as written (the program reads PascalCase and snake_case names).</summary>
    internal static readonly JsonSerializerOptions Plain = new();

    /// <summary>Media the service is given by address (what the relay would serve).</summary>
    public PublishedMedia Media { get; } = new();
    public Uri Address => host.Address;
    /// <summary>VIDEOWORKBENCH_VOLC_ARK_BASE and VIDEOWORKBENCH_VOLC_SPEECH_BASE point here.</summary>
    public string ApiBase => Address + "api/v3";
    /// <summary>Every request the stand-in received, as "METHOD path".</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    public static async Task<VolcengineService> StartAsync()
    {
        var service = new VolcengineService();
        service.host = await StandIn.StartAsync(app =>
        {
            app.Use(async (context, next) => { service.Requests.Enqueue(context.Request.Method + " " + context.Request.Path + context.Request.QueryString); await next(); });
            app.MapPost("/api/v3/chat/completions", (Func<HttpRequest, Task<IResult>>)service.ChatAsync);
            app.MapPost("/api/v3/images/generations", service.ImageAsync);
            app.MapGet("/images/{name}", (string name) => service.File(name, "image/png"));
            app.MapPost("/api/v3/tts/unidirectional/sse", (RequestDelegate)SynthesizeAsync);
            app.MapPost("/api/v3/auc/bigmodel/submit", service.SubmitRecognitionAsync);
            app.MapPost("/api/v3/auc/bigmodel/query", service.QueryRecognitionAsync);
            app.MapPost("/", service.MusicAsync);
            app.MapGet("/music/{name}", (string name) => service.File(name, "audio/mpeg"));
        });
        return service;
    }

    public async ValueTask DisposeAsync()
    {
        await host.DisposeAsync();
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    private IResult File(string name, string type)
    {
        var path = Path.Combine(folder, Path.GetFileName(name));
        return System.IO.File.Exists(path) ? Results.File(path, type) : Results.NotFound();
    }

    // Ark chat: the answer is a JSON object worked out from the request (the program asks for
    // json_object replies), told by the fields the prompt asks for: transition narration's bridges,
    // the mix enhancement's editorial analysis, the highlight plan; else how many pictures came with
    // it and the prompt's own lines.
    private async Task<IResult> ChatAsync(HttpRequest request)
    {
        if (!request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal))
            return Results.Json(new { error = new { code = "AuthenticationError", message = "missing bearer key" } }, Plain, statusCode: 401);
        var body = await JsonNode.ParseAsync(request.Body) ?? new JsonObject();
        var texts = new List<string>(); var pictures = new List<string>();
        foreach (var message in body["messages"]?.AsArray() ?? [])
        {
            var content = message?["content"];
            if (content is JsonValue value) texts.Add(value.GetValue<string>());
            else foreach (var part in content?.AsArray() ?? [])
                if ((string?)part?["type"] == "text") texts.Add((string?)part?["text"] ?? "");
                else if ((string?)part?["type"] == "image_url") pictures.Add((string?)part?["image_url"]?["url"] ?? "");
        }
        var prompt = string.Join('\n', texts);
        var lines = prompt.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var material = lines.FirstOrDefault(line => line.StartsWith("资料=", StringComparison.Ordinal)) is { } found
            ? JsonNode.Parse(found[3..], new JsonNodeOptions { PropertyNameCaseInsensitive = true }) : null;
        // English is asked for by 输出语言=en (narration) or the instruction 成片输出语言必须为English.
        var english = prompt.Contains("输出语言=en", StringComparison.Ordinal) || prompt.Contains("输出语言必须为English", StringComparison.Ordinal);
        var answer = Bridges(material, english) ?? await EditorialAsync(prompt, material, pictures, english) ?? Highlights(prompt)
            ?? new JsonObject { ["images"] = pictures.Count, ["lines"] = lines.Length, ["first_line"] = lines.FirstOrDefault() ?? "" }.ToJsonString();
        return Results.Json(new
        {
            id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
            model = (string?)body["model"] ?? "",
            choices = new[] { new { index = 0, finish_reason = "stop", message = new { role = "assistant", content = answer } } },
            usage = new { prompt_tokens = prompt.Length, completion_tokens = answer.Length, total_tokens = prompt.Length + answer.Length }
        }, Plain);
    }

    /// <summary>
    /// Transition narration (资料 with windows and the plan): each window gets a bridge that recalls the last line of
    /// the latest planned shot with dialogue that starts before it, as its CJK characters within 80% of the window's
    /// unit limit, citing that shot. In English it is "Earlier," and that line's words (or, for a line without
    /// English, "in episode N"), as many as fit 80% of the word limit and the character limit. Null when the
    /// material holds no windows.
    /// </summary>
    private static string? Bridges(JsonNode? data, bool english)
    {
        if (data?["windows"] is not JsonArray windows) return null;
        var plan = data["plan"]?.AsArray() ?? [];
        var items = new JsonArray();
        foreach (var window in windows)
        {
            var start = (double?)window?["start"] ?? 0;
            var shot = plan.LastOrDefault(entry => (double?)entry?["transitionStart"] < start && entry?["dialogue"]?.AsArray().Count > 0);
            var line = (string?)shot?["dialogue"]?.AsArray().Last()?["text"] ?? "";
            var heard = string.Concat(line.Where(Han));
            var (units, characters) = ((int)((int?)window?["maximumUnits"] * .8 ?? 0), (int?)window?["maximumTotalCharacters"] ?? 0);
            var room = Math.Min(units - 2, characters - 3);
            var words = line.Any(char.IsAsciiLetter) ? Regex.Matches(line, @"[A-Za-z0-9]+(?:'[A-Za-z]+)*").Select(match => match.Value) : ["in", "episode", $"{shot?["source"]}"];
            var told = "Earlier,";
            foreach (var word in words.Take(units - 1)) if (told.Length + word.Length + 2 <= characters) told += " " + word; else break;
            items.Add(new JsonObject
            {
                ["id"] = (string?)window?["id"] ?? "",
                ["text"] = english ? (shot is null || units < 2 || told.Length + 1 > characters ? "" : told + ".")
                    : heard.Length > 0 && room > 0 ? "此前" + heard[..Math.Min(room, heard.Length)] + "。" : "",
                ["evidenceShotIds"] = shot is null ? new JsonArray() : new JsonArray((string?)shot["id"]),
            });
        }
        return new JsonObject { ["bridges"] = items }.ToJsonString();
    }

    private static bool Han(char character) => character is >= '\u3400' and <= '\u9fff';

    /// <summary>
    /// Mix enhancement editorial analysis (资料 with the shots, order and titles asked for), within the prompt's
    /// switches (开关): the order by episode and start; each shot's longest line as its quote, a hook score by its
    /// share of the most dialogue any shot has (conflict for an exclamation, suspense for a question), and for a
    /// sampled shot its framing from its two pictures; the longest lines that fit the prompt's limit as titles, the
    /// lines in that order as the description (cut to its limit), the episodes as tags. In English only lines without
    /// Han characters are used (a shot without one stands as "Episode N at S s"), joined by spaces, and the tags are
    /// "Episode N"; quotes stay verbatim. Null for other material.
    /// </summary>
    private async Task<string?> EditorialAsync(string prompt, JsonNode? data, List<string> pictures, bool english)
    {
        if (data?["shots"] is not JsonArray shots || !prompt.Contains("titles", StringComparison.Ordinal)) return null;
        var switches = JsonNode.Parse(Regex.Match(prompt, "开关=(.*)").Groups[1].Value, new JsonNodeOptions { PropertyNameCaseInsensitive = true });
        bool On(string name) => (bool?)switches?[name] == true;
        static string[] Heard(JsonNode? shot) => (shot?["dialogue"]?.AsArray() ?? []).Select(cue => ((string?)cue?["text"] ?? "").Trim()).Where(text => text.Length > 0).ToArray();
        var most = shots.Max(shot => Heard(shot).Sum(text => text.Length));
        var ordered = On("Coherence") ? shots.OrderBy(shot => (int?)shot?["source"]).ThenBy(shot => (double?)shot?["start"]).ToArray() : shots.ToArray();
        // Two pictures for each sampled shot, in the order the prompt lists them (the two-frame framing form).
        var sampled = Regex.Match(prompt, @"按(S\d+(?:,S\d+)*)顺序").Groups[1].Value.Split(',');
        var advice = new JsonArray();
        foreach (var shot in shots)
        {
            var id = (string?)shot?["shot"] ?? "";
            var heard = Heard(shot); var said = string.Join("", heard);
            var quote = heard.MaxBy(text => text.Length) ?? "";
            var index = Array.IndexOf(sampled, id);
            var framing = On("SafeFraming") && index >= 0 && pictures.Count >= 2 * index + 2 ? await FramingAsync(pictures[2 * index], pictures[2 * index + 1]) : null;
            advice.Add(new JsonObject
            {
                ["shot"] = id,
                ["summary"] = said.Length > 0 ? said : $"第{shot?["source"]}集 {shot?["start"]}–{shot?["end"]}秒",
                ["hookScore"] = On("HookVariants") && most > 0 ? Math.Round(100d * said.Length / most) : 0,
                ["hookKind"] = !On("HookVariants") ? "context" : said.IndexOfAny(['!', '！']) >= 0 ? "conflict" : said.IndexOfAny(['?', '？']) >= 0 ? "suspense" : "context",
                ["quote"] = On("KeyDialogue") ? quote : "",
                ["confidence"] = framing?.Confidence ?? 0,
                ["protectedBox"] = framing is null ? null : new JsonArray(framing.Value.Box.Select(value => (JsonNode?)value).ToArray()),
                ["captionZone"] = framing?.Zone ?? "bottom",
            });
        }
        var lines = ordered.SelectMany(shot => !english ? Heard(shot)
            : Heard(shot).Where(text => !text.Any(Han)).DefaultIfEmpty($"Episode {shot?["source"]} at {shot?["start"]} s")).Distinct().ToArray();
        int Limit(string pattern) => int.Parse(Regex.Match(prompt, pattern + @"(\d+)").Groups[1].Value, CultureInfo.InvariantCulture);
        var description = On("PublishKit") ? string.Join(english ? " " : "", lines) : "";
        static JsonArray Strings(IEnumerable<string> values) => new(values.Select(value => (JsonNode?)value).ToArray());
        return new JsonObject
        {
            ["order"] = Strings(ordered.Select(shot => (string?)shot?["shot"] ?? "")),
            ["shots"] = advice,
            ["issues"] = new JsonArray(),
            ["titles"] = Strings(On("PublishKit") ? lines.Where(line => line.Length <= Limit("每个不超过")).OrderByDescending(line => line.Length).Take(3) : []),
            ["description"] = description[..Math.Min(Limit("description（不超过"), description.Length)],
            ["tags"] = Strings(On("PublishKit") ? ordered.Select(shot => english ? $"Episode {shot?["source"]}" : $"第{shot?["source"]}集").Distinct().Take(5) : []),
        }.ToJsonString();
    }

    /// <summary>
    /// A shot's framing from its two pictures: the union of their content areas (ffmpeg's cropdetect, as parts of
    /// the picture) as the protected box, the two areas' overlap over their union as the confidence, and the caption
    /// on the side with more room. Null when a picture shows no content.
    /// </summary>
    private async Task<(double[] Box, double Confidence, string Zone)?> FramingAsync(string first, string second)
    {
        var boxes = new List<double[]>();
        foreach (var picture in new[] { first, second })
        {
            var file = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".jpg");
            await System.IO.File.WriteAllBytesAsync(file, Convert.FromBase64String(picture[(picture.IndexOf(',') + 1)..]));
            var log = await StandInMedia.RunAsync("ffmpeg", ["-hide_banner", "-nostdin", "-i", file, "-vf", "cropdetect=round=2:skip=0", "-f", "null", "-"], CancellationToken.None, true);
            var size = Regex.Match(log, @"Video: .*?, (\d+)x(\d+)");
            var crop = Regex.Match(log, @"crop=(\d+):(\d+):(\d+):(\d+)");
            if (!size.Success || !crop.Success) return null;
            double Part(Match match, int group) => double.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture);
            double width = Part(size, 1), height = Part(size, 2);
            boxes.Add([Part(crop, 3) / width, Part(crop, 4) / height, (Part(crop, 3) + Part(crop, 1)) / width, (Part(crop, 4) + Part(crop, 2)) / height]);
        }
        static double Area(double left, double top, double right, double bottom) => Math.Max(0, right - left) * Math.Max(0, bottom - top);
        var (a, b) = (boxes[0], boxes[1]);
        var overlap = Area(Math.Max(a[0], b[0]), Math.Max(a[1], b[1]), Math.Min(a[2], b[2]), Math.Min(a[3], b[3]));
        var union = Area(a[0], a[1], a[2], a[3]) + Area(b[0], b[1], b[2], b[3]) - overlap;
        double[] box = [Math.Min(a[0], b[0]), Math.Min(a[1], b[1]), Math.Max(a[2], b[2]), Math.Max(a[3], b[3])];
        return (box.Select(value => Math.Round(value, 4)).ToArray(), union > 0 ? Math.Round(overlap / union, 3) : 0, box[1] > 1 - box[3] ? "top" : "bottom");
    }

    /// <summary>
    /// Highlight plan (片段表 with recommendedShotIds asked for): the table's shots with a picture or dialogue, in
    /// table order (within the first one's episode when the prompt keeps to one), until their durations reach the
    /// target; the summary counts them and names the first line heard, a warning tells a shortfall. Null when the
    /// prompt holds no shot table.
    /// </summary>
    private static string? Highlights(string prompt)
    {
        var at = prompt.LastIndexOf("片段表=", StringComparison.Ordinal);
        if (at < 0 || !prompt.Contains("recommendedShotIds", StringComparison.Ordinal)) return null;
        var end = prompt.IndexOf('\n', at);
        var rows = JsonNode.Parse(prompt[(at + 4)..(end < 0 ? prompt.Length : end)])?.AsArray() ?? [];
        var target = double.Parse(Regex.Match(prompt, @"目标约=([\d.]+)秒").Groups[1].Value, CultureInfo.InvariantCulture);
        var oneSource = prompt.Contains("只从同一Source编号", StringComparison.Ordinal);
        var chosen = new List<JsonNode>(); var seconds = 0d;
        foreach (var row in rows)
            if (row is not null && seconds < target && chosen.Count < 24 && (row["FrameIndex"] is not null || row["Dialogue"]?.AsArray().Count > 0)
                && (!oneSource || chosen.Count == 0 || (int?)row["SourceNumber"] == (int?)chosen[0]["SourceNumber"]))
            { chosen.Add(row); seconds += (double?)row["Duration"] ?? 0; }
        var heard = chosen.SelectMany(row => row["Dialogue"]?.AsArray() ?? []).Select(cue => (string?)cue?["Text"]).FirstOrDefault();
        return new JsonObject
        {
            ["summary"] = $"按片段表顺序选取{chosen.Count}段，共{seconds:0.##}秒，" + (heard is null ? "没有对白，只依据抽样图片。" : $"从“{heard}”开始。"),
            ["recommendedShotIds"] = new JsonArray(chosen.Select(row => (JsonNode?)(string?)row["ShotId"]).ToArray()),
            ["warnings"] = seconds < target ? new JsonArray((JsonNode?)$"有依据的片段共{seconds:0.##}秒，不足目标{target:0.##}秒。") : new JsonArray(),
        }.ToJsonString();
    }

    // Ark image generation: the first input picture scaled to the requested size by ffmpeg.
    private async Task<IResult> ImageAsync(HttpRequest request, CancellationToken token)
    {
        var body = await JsonNode.ParseAsync(request.Body, cancellationToken: token) ?? new JsonObject();
        var image = (string?)body["image"]?.AsArray().FirstOrDefault() ?? "";
        var size = Regex.Match((string?)body["size"] ?? "", @"^(\d+)x(\d+)$");
        var comma = image.IndexOf(',');
        if (!image.StartsWith("data:image/", StringComparison.Ordinal) || comma < 0 || !size.Success)
            return Results.Json(new { error = new { code = "InvalidParameter", message = "image and size are required" } }, Plain, statusCode: 400);
        var id = Guid.NewGuid().ToString("N");
        var input = Path.Combine(folder, id + ".input");
        await System.IO.File.WriteAllBytesAsync(input, Convert.FromBase64String(image[(comma + 1)..]), token);
        await StandInMedia.RunAsync("ffmpeg", ["-v", "error", "-nostdin", "-y", "-i", input, "-vf",
            $"scale={size.Groups[1].Value}:{size.Groups[2].Value},eq=saturation=1.4", "-frames:v", "1", Path.Combine(folder, id + ".png")], token);
        return Results.Json(new
        {
            model = (string?)body["model"] ?? "",
            created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            data = new[] { new { url = $"https://{ImageFileHost}/images/{id}.png", size = size.Value } },
            usage = new { generated_images = 1, output_tokens = 0, total_tokens = 0 }
        }, Plain);
    }

    // Speech synthesis: espeak-ng reads req_params.text; the audio goes out in base64 chunks, the
    // words with their times in a sentence event, and a last event with code 20000000.
    private static async Task SynthesizeAsync(HttpContext context)
    {
        var token = context.RequestAborted;
        if (!Authorized(context.Request)) { await MissingKeyAsync(context.Response); return; }
        var body = await JsonNode.ParseAsync(context.Request.Body, cancellationToken: token) ?? new JsonObject();
        var parameters = body["req_params"];
        var text = (string?)parameters?["text"] ?? "";
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace((string?)parameters?["speaker"]))
        {
            context.Response.StatusCode = 400;
            await context.Response.WriteAsJsonAsync(new { code = 40402003, message = "text and speaker are required" }, Plain, token);
            return;
        }
        var audioParameters = parameters!["audio_params"];
        var rate = (int?)audioParameters?["speech_rate"] ?? 0;
        var sampleRate = (int?)audioParameters?["sample_rate"] ?? 24000;
        var format = (string?)audioParameters?["format"] == "wav" ? "wav" : "mp3";
        var additions = (string?)parameters["additions"] is { Length: > 0 } raw ? JsonNode.Parse(raw) : null;
        var voice = StandInMedia.Voice((string?)additions?["language"], text);
        var (pcm, words) = await StandInMedia.SpeakAsync(text, voice, (int)Math.Round(175 * (1 + rate / 100d)), 50, token);
        var audio = await StandInMedia.EncodeAsync(pcm, format, sampleRate, 1, token);
        context.Response.ContentType = "text/event-stream";
        context.Response.Headers["X-Tt-Logid"] = Guid.NewGuid().ToString("N");
        async Task EventAsync(object value)
        {
            await context.Response.WriteAsync("event: message\ndata: " + JsonSerializer.Serialize(value) + "\n\n", token);
            await context.Response.Body.FlushAsync(token);
        }
        for (var offset = 0; offset < audio.Length; offset += 32_768)
            await EventAsync(new { code = 0, message = "", data = Convert.ToBase64String(audio, offset, Math.Min(32_768, audio.Length - offset)) });
        await EventAsync(new { code = 0, message = "", data = (string?)null, sentence = new { text, words = words.Select(word => new { word = word.Text, startTime = word.Start, endTime = word.End }) } });
        await EventAsync(new { code = 20_000_000, message = "OK", data = (string?)null, usage = new { text_words = text.EnumerateRunes().Count() } });
    }

    // Recognition submit: the audio at audio.url is fetched and split at its silences; the task
    // is the request id the client sent.
    private async Task<IResult> SubmitRecognitionAsync(HttpRequest request, HttpResponse response, CancellationToken token)
    {
        if (!Authorized(request)) return Reply(response, "45000001", "missing key", new { }, 401);
        var id = request.Headers["X-Api-Request-Id"].ToString();
        var body = await JsonNode.ParseAsync(request.Body, cancellationToken: token) ?? new JsonObject();
        var url = (string?)body["audio"]?["url"] ?? "";
        if (!Guid.TryParse(id, out _) || url.Length == 0) return Reply(response, "45000001", "request id and audio url are required", new { }, 400);
        var work = Directory.CreateDirectory(Path.Combine(folder, "asr-" + id)).FullName;
        _ = recognitions.GetOrAdd(id, _ => RecognizeAsync(url, work));
        return Reply(response, "20000000", "OK", new { });
    }

    private async Task<JsonObject> RecognizeAsync(string url, string work)
    {
        var audio = await Media.FetchAsync(url, work, CancellationToken.None);
        var (duration, segments) = await StandInMedia.SegmentsAsync(audio, CancellationToken.None);
        var utterances = new JsonArray();
        for (var index = 0; index < segments.Count; index++)
            utterances.Add(new JsonObject
            {
                ["text"] = $"片段{index + 1}",
                ["start_time"] = (long)Math.Round(segments[index].Start * 1000),
                ["end_time"] = (long)Math.Round(segments[index].End * 1000)
            });
        return new JsonObject
        {
            ["audio_info"] = new JsonObject { ["duration"] = (long)Math.Round(duration * 1000) },
            ["result"] = new JsonObject
            {
                ["text"] = string.Join("", segments.Select((_, index) => $"片段{index + 1}")),
                ["utterances"] = utterances
            }
        };
    }

    // Recognition query: 20000000 with the segments, or 20000003 when the audio held no sound.
    private async Task<IResult> QueryRecognitionAsync(HttpRequest request, HttpResponse response, CancellationToken token)
    {
        if (!Authorized(request)) return Reply(response, "45000001", "missing key", new { }, 401);
        var id = request.Headers["X-Api-Request-Id"].ToString();
        if (!recognitions.TryGetValue(id, out var work)) return Reply(response, "45000001", "task not found", new { }, 404);
        JsonObject result;
        try { result = await work.WaitAsync(token); }
        catch (Exception error) when (error is not OperationCanceledException) { return Reply(response, "45000151", "audio could not be read: " + error.Message, new { }); }
        var none = result["result"]!["utterances"]!.AsArray().Count == 0;
        return none ? Reply(response, "20000003", "no valid speech", new { }) : Reply(response, "20000000", "OK", result);
    }

    private static IResult Reply(HttpResponse response, string code, string message, object body, int status = 200)
    {
        response.Headers["X-Api-Status-Code"] = code;
        response.Headers["X-Api-Message"] = message;
        response.Headers["X-Tt-Logid"] = Guid.NewGuid().ToString("N");
        return Results.Json(body, Plain, statusCode: status);
    }

    private static bool Authorized(HttpRequest request)
        => request.Headers["X-Api-Key"].ToString().Length > 0
           || request.Headers["X-Api-App-Key"].ToString().Length > 0 && request.Headers["X-Api-Access-Key"].ToString().Length > 0
           || request.Headers["X-Api-App-Id"].ToString().Length > 0 && request.Headers["X-Api-Access-Key"].ToString().Length > 0;

    private static Task MissingKeyAsync(HttpResponse response)
    {
        response.StatusCode = 401;
        return response.WriteAsJsonAsync(new { code = 45000001, message = "missing key" }, Plain);
    }

    // AI music, the OpenAPI form: ?Action=GenBGMForTime|QuerySong&Version=2024-08-12, signed with
    // HMAC-SHA256 (the signature's shape is checked, not its value: no secret is known here).
    private async Task<IResult> MusicAsync(HttpRequest request, CancellationToken token)
    {
        var action = request.Query["Action"].ToString();
        var version = request.Query["Version"].ToString();
        var requestId = DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + Guid.NewGuid().ToString("N")[..12];
        object Metadata(object? error = null) => new { RequestId = requestId, Action = action, Version = version, Service = "imagination", Region = "cn-beijing", Error = error };
        var authorization = request.Headers.Authorization.ToString();
        if (!Regex.IsMatch(authorization, @"^HMAC-SHA256 Credential=[^/\s]+/\d{8}/cn-beijing/imagination/request, SignedHeaders=[a-z0-9;-]+, Signature=[0-9a-f]{64}$")
            || request.Headers["X-Date"].ToString().Length != 16)
            return Results.Json(new { ResponseMetadata = Metadata(new { Code = "InvalidAuthorization", Message = "signature missing or malformed" }) }, Plain, statusCode: 401);
        using var reader = new StreamReader(request.Body, Encoding.UTF8);
        var text = await reader.ReadToEndAsync(token);
        if (!string.Equals(request.Headers["X-Content-Sha256"].ToString(), Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))), StringComparison.OrdinalIgnoreCase))
            return Results.Json(new { ResponseMetadata = Metadata(new { Code = "InvalidContentSha256", Message = "body hash differs" }) }, Plain, statusCode: 400);
        var body = JsonNode.Parse(text) ?? new JsonObject();
        if (action == "GenBGMForTime")
        {
            var seconds = (int?)body["GenerateTime"] ?? 0;
            var prompt = (string?)body["Prompt"] ?? "";
            if (seconds is < 1 or > 120 || prompt.Length == 0)
                return Results.Json(new { ResponseMetadata = Metadata(), Code = 50000001, Message = "GenerateTime and Prompt are required" }, Plain);
            var task = Guid.NewGuid().ToString("N");
            songs[task] = ComposeAsync(task, prompt, seconds);
            return Results.Json(new { ResponseMetadata = Metadata(), Code = 0, Message = "Success", Result = new { TaskID = task } }, Plain);
        }
        if (action == "QuerySong")
        {
            var task = (string?)body["TaskID"] ?? "";
            if (!songs.TryGetValue(task, out var song))
                return Results.Json(new { ResponseMetadata = Metadata(), Code = 50000002, Message = "task not found" }, Plain);
            // A piece that is nearly done is waited for a moment, so a short piece is answered at once.
            await Task.WhenAny(song, Task.Delay(3000, token));
            if (!song.IsCompleted)
                return Results.Json(new { ResponseMetadata = Metadata(), Code = 0, Message = "Success", Result = new { TaskID = task, Status = 1, Progress = 50 } }, Plain);
            if (song.IsFaulted)
                return Results.Json(new { ResponseMetadata = Metadata(), Code = 0, Message = "Success", Result = new { TaskID = task, Status = 3, FailureReason = new { Code = 1, Msg = song.Exception!.InnerException!.Message } } }, Plain);
            var (file, length) = song.Result;
            return Results.Json(new
            {
                ResponseMetadata = Metadata(), Code = 0, Message = "Success",
                Result = new { TaskID = task, Status = 2, Progress = 100, SongDetail = new { AudioUrl = $"https://{MusicFileHost}/music/{file}", Duration = length } }
            }, Plain);
        }
        return Results.Json(new { ResponseMetadata = Metadata(new { Code = "InvalidActionOrVersion", Message = "unknown action" }) }, Plain, statusCode: 404);
    }

    /// <summary>
    /// A tone piece of the asked length: three notes of the pentatonic scale picked from the
    /// prompt's bytes, each fading in and out over two-second bars.
    /// </summary>
    private async Task<(string File, double Seconds)> ComposeAsync(string task, string prompt, int seconds)
    {
        var notes = new[] { 261.63, 293.66, 329.63, 392.0, 440.0, 523.25, 587.33, 659.25 };
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(prompt));
        var chosen = digest.Take(3).Select(value => notes[value % notes.Length]).ToArray();
        var expression = string.Join("+", chosen.Select((frequency, index) =>
            string.Create(CultureInfo.InvariantCulture, $"0.2*sin(2*PI*{frequency}*t)*(0.5+0.5*sin(PI*(t+{index * 0.66:0.##})/2))")));
        var name = task + ".mp3";
        var path = Path.Combine(folder, name);
        await StandInMedia.RunAsync("ffmpeg", ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i",
            $"aevalsrc={expression}:s=44100:d={seconds}", "-ac", "2", "-c:a", "libmp3lame", "-b:a", "128k", path], CancellationToken.None);
        return (name, Math.Round(await StandInMedia.DurationAsync(path, CancellationToken.None), 3));
    }
}
