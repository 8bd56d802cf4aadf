// Stands in for 典名, the model aggregator behind TornerexClient and the keyframe image service: chat completions
// (answers built from the JSON example each prompt gives and the ids its material offers), speech from espeak-ng,
// video and image generation made with ffmpeg, the generation tasks and their downloads, and the model list.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace VideoWorkbench.Stubs;

/// <summary>
/// No model runs behind any route: Narrative or Answer assemble chat replies from the prompt text,
/// speech comes from espeak-ng, and videos and images are ffmpeg test patterns or re-encodings of
/// the inputs. Their content therefore shows only that a request was shaped correctly, not what a
/// generating service would return. Video tasks are held in an in-memory dictionary, so they are
/// gone when the process stops.
/// </summary>
public static class TornerexService
{
    /// <summary>The path below the stand-in's address that VIDEOWORKBENCH_TORNEREX_BASE points at.</summary>
    public const string ApiPath = "api/v1/";

    /// <summary>Starts the service; the model list holds the given ids and every model asked for since.</summary>
    public static Task<StandIn> StartAsync(params string[] models)
    {
        var files = Directory.CreateTempSubdirectory("tornerex-").FullName;
        var tasks = new ConcurrentDictionary<string, Task<string>>();
        var seen = new ConcurrentDictionary<string, bool>(models.Select(model => KeyValuePair.Create(model, true)));
        return StandIn.StartAsync(app =>
        {
            app.MapPost("/api/v1/chat/completions", async (HttpContext context) =>
            {
                if (Refused(context) is { } refused) return refused;
                using var body = await JsonDocument.ParseAsync(context.Request.Body);
                var model = Text(body.RootElement, "model");
                if (model.Length == 0 || !body.RootElement.TryGetProperty("messages", out var messages) || messages.ValueKind != JsonValueKind.Array)
                    return Error(400, "invalid_request_error", "model and messages are required");
                seen[model] = true;
                var prompt = new StringBuilder();
                var images = new List<string>();
                foreach (var message in messages.EnumerateArray())
                {
                    if (!message.TryGetProperty("content", out var content)) continue;
                    if (content.ValueKind == JsonValueKind.String) { prompt.Append(content.GetString()).Append('\n'); continue; }
                    if (content.ValueKind != JsonValueKind.Array) continue;
                    foreach (var part in content.EnumerateArray())
                        if (Text(part, "type") == "text") prompt.Append(Text(part, "text")).Append('\n');
                        else if (part.TryGetProperty("image_url", out var image)) images.Add(image.ValueKind == JsonValueKind.String ? image.GetString()! : Text(image, "url"));
                }
                var descriptions = new List<Picture>();
                foreach (var image in images) descriptions.Add(await DescribeAsync(image, files, context.RequestAborted));
                var answer = Narrative.Build(prompt.ToString().TrimEnd()) ?? Answer.Build(prompt.ToString().TrimEnd(), descriptions);
                // The usage figures count the characters of the joined prompt and the answer. A
                // real model service counts tokens from its tokenizer, so these numbers are larger
                // for English text and say nothing about billing.
                return Results.Json(new
                {
                    id = "chatcmpl-" + Guid.NewGuid().ToString("N"), @object = "chat.completion", created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), model,
                    choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } },
                    usage = new { prompt_tokens = prompt.Length, completion_tokens = answer.Length, total_tokens = prompt.Length + answer.Length }
                });
            });
            app.MapPost("/api/v1/audio/speech", async (HttpContext context) =>
            {
                if (Refused(context) is { } refused) return refused;
                using var body = await JsonDocument.ParseAsync(context.Request.Body);
                var root = body.RootElement;
                var text = Text(root, "text");
                if (text.Length == 0) return Error(400, "invalid_request_error", "text is required");
                seen[Text(root, "model")] = true;
                var speed = root.TryGetProperty("voice_setting", out var voice) && voice.TryGetProperty("speed", out var value) && value.TryGetDouble(out var number) ? number : 1;
                var rate = root.TryGetProperty("audio_setting", out var audio) && audio.TryGetProperty("sample_rate", out var sampleRate) && sampleRate.TryGetInt32(out var hertz) ? hertz : 32000;
                var channels = audio.ValueKind == JsonValueKind.Object && audio.TryGetProperty("channel", out var channel) && channel.TryGetInt32(out var count) ? count : 1;
                var folder = Directory.CreateTempSubdirectory("speech-").FullName;
                try
                {
                    var script = Path.Combine(folder, "text.txt");
                    await File.WriteAllTextAsync(script, text);
                    var spoken = Path.Combine(folder, "spoken.wav");
                    // Mandarin for text with Chinese characters, English otherwise; 175 words a minute is espeak-ng's own pace.
                    var language = Regex.IsMatch(text, @"\p{IsCJKUnifiedIdeographs}") ? "cmn" : "en";
                    await RunAsync("espeak-ng", ["-v", language, "-s", ((int)Math.Clamp(175 * speed, 80, 450)).ToString(CultureInfo.InvariantCulture), "-f", script, "-w", spoken], context.RequestAborted);
                    var output = Path.Combine(folder, "speech.wav");
                    await RunAsync("ffmpeg", ["-v", "error", "-nostdin", "-y", "-i", spoken, "-ar", rate.ToString(CultureInfo.InvariantCulture), "-ac", channels.ToString(CultureInfo.InvariantCulture), "-c:a", "pcm_s16le", output], context.RequestAborted);
                    var bytes = await File.ReadAllBytesAsync(output);
                    var milliseconds = (long)((bytes.Length - 44) * 1000.0 / (rate * channels * 2));
                    return Results.Json(new
                    {
                        data = new { audio = Convert.ToHexString(bytes).ToLowerInvariant(), status = 2 },
                        extra_info = new { audio_length = milliseconds, audio_sample_rate = rate, audio_size = bytes.Length, audio_format = "wav", audio_channel = channels, usage_characters = text.Length },
                        trace_id = Guid.NewGuid().ToString("N"), base_resp = new { status_code = 0, status_msg = "success" }
                    });
                }
                finally { Directory.Delete(folder, true); }
            });
            app.MapPost("/api/v1/video/generation", async (HttpContext context) =>
            {
                if (Refused(context) is { } refused) return refused;
                var body = JsonNode.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync()) as JsonObject;
                if (body is null || Value(body, "model") is not { Length: > 0 } model) return Error(400, "invalid_request_error", "model is required");
                seen[model] = true;
                var id = "task-" + Guid.NewGuid().ToString("N");
                var output = Path.Combine(files, id + ".mp4");
                var address = $"{context.Request.Scheme}://{context.Request.Host}/{ApiPath}files/{id}.mp4";
                tasks[id] = Task.Run(async () => { await MakeVideoAsync(body, output, files); return address; });
                return Results.Json(new { code = 0, message = "success", data = new { task_id = id, status = "queued" } });
            });
            app.MapGet("/api/v1/video/generation/{id}", async (string id, HttpContext context) =>
            {
                if (Refused(context) is { } refused) return refused;
                if (!tasks.TryGetValue(id, out var task)) return Error(404, "not_found", "task not found");
                // The status answer waits a little for a running task, like a long poll.
                await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(30), context.RequestAborted));
                if (!task.IsCompleted) return Results.Json(new { data = new { task_id = id, status = "running" } });
                if (!task.IsCompletedSuccessfully)
                    return Results.Json(new { data = new { task_id = id, status = "failed", fail_reason = task.Exception?.GetBaseException().Message ?? "cancelled" } });
                return Results.Json(new { data = new { task_id = id, status = "succeeded", urls = new[] { task.Result } } });
            });
            app.MapPost("/api/v1/image/generation", async (HttpContext context) =>
            {
                if (Refused(context) is { } refused) return refused;
                var body = JsonNode.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync()) as JsonObject;
                if (body is null || Value(body, "model") is not { Length: > 0 } model || Value(body, "prompt") is not { Length: > 0 } prompt)
                    return Error(400, "invalid_request_error", "model and prompt are required");
                seen[model] = true;
                var id = "image-" + Guid.NewGuid().ToString("N");
                var inputs = body["image"] switch { JsonArray array => array.Select(item => item?.GetValue<string>() ?? "").ToList(), JsonValue single => new List<string> { single.GetValue<string>() }, _ => new List<string>() };
                var picture = inputs.Count > 0 ? await SaveInputAsync(inputs[0], files, context.RequestAborted) : null;
                var (width, height) = await ImageSizeAsync(Value(body, "size") ?? "", picture, context.RequestAborted);
                var output = Path.Combine(files, id + ".jpg");
                // The first reference picture, recoloured by the prompt and fitted to the size; without one a generated pattern.
                List<string> arguments = picture is null
                    ? ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", $"testsrc2=s={width}x{height}:d=1", "-vf", $"hue=h={Hue(prompt)}", "-frames:v", "1", "-q:v", "2", output]
                    : ["-v", "error", "-nostdin", "-y", "-i", picture, "-vf", $"scale={width}:{height}:force_original_aspect_ratio=increase,crop={width}:{height},hue=h={Hue(prompt)}:s=1.2", "-frames:v", "1", "-q:v", "2", output];
                await RunAsync("ffmpeg", arguments, context.RequestAborted);
                var address = $"{context.Request.Scheme}://{context.Request.Host}/{ApiPath}files/{id}.jpg";
                return Results.Json(new { model, created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), data = new { urls = new[] { address } }, usage = new { generated_images = 1 } });
            });
            app.MapGet("/api/v1/files/{name}", (string name) =>
            {
                var path = Path.Combine(files, Path.GetFileName(name));
                return File.Exists(path) ? Results.File(path, name.EndsWith(".jpg", StringComparison.Ordinal) ? "image/jpeg" : "video/mp4") : Error(404, "not_found", "file not found");
            });
            app.MapGet("/api/v1/models", (HttpContext context) => Refused(context) ?? Results.Json(new
            {
                @object = "list", data = seen.Keys.Where(id => id.Length > 0).Order(StringComparer.Ordinal).Select(id => new { id, @object = "model", owned_by = "tornerex" })
            }));
        });
    }

    /// <summary>
    /// Any Authorization value of "Bearer " followed by at least one character is accepted. The key
    /// itself is never compared to anything, unlike a real service, which rejects keys it did not
    /// issue.
    /// </summary>
    private static IResult? Refused(HttpContext context) =>
        context.Request.Headers.Authorization.ToString() is { Length: > 7 } value && value.StartsWith("Bearer ", StringComparison.Ordinal)
            ? null : Error(401, "authentication_error", "invalid api key");

    private static IResult Error(int status, string type, string message) => Results.Json(new { error = new { message, type, code = type } }, statusCode: status);

    private static string Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    private static string? Value(JsonObject? node, string name) => node?[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static int Hue(string prompt) => prompt.Aggregate(0, (sum, character) => (sum * 31 + character) % 360);

    /// <summary>
    /// Text to video: a pattern of the requested duration and ratio, tinted by the prompt. Image to video: the picture
    /// held for the duration. Video to video: the input re-encoded, with the rectangle the prompt gives in percent
    /// (left, top, width, height) blurred away, at the input's own duration.
    /// </summary>
    private static async Task MakeVideoAsync(JsonObject body, string output, string files)
    {
        var input = body["input"] as JsonObject;
        var content = body["content"] as JsonArray;
        var prompt = Value(body, "prompt") ?? Value(input, "prompt")
            ?? string.Concat(content?.OfType<JsonObject>().Where(part => Value(part, "type") == "text").Select(part => Value(part, "text")) ?? Enumerable.Empty<string?>());
        var seconds = body["duration"] is JsonValue duration && duration.TryGetValue<int>(out var whole) ? whole : 5;
        var ratio = Value(body, "ratio") ?? Value(body, "aspect_ratio") ?? "16:9";
        var media = (input?["video"] as JsonArray)?.OfType<JsonObject>().Select(part => Value(part, "url")).FirstOrDefault()
            ?? content?.OfType<JsonObject>().Select(part => part["image_url"] is JsonObject image ? Value(image, "url") : part["video_url"] is JsonObject video ? Value(video, "url") : null).FirstOrDefault(url => url is not null)
            ?? Value(body, "image") ?? Value(body, "video_url");
        var source = media is null ? null : await SaveInputAsync(media, files, CancellationToken.None);
        var partial = output + ".partial.mp4";
        List<string> arguments;
        if (source is null)
        {
            var (width, height) = Frame(ratio);
            arguments = ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", $"testsrc2=s={width}x{height}:r=24:d={seconds}", "-f", "lavfi", "-i", $"sine=frequency={220 + Hue(prompt)}:d={seconds}",
                "-vf", $"hue=h={Hue(prompt)},format=yuv420p", "-c:v", "libx264", "-preset", "veryfast", "-c:a", "aac", "-shortest", partial];
        }
        else if (await IsPictureAsync(source))
        {
            var (width, height) = Frame(ratio);
            arguments = ["-v", "error", "-nostdin", "-y", "-loop", "1", "-t", seconds.ToString(CultureInfo.InvariantCulture), "-i", source,
                "-vf", $"scale={width}:{height}:force_original_aspect_ratio=increase,crop={width}:{height},format=yuv420p", "-r", "24", "-c:v", "libx264", "-preset", "veryfast", partial];
        }
        else
        {
            var box = Regex.Matches(prompt, @"(\d+(?:\.\d+)?)%").Select(match => double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) / 100).ToArray();
            var filter = box.Length >= 4
                ? $"[0:v]split[base][area];[area]crop=iw*{N(box[2])}:ih*{N(box[3])}:iw*{N(box[0])}:ih*{N(box[1])},boxblur=12[blurred];[base][blurred]overlay=W*{N(box[0])}:H*{N(box[1])},format=yuv420p[v]"
                : "[0:v]format=yuv420p[v]";
            arguments = ["-v", "error", "-nostdin", "-y", "-i", source, "-filter_complex", filter, "-map", "[v]", "-map", "0:a?", "-c:v", "libx264", "-preset", "veryfast", "-c:a", "aac", partial];
        }
        await RunAsync("ffmpeg", arguments, CancellationToken.None);
        File.Move(partial, output, true);
    }

    private static string N(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>720 lines on the short side; "9:16" gives 720x1280.</summary>
    private static (int Width, int Height) Frame(string ratio)
    {
        var parts = ratio.Split(':');
        double across = parts.Length == 2 && double.TryParse(parts[0], CultureInfo.InvariantCulture, out var a) && a > 0 ? a : 16,
            down = parts.Length == 2 && double.TryParse(parts[1], CultureInfo.InvariantCulture, out var b) && b > 0 ? b : 9;
        return across >= down ? ((int)Math.Round(720 * across / down / 2) * 2, 720) : (720, (int)Math.Round(720 * down / across / 2) * 2);
    }

    /// <summary>"WxH" as given; "1K", "2K", "4K" as the long side (2K = 2048) in the reference picture's proportions.</summary>
    private static async Task<(int Width, int Height)> ImageSizeAsync(string size, string? picture, CancellationToken token)
    {
        var exact = Regex.Match(size, @"^(\d+)[x*](\d+)$");
        if (exact.Success) return (int.Parse(exact.Groups[1].Value) / 2 * 2, int.Parse(exact.Groups[2].Value) / 2 * 2);
        var side = Regex.Match(size, @"^(\d)K$", RegexOptions.IgnoreCase) is { Success: true } k ? 1024 * int.Parse(k.Groups[1].Value) : 2048;
        var (width, height) = (1, 1);
        if (picture is not null)
        {
            var probe = (await RunAsync("ffprobe", ["-v", "error", "-select_streams", "v:0", "-show_entries", "stream=width,height", "-of", "csv=p=0", picture], token)).Trim().Split(',');
            if (probe.Length == 2 && int.TryParse(probe[0], out var w) && int.TryParse(probe[1], out var h) && w > 0 && h > 0) (width, height) = (w, h);
        }
        return width >= height ? (side, Math.Max(2, (int)Math.Round(side * (double)height / width / 2) * 2)) : (Math.Max(2, (int)Math.Round(side * (double)width / height / 2) * 2), side);
    }

    private static async Task<bool> IsPictureAsync(string path) =>
        (await RunAsync("ffprobe", ["-v", "error", "-select_streams", "v:0", "-show_entries", "stream=codec_name", "-of", "csv=p=0", path], CancellationToken.None)).Trim()
            is "mjpeg" or "png" or "webp" or "bmp" or "gif";

    /// <summary>A data URL is decoded; an http(s) address is fetched.</summary>
    private static async Task<string> SaveInputAsync(string address, string files, CancellationToken token)
    {
        var path = Path.Combine(files, "input-" + Guid.NewGuid().ToString("N"));
        var data = Regex.Match(address, @"^data:[^;,]*;base64,(.*)$", RegexOptions.Singleline);
        if (data.Success) await File.WriteAllBytesAsync(path, Convert.FromBase64String(data.Groups[1].Value), token);
        else
        {
            using var http = new HttpClient();
            await File.WriteAllBytesAsync(path, await http.GetByteArrayAsync(address, token), token);
        }
        return path;
    }

    internal sealed record Picture(string Description, bool Usable);

    /// <summary>What the picture shows as far as its average colour tells: hue and brightness; a nearly black or undecodable one is not usable.</summary>
    private static async Task<Picture> DescribeAsync(string address, string files, CancellationToken token)
    {
        try
        {
            var path = await SaveInputAsync(address, files, token);
            var pixel = await RunBytesAsync("ffmpeg", ["-v", "error", "-nostdin", "-i", path, "-frames:v", "1", "-vf", "scale=1:1:flags=area", "-f", "rawvideo", "-pix_fmt", "rgb24", "-"], token);
            File.Delete(path);
            if (pixel.Length < 3) return new("画面无法解码，无法判断内容", false);
            int r = pixel[0], g = pixel[1], b = pixel[2];
            var luma = 0.299 * r + 0.587 * g + 0.114 * b;
            if (luma < 16) return new("黑屏，无法判断内容", false);
            int max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
            string colour;
            if (max - min < 24) colour = luma > 200 ? "白色" : luma < 60 ? "黑色" : "灰色";
            else
            {
                double hue = max == r ? 60.0 * (g - b) / (max - min) : max == g ? 60.0 * (b - r) / (max - min) + 120 : 60.0 * (r - g) / (max - min) + 240;
                hue = (hue + 360) % 360;
                colour = hue switch { < 15 => "红色", < 45 => "橙色", < 70 => "黄色", < 160 => "绿色", < 200 => "青色", < 260 => "蓝色", < 300 => "紫色", < 340 => "品红色", _ => "红色" };
            }
            return new($"画面主色为{colour}，亮度{(luma < 70 ? "较暗" : luma < 170 ? "适中" : "较亮")}", true);
        }
        catch (Exception error) when (error is IOException or FormatException or HttpRequestException) { return new("画面无法解码，无法判断内容", false); }
    }

    private static async Task<string> RunAsync(string program, IEnumerable<string> arguments, CancellationToken token) =>
        Encoding.UTF8.GetString(await RunBytesAsync(program, arguments, token));

    private static async Task<byte[]> RunBytesAsync(string program, IEnumerable<string> arguments, CancellationToken token)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException(program + " did not start");
        using var output = new MemoryStream();
        var copy = process.StandardOutput.BaseStream.CopyToAsync(output, token);
        var errors = process.StandardError.ReadToEndAsync(token);
        await process.WaitForExitAsync(token);
        await copy;
        if (process.ExitCode != 0) throw new IOException($"{program} failed: {(await errors).Trim()}");
        return output.ToArray();
    }

    /// <summary>
    /// Builds a chat answer from the prompt alone: the answer has the shape of the JSON example (or the field list) the
    /// prompt gives, ids are picked among those its material ("资料=", "输入：" ...) offers, texts are taken from the
    /// material and re-ordered so they are not copies of it, and pictures are described by their colour.
    /// </summary>
    internal sealed class Answer
    {
        private readonly string prompt;
        private readonly List<Picture> pictures;
        private readonly List<JsonElement> materials = [];
        private readonly List<Offer> offers = [];
        private readonly List<string> strings = [];
        private readonly List<string> names = [];
        private readonly List<string> listLines = [];

        private sealed record Offer(string Value, string Name, JsonElement? Owner, string Collection, int Position);
        private sealed record Context(JsonElement? Current, Picture? Picture, int Copy, int Copies, IReadOnlyList<string> Collections, Dictionary<string, List<string>> Picks)
        {
            /// <summary>The item the current one is ranked against.</summary>
            public JsonElement? Parent { get; init; }
        }

        private Answer(string prompt, List<Picture> pictures)
        {
            this.prompt = prompt;
            this.pictures = pictures;
        }

        internal static string Build(string prompt, List<Picture> pictures)
        {
            var answer = new Answer(prompt, pictures);
            var instruction = answer.ReadMaterials();
            var example = Example(instruction);
            if (example is null) return answer.Compose("text", "", new(null, null, 0, 1, [], new()), 0);
            return answer.Fill(example, "", new(null, null, 0, 1, [], new()), 0)!.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }

        /// <summary>
        /// Every JSON value that follows "=" or "：" ("资料：{…}", "输入：[…]") is material, except the example after
        /// "JSON："; the rest of the prompt is the instruction.
        /// </summary>
        private string ReadMaterials()
        {
            var instruction = new StringBuilder();
            var at = 0;
            for (var index = 0; index < prompt.Length; index++)
            {
                if (prompt[index] is not ('=' or '：') || index + 1 >= prompt.Length || prompt[index + 1] is not ('{' or '[')) continue;
                if (prompt[index] == '：' && prompt[..index].EndsWith("JSON", StringComparison.OrdinalIgnoreCase)) continue;
                var end = Balanced(prompt, index + 1);
                if (end < 0) continue;
                try
                {
                    using var document = JsonDocument.Parse(prompt[(index + 1)..end]);
                    // An empty value ("matches=[]") is part of the instruction, not material.
                    if (document.RootElement.GetRawText().Length <= 2) continue;
                    materials.Add(document.RootElement.Clone());
                }
                catch (JsonException) { continue; }
                instruction.Append(prompt, at, index + 1 - at);
                at = index = end;
                index--;
            }
            instruction.Append(prompt, at, prompt.Length - at);
            foreach (var material in materials) Collect(material, "", null);
            foreach (Match line in Regex.Matches(instruction.ToString(), @"(?m)^\s*\d+[.、]\s*(.+?)\s*$")) listLines.Add(line.Groups[1].Value);
            return instruction.ToString();
        }

        private static bool IdName(string name) => name.EndsWith("id", StringComparison.OrdinalIgnoreCase);
        private static bool IdsName(string name) => name.EndsWith("ids", StringComparison.OrdinalIgnoreCase);
        private static string Singular(string name) => (IdsName(name) ? name[..^1] : name).ToLowerInvariant();

        private void Collect(JsonElement element, string collection, int? position)
        {
            if (element.ValueKind == JsonValueKind.Array)
            {
                var index = 0;
                foreach (var item in element.EnumerateArray()) Collect(item, collection, index++);
                return;
            }
            if (element.ValueKind == JsonValueKind.String) { strings.Add(element.GetString()!); names.Add(collection); return; }
            if (element.ValueKind != JsonValueKind.Object) return;
            // The object names itself by "id", or else by its first id-like field (a row's ShotId).
            var own = element.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.String && IdName(p.Name))
                .OrderBy(p => p.Name.Equals("id", StringComparison.OrdinalIgnoreCase) ? 0 : 1).Select(p => p.Name).FirstOrDefault();
            foreach (var property in element.EnumerateObject())
            {
                if (property.Value.ValueKind == JsonValueKind.String && IdName(property.Name))
                    offers.Add(new(property.Value.GetString()!, Singular(property.Name), property.Name == own ? element : null, collection, position ?? 0));
                else if (property.Value.ValueKind == JsonValueKind.Array && IdsName(property.Name))
                    foreach (var value in property.Value.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String))
                        offers.Add(new(value.GetString()!, Singular(property.Name), null, "", 0));
                else Collect(property.Value, property.Name, null);
            }
        }

        /// <summary>The first "{" after the word JSON opens the example; a field list in words is read when there is none.</summary>
        private static JsonNode? Example(string instruction)
        {
            foreach (Match match in Regex.Matches(instruction, "JSON", RegexOptions.IgnoreCase))
            {
                var rest = instruction[(match.Index + 4)..];
                var start = Regex.Match(rest, @"^[^{。\n]{0,12}\{");
                if (start.Success)
                {
                    var position = match.Index + 4 + start.Length - 1;
                    var end = Balanced(instruction, position);
                    if (end > 0 && Loose.Parse(instruction[position..end]) is { } node) return node;
                }
                if (Fields(Regex.Match(rest, @"^[^。\n]*").Value) is not { } result) continue;
                // "每页heading…，nodes…。只返回JSON对象panels数组": a list named without the fields of its items has those the
                // sentence before names.
                if (result.Count == 1 && result.Single().Value is JsonArray { Count: 1 } list && list[0] is JsonValue
                    && Fields(Regex.Match(instruction[..match.Index], @"([^。\n]*)。[^。\n]*$").Groups[1].Value) is { } item)
                    result[result.Single().Key] = new JsonArray(item);
                return result;
            }
            return null;
        }

        /// <summary>The fields a sentence names in words, or null when it names none.</summary>
        private static JsonObject? Fields(string sentence)
        {
            var fields = Regex.Matches(sentence, @"(?<![A-Za-z0-9])([a-z][A-Za-z0-9]*)(?![A-Za-z0-9])").Select(m => m.Groups[1]).ToList();
            if (fields.Count == 0) return null;
            var result = new JsonObject();
            var target = result;
            foreach (var field in fields)
            {
                if (target.ContainsKey(field.Value)) continue;
                var after = sentence[(field.Index + field.Length)..];
                // The words up to the next field describe this one ("sentences，为完整句子的数组").
                var described = after[..(fields.FirstOrDefault(f => f.Index > field.Index) is { } next ? next.Index - field.Index - field.Length : after.Length)];
                // "scenes数组，每项id和description": the fields after it are those of each item.
                if (described.Contains("数组", StringComparison.Ordinal) && described.Contains("每项", StringComparison.Ordinal))
                {
                    target = new JsonObject();
                    result[field.Value] = new JsonArray(target);
                    continue;
                }
                // A list: "nodes是1至6个…", "…数组", or ids ("evidenceIds").
                target[field.Value] = Regex.IsMatch(after, @"^\S{0,3}?(\d+至\d+个|数组)") || described.Contains("数组", StringComparison.Ordinal) || IdsName(field.Value) ? new JsonArray(JsonValue.Create(""))
                    : after.StartsWith("布尔", StringComparison.Ordinal) ? JsonValue.Create(true) : JsonValue.Create("");
            }
            return result;
        }

        /// <summary>Index just past the bracket that closes the one at start, or -1.</summary>
        private static int Balanced(string text, int start)
        {
            var depth = 0;
            var quoted = false;
            for (var index = start; index < text.Length; index++)
            {
                var character = text[index];
                if (quoted) { if (character == '\\') index++; else if (character == '"') quoted = false; continue; }
                if (character == '"') quoted = true;
                else if (character is '{' or '[') depth++;
                else if (character is '}' or ']' && --depth == 0) return index + 1;
            }
            return -1;
        }

        private JsonNode? Fill(JsonNode? example, string key, Context context, int field)
        {
            switch (example)
            {
                case JsonObject shape:
                {
                    var result = new JsonObject();
                    var local = context with { Picks = new(context.Picks.Select(pair => KeyValuePair.Create(pair.Key, pair.Value.ToList()))) };
                    var singles = new Dictionary<string, int>();
                    var filled = new Dictionary<string, JsonNode?>();
                    // Ids first, the item's own before the others (which then keep to it), so the texts of the same object can be
                    // made from what was picked.
                    var order = shape.Select((pair, index) => (pair, index))
                        .OrderBy(entry => IsId(entry.pair.Key, entry.pair.Value) ? (entry.pair.Key.Equals("id", StringComparison.OrdinalIgnoreCase) ? 0 : 1) : entry.pair.Value is JsonArray ? 2 : 3);
                    foreach (var ((name, value), index) in order)
                        filled[name] = IsId(name, value) && value is JsonValue single ? Pick(name, single.ToString(), local, singles) : Fill(value, name, local, index);
                    foreach (var (name, _) in shape) result[name] = filled[name];
                    return result;
                }
                case JsonArray shape:
                {
                    var result = new JsonArray();
                    if (shape.Count == 0 || Regex.IsMatch(prompt, Regex.Escape(key) + "(也)?可以?为空")) return result;
                    var element = shape[0];
                    if (element is JsonObject item && item.Any(pair => pair.Key.Equals("id", StringComparison.OrdinalIgnoreCase)))
                    {
                        var (collection, name) = CollectionOf(key);
                        if (collection is not null)
                        {
                            var owners = collection.Value.EnumerateArray().ToList();
                            // "只列出后面的重复句": only an item whose letters are mostly (over half) in an earlier item is listed, its
                            // texts naming the most alike earlier item's id and the letters the two share.
                            var repeats = prompt.Contains("只列出后面的重复", StringComparison.Ordinal);
                            for (var index = 0; index < owners.Count; index++)
                            {
                                var filled = Fill(element, key, new(owners[index], owners.Count == pictures.Count ? pictures[index] : null, index, owners.Count, [.. context.Collections, name], context.Picks), field);
                                if (repeats)
                                {
                                    var text = ItemText(owners[index]);
                                    var earlier = owners.Take(index).Select(other => (Item: other, Score: Similarity(text, ItemText(other))))
                                        .Where(entry => entry.Score > .5).OrderByDescending(entry => entry.Score).Select(entry => (JsonElement?)entry.Item).FirstOrDefault();
                                    if (earlier is not { } repeated || filled is not JsonObject listed) continue;
                                    var reason = $"与编号{Property(repeated, "id")}重复：" + string.Concat(text.Where(c => char.IsLetterOrDigit(c) && ItemText(repeated).Contains(c)));
                                    foreach (var (textKey, sample) in item.Where(pair => pair.Value is JsonValue single && single.GetValueKind() == JsonValueKind.String && !IsId(pair.Key, pair.Value)))
                                        listed[textKey] = reason[..Math.Min(reason.Length, Limit(textKey, sample!.ToString()))];
                                }
                                result.Add(filled);
                            }
                            return result;
                        }
                        foreach (var owner in Ranked(context))
                            result.Add(Fill(element, key, new(owner, null, 0, 1, context.Collections, context.Picks) { Parent = context.Current }, field));
                        return result;
                    }
                    if (element is JsonObject)
                    {
                        var copies = Copies();
                        for (var copy = 0; copy < copies; copy++) result.Add(Fill(element, key, context with { Copy = copy, Copies = copies }, field));
                        return result;
                    }
                    if (element is JsonValue value && value.GetValueKind() == JsonValueKind.String)
                    {
                        if (IsId(key, value)) return new JsonArray([.. PickMany(key, value.ToString(), context).Select(id => JsonValue.Create(id))]);
                        return new JsonArray([.. Phrases(key, context).Select(phrase => JsonValue.Create(phrase))]);
                    }
                    return shape.DeepClone().AsArray();
                }
                case JsonValue value when value.GetValueKind() == JsonValueKind.String:
                    return Compose(key, value.ToString(), context, field);
                case JsonValue value when value.GetValueKind() == JsonValueKind.Number:
                    if (Property(context.Current, key) is { ValueKind: JsonValueKind.Number } number) return JsonValue.Create(number.GetDouble());
                    return context.Parent is { } parent ? JsonValue.Create(Math.Round(Similarity(ItemText(parent), ItemText(context.Current!.Value)) * 100, 1)) : value.DeepClone();
                case JsonValue value when value.GetValueKind() is JsonValueKind.True or JsonValueKind.False:
                    if (context.Picture is { } picture) return JsonValue.Create(picture.Usable);
                    return Property(context.Current, key) is { ValueKind: JsonValueKind.True or JsonValueKind.False } flag ? JsonValue.Create(flag.GetBoolean()) : JsonValue.Create(true);
                default:
                    return example?.DeepClone();
            }
        }

        private static bool IsId(string key, JsonNode? value) =>
            value is JsonValue single && single.GetValueKind() == JsonValueKind.String && (Alias(single.ToString()) is not null || IdName(key) || IdsName(key))
            || value is JsonArray { Count: > 0 } array && array[0] is JsonValue element && element.GetValueKind() == JsonValueKind.String && (IdsName(key) || Alias(element.ToString()) is not null);

        /// <summary>"s0" gives "s"; a placeholder in words gives null.</summary>
        private static string? Alias(string value) => Regex.Match(value, @"^([A-Za-z]{1,3})\d+$") is { Success: true } match ? match.Groups[1].Value : null;

        /// <summary>The ids offered for a field: by the alias prefix of its example, or by the id name its key ends with.</summary>
        private List<string> Pool(string key, string example, Context context)
        {
            IEnumerable<Offer> found;
            var prefix = Alias(example);
            if (prefix is not null) found = offers.Where(offer => Regex.IsMatch(offer.Value, "^" + prefix + @"\d+$"));
            else
            {
                var singular = Singular(key);
                var name = offers.Select(offer => offer.Name).Where(singular.EndsWith).OrderByDescending(n => n.Length).FirstOrDefault();
                found = offers.Where(offer => offer.Name == name);
            }
            var flagged = offers.Where(offer => offer.Owner is { } owner && owner.EnumerateObject().Any(p => p.Value.ValueKind == JsonValueKind.False)).Select(offer => offer.Value).ToHashSet();
            var pool = found.Select(offer => offer.Value).Where(value => !flagged.Contains(value)).Distinct().ToList();
            // Inside an object whose enclosing object already picked from this pool, only those picks are offered.
            var picked = context.Picks.Values.LastOrDefault(values => values.Count > 0 && values.All(pool.Contains));
            return picked ?? pool;
        }

        private List<string> PickMany(string key, string example, Context context)
        {
            var pool = Pool(key, example, context);
            // Copies of one element share the ids out: copy k of n takes every n-th id from k.
            var picks = pool.Count >= context.Copies ? pool.Where((_, index) => index % context.Copies == context.Copy).ToList() : pool;
            context.Picks[key] = picks;
            return picks;
        }

        private JsonNode Pick(string key, string example, Context context, Dictionary<string, int> singles)
        {
            if (context.Current is { } current && key.Equals("id", StringComparison.OrdinalIgnoreCase) && Property(current, key) is { ValueKind: JsonValueKind.String or JsonValueKind.Number } own)
            {
                // The item's own id, a number where the material numbers its items.
                context.Picks[key] = [own.ToString()];
                return JsonNode.Parse(own.GetRawText())!;
            }
            var pool = Pool(key, example, context);
            var poolKey = string.Join("\n", pool);
            var index = singles.GetValueOrDefault(poolKey);
            singles[poolKey] = index + 1;
            if (pool.Count == 0) return JsonValue.Create(example)!;
            var value = pool[(index + context.Copy) % pool.Count];
            context.Picks[key] = [value];
            return JsonValue.Create(value)!;
        }

        /// <summary>The material array named like the key, or the material itself when it is one array.</summary>
        private (JsonElement? Collection, string Name) CollectionOf(string key)
        {
            foreach (var material in materials)
                if (Find(material, key) is { } found) return (found, key);
            var root = materials.FirstOrDefault(material => material.ValueKind == JsonValueKind.Array);
            return root.ValueKind == JsonValueKind.Array ? (root, "") : (null, key);
        }

        private static JsonElement? Find(JsonElement element, string key)
        {
            if (element.ValueKind == JsonValueKind.Object)
                foreach (var property in element.EnumerateObject())
                {
                    if (property.Name.Equals(key, StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.Array) return property.Value;
                    if (Find(property.Value, key) is { } inner) return inner;
                }
            return null;
        }

        /// <summary>Items of the other collections, most alike to the current item first, at most the number the prompt allows.</summary>
        private IEnumerable<JsonElement> Ranked(Context context)
        {
            var limit = Regex.Match(prompt, @"最多(\d+)个") is { Success: true } match ? int.Parse(match.Groups[1].Value) : 3;
            var text = context.Current is { } current ? ItemText(current) : "";
            return offers.Where(offer => offer.Owner is not null && offer.Name == "id" && !context.Collections.Contains(offer.Collection, StringComparer.OrdinalIgnoreCase))
                .Where(offer => !offer.Owner!.Value.EnumerateObject().Any(p => p.Value.ValueKind == JsonValueKind.False))
                .Select(offer => (Owner: offer.Owner!.Value, Score: Similarity(text, ItemText(offer.Owner!.Value))))
                .Where(entry => entry.Score > 0).OrderByDescending(entry => entry.Score).Take(limit).Select(entry => entry.Owner);
        }

        /// <summary>The share of the first text's letters that the second text also has.</summary>
        private static double Similarity(string first, string second)
        {
            var letters = first.Where(char.IsLetterOrDigit).Distinct().ToList();
            return letters.Count == 0 ? 0 : letters.Count(second.Contains) / (double)letters.Count;
        }

        private static JsonElement? Property(JsonElement? element, string name) =>
            element is { ValueKind: JsonValueKind.Object } item ? item.EnumerateObject().Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(p => (JsonElement?)p.Value).FirstOrDefault() : null;

        /// <summary>An item's words: its "text" fields if it has any, otherwise its other texts.</summary>
        private static string ItemText(JsonElement item)
        {
            var texts = new List<string>();
            var others = new List<string>();
            void walk(JsonElement element, string name)
            {
                if (element.ValueKind == JsonValueKind.Object) foreach (var p in element.EnumerateObject()) walk(p.Value, p.Name);
                else if (element.ValueKind == JsonValueKind.Array) foreach (var v in element.EnumerateArray()) walk(v, name);
                else if (element.ValueKind == JsonValueKind.String && !IdName(name) && element.GetString() is { Length: > 0 } text)
                    (name.Equals("text", StringComparison.OrdinalIgnoreCase) ? texts : others).Add(text);
            }
            walk(item, "");
            return string.Join("", texts.Count > 0 ? texts : others);
        }

        private int Copies()
        {
            foreach (Match match in Regex.Matches(prompt, @"指定([A-Za-z]+)[个份]"))
                foreach (var material in materials)
                    if (Property(material, match.Groups[1].Value) is { ValueKind: JsonValueKind.Number } count) return Math.Clamp(count.GetInt32(), 0, 50);
            return listLines.Count >= 2 ? listLines.Count : 1;
        }

        private int Limit(string key, string example)
        {
            var near = Regex.Match(prompt, Regex.Escape(key) + @"[^，。,；;]{0,6}?(?:最多|不超过)(\d+)个?字");
            if (near.Success) return int.Parse(near.Groups[1].Value);
            var own = Regex.Match(example, @"(?:最多|不超过)(\d+)个?字");
            if (own.Success) return int.Parse(own.Groups[1].Value);
            if (key.Contains("title", StringComparison.OrdinalIgnoreCase) || key.Contains("name", StringComparison.OrdinalIgnoreCase) || example.Contains("标题")) return 30;
            var whole = Regex.Match(prompt, @"(?:不得超过|不超过)(\d+)个字符");
            return whole.Success ? int.Parse(whole.Groups[1].Value) : 300;
        }

        /// <summary>The words a field is made from: the picture, the picked items, the current item, or the material's main text.</summary>
        private string Source(Context context, out bool exact)
        {
            exact = false;
            if (context.Picture is { } picture) { exact = true; return picture.Description; }
            var picked = context.Picks.Values.LastOrDefault(values => values.Count > 0);
            if (picked is not null)
            {
                var items = picked.Select(id => offers.FirstOrDefault(offer => offer.Value == id && offer.Owner is not null)?.Owner).OfType<JsonElement>().ToList();
                if (items.Count == 1) exact = true;
                if (items.Count > 0) return string.Concat(items.Select(ItemText).Select(text => Regex.IsMatch(text, @"[\p{P}]$") ? text : text + "。"));
            }
            if (context.Current is { } current) return ItemText(current);
            if (listLines.Count > 0)
            {
                var facts = Regex.Matches(prompt, @"(?m)^\s*[^：\n]{1,8}：(.+)$").Select(m => m.Groups[1].Value.Trim()).FirstOrDefault() ?? "";
                return listLines[Math.Min(context.Copy, listLines.Count - 1)] + "，" + facts;
            }
            // Without JSON material, the words after the last "=" are the material ("原文=…"), else the whole prompt.
            return strings.OrderByDescending(text => text.Length).FirstOrDefault()
                ?? (prompt.LastIndexOf('=') is var at and >= 0 && prompt[(at + 1)..].Trim() is { Length: > 0 } plain ? plain : prompt);
        }

        private string Compose(string key, string example, Context context, int field)
        {
            var limit = Limit(key, example);
            var source = Source(context, out var exact);
            if (exact) return source.Length <= limit ? source : source[..limit];
            // Whole sentences are re-ordered first, then clauses; a short field (a title) takes one clause.
            var candidates = new List<string>();
            foreach (var parts in new[] { Sentences(source), Clauses(source) })
                for (var turn = 0; turn < parts.Count; turn++)
                {
                    var shift = (turn + context.Copy + field + 1) % parts.Count;
                    var text = limit <= 40 ? Bare(parts[shift])
                        : Cut(Ending(string.Concat(parts.Skip(shift).Concat(parts.Take(shift))), source), limit);
                    candidates.Add(text.Length <= limit ? text : text[..limit]);
                }
            // Else one that at least neither is, holds nor sits in a text of the material named like the field (an earlier
            // title); then two different clauses joined, in the material's order of the first, whole and then the first half
            // of one with the last half of the other (which holds neither whole).
            var clauses = Clauses(source).Select(Bare).Where(clause => clause.Length > 0).Distinct().ToList();
            var joins = clauses.SelectMany(first => clauses.Where(second => second != first).Select(second => (First: first, Second: second))).ToList();
            var pairs = joins.Select(join => join.First + "，" + join.Second)
                .Concat(joins.Select(join => join.First[..((join.First.Length + 1) / 2)] + "，" + join.Second[(join.Second.Length / 2)..])).Where(text => text.Length <= limit);
            return candidates.FirstOrDefault(text => Fresh(text, limit, source)) ?? candidates.Concat(pairs).FirstOrDefault(text => Fresh(text, limit, source, key))
                ?? candidates.FirstOrDefault() ?? "";
        }

        private static string Bare(string part) => part.TrimEnd('。', '！', '？', '；', '，', ',', '.', '!', '?', ';', '\n', ' ');

        /// <summary>A re-ordered text ends the way its source ends, not on the comma of a moved clause.</summary>
        private static string Ending(string text, string source)
        {
            text = text.Trim();
            var last = source.Trim() is { Length: > 0 } trimmed ? trimmed[^1] : ' ';
            return text.Length > 0 && text[^1] is '，' or ',' or '；' or ';' && last is '。' or '！' or '？' or '.' or '!' or '?' ? text[..^1] + last : text;
        }

        /// <summary>Free texts for a list: phrases of the source, as many as the prompt's "A至B个" asks for at least, else three.</summary>
        private List<string> Phrases(string key, Context context)
        {
            if (Rewrite(context) is { } rewrite) return rewrite;
            var range = Regex.Match(prompt, Regex.Escape(key) + @"\S{0,3}?(\d+)至(\d+)个");
            var count = range.Success ? int.Parse(range.Groups[1].Value) : 3;
            var limit = Math.Min(20, Limit(key, ""));
            var taken = strings.Select(Normal).ToHashSet();
            var all = Regex.Split(Source(context, out _), @"[\s\p{P}#]+").Where(p => p.Length > 0)
                .SelectMany(p => p.Length <= limit ? new[] { p } : p.Chunk(4).Select(c => new string(c)).ToArray()).Distinct().ToList();
            var phrases = all.Where(p => !taken.Contains(Normal(p))).ToList();
            // Too few: shorter pieces of every phrase, also of one the material holds whole (a text without punctuation), the
            // unused ones first and then used ones, so a set with an unused piece is still one not given before.
            if (phrases.Count < count)
            {
                var pieces = all.SelectMany(p => p.Length > 2 ? p.Chunk(2).Select(c => new string(c)).ToArray() : new[] { p }).Distinct().ToList();
                phrases = [.. pieces.Where(p => !taken.Contains(Normal(p))), .. pieces.Where(p => taken.Contains(Normal(p)))];
            }
            return phrases.Take(count).ToList();
        }

        /// <summary>
        /// A rewrite asked to change at least N% ("编辑比例至少30%"): the source's clauses, each once and the last first, those
        /// that fit within (100 − N)% of the source's letters and the prompt's "总字数…不超过M字" (when none fits, the last clause
        /// cut to that), as sentences. So many fewer letters alone are an edit of N% as letters' edit distance counts it.
        /// </summary>
        private List<string>? Rewrite(Context context)
        {
            var share = Regex.Match(prompt, @"比例至少(\d+)%");
            if (!share.Success) return null;
            var source = Source(context, out _);
            static int Letters(string text) => text.Count(char.IsLetterOrDigit);
            var budget = Regex.Match(prompt, @"总字数\D*?不超过(\d+)字");
            var fit = Math.Max(1, Math.Min(Letters(source) * (100 - int.Parse(share.Groups[1].Value)) / 100, budget.Success ? int.Parse(budget.Groups[1].Value) : int.MaxValue));
            var clauses = Clauses(source).Where(c => Letters(c) > 0).DistinctBy(Normal).Reverse().ToList();
            var kept = new StringBuilder();
            foreach (var clause in clauses)
                // A clause that ended at a line break (no mark) keeps its own line.
                if (Letters(kept.ToString()) + Letters(clause) <= fit) kept.Append(Regex.IsMatch(clause, @"\p{P}\s*$") ? clause : clause.Trim() + "\n");
            if (kept.Length == 0 && clauses.Count > 0) kept.Append(Regex.Match(clauses[0], @"^(?:[^\p{L}\p{Nd}]*[\p{L}\p{Nd}]){1," + fit + "}").Value);
            return Sentences(Ending(kept.ToString(), source)).Select(s => s.Trim().TrimEnd('，', ',', '；', ';')).Where(s => s.Length > 0).ToList();
        }

        private static List<string> Sentences(string text) =>
            Regex.Matches(text, @"[^。！？!?\n]+[。！？!?\n]*").Select(m => m.Value).ToList();

        private static List<string> Clauses(string text) =>
            Regex.Matches(text, @"[^。！？；，,.!?;\n]+[。！？；，,.!?;\n]*|[。！？；，,.!?;\n]+").Select(m => m.Value).ToList();

        private static string Cut(string text, int limit)
        {
            text = text.Trim();
            if (text.Length <= limit) return text;
            var kept = new StringBuilder();
            foreach (var clause in Clauses(text))
            {
                if (kept.Length + clause.Length > limit) break;
                kept.Append(clause);
            }
            return kept.Length > 0 ? kept.ToString() : text[..limit];
        }

        /// <summary>
        /// Not a copy of any text of the material; a short text also neither holds nor sits in a short text of the
        /// material other than the one it was made from (an original title, say); with a key, only a text named like it
        /// counts, and for a copy the one it was made from too.
        /// </summary>
        private bool Fresh(string text, int limit, string source, string? key = null)
        {
            var own = Normal(text);
            var origin = Normal(source);
            var field = key?.ToLowerInvariant();
            if (own.Length == 0) return false;
            foreach (var (other, name) in strings.Select(Normal).Zip(names.Select(n => n.ToLowerInvariant())).Where(pair => pair.First.Length > 0))
            {
                var named = field is null || name.Length > 0 && (name.Contains(field) || field.Contains(name));
                if (other == own && (named || other == origin)) return false;
                if (!named) continue;
                if (limit <= 80 && other != origin && other.Length <= limit && (other.Length >= 4 && own.Contains(other) || own.Length >= 4 && other.Contains(own))) return false;
            }
            return true;
        }

        private static string Normal(string text) => Regex.Replace(text.Normalize(NormalizationForm.FormKC).ToLowerInvariant(), @"[^\p{L}\p{N}]", "");
    }

    /// <summary>
    /// The re-narration plan ("role依次…" over the original text and the sampled frames' times) and its audit, which the
    /// general builder cannot shape: the opening part quotes the footage's last frames and the part before the last its
    /// first, so the quotes run in reverse; the other parts reason from the original's sentences in the prompt's own
    /// hedging words, each long enough for its narration at the prompt's characters per second. The audit judges each
    /// added part from the plan and the original: new when it is no copy of the original, supported when its evidence
    /// stands word for word in the original or the supplement.
    /// </summary>
    private static class Narrative
    {
        internal static string? Build(string prompt)
        {
            var at = prompt.LastIndexOf("资料=", StringComparison.Ordinal);
            if (at < 0) return null;
            JsonElement material;
            try { material = JsonDocument.Parse(prompt[(at + 3)..]).RootElement; }
            catch (JsonException) { return null; }
            if (material.ValueKind != JsonValueKind.Object) return null;
            var original = material.TryGetProperty("original", out var text) && text.ValueKind == JsonValueKind.String ? text.GetString()! : "";
            var roles = Regex.Match(prompt, @"role依次([a-z0-9]+(?:、[a-z0-9]+)+)");
            if (roles.Success && material.TryGetProperty("frames", out var frames)) return Plan(prompt, original, roles.Groups[1].Value.Split('、'), material.GetProperty("duration").GetDouble(), [.. frames.EnumerateArray().Select(f => f.GetProperty("seconds").GetDouble()).Order()]);
            if (prompt.Contains("coreExpressionChanged", StringComparison.Ordinal) && material.TryGetProperty("plan", out var plan)) return Audit(original, material.TryGetProperty("supplement", out var extra) ? extra.GetString() ?? "" : "", plan);
            return null;
        }

        private static string Plan(string prompt, string original, string[] roles, double duration, List<double> times)
        {
            var perSecond = double.Parse(Regex.Match(prompt, @"秒数×([\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
            var hedge = Regex.Match(prompt, "使用“([^”]+)”").Groups[1].Value;
            var sentences = Regex.Matches(original, @"[^。！？!?]+[。！？!?]?").Select(m => m.Value.Trim()).Where(t => t.Length > 0).ToList();
            if (sentences.Count == 0 || times.Count < 2 || roles.Length < 3) return "{}";
            // The frames' segments: edges halfway between neighbouring frames; each quote takes three eighths of them.
            var edges = new List<double> { 0 };
            edges.AddRange(times.Zip(times.Skip(1), (a, b) => Math.Round((a + b) / 2, 3)));
            edges.Add(duration);
            var span = Math.Max(1, times.Count * 3 / 8);
            var quotes = new Dictionary<int, (double Start, double End, string Sentence)>
            {
                [0] = (edges[^(span + 1)], duration, sentences[^1]),
                [roles.Length - 2] = (0, edges[span], sentences[0])
            };
            var middle = sentences.Count > 2 ? sentences.Skip(1).SkipLast(1).ToList() : sentences;
            var parts = new JsonArray();
            var added = 0;
            for (var index = 0; index < roles.Length; index++)
            {
                if (quotes.TryGetValue(index, out var quote))
                {
                    var narration = Fit(Rotated(quote.Sentence), (int)Math.Ceiling((quote.End - quote.Start) * perSecond) - 1);
                    parts.Add(new JsonObject { ["role"] = roles[index], ["kind"] = "source", ["title"] = Fit(narration, 8), ["narration"] = narration, ["start"] = quote.Start, ["end"] = quote.End });
                    continue;
                }
                var basis = middle[added++ % middle.Count];
                var reasoning = hedge + "，" + Rotated(basis);
                parts.Add(new JsonObject
                {
                    ["role"] = roles[index], ["kind"] = "addition", ["title"] = Fit(Rotated(basis), 8), ["narration"] = reasoning,
                    ["seconds"] = Math.Floor(reasoning.Count(char.IsLetterOrDigit) / perSecond) + 1, ["evidenceKind"] = "reasoning", ["evidence"] = basis
                });
            }
            var removed = $"删去原片{edges[span]:0.##}至{edges[^(span + 1)]:0.##}秒的过程叙述";
            return new JsonObject { ["coreViewpoint"] = hedge + "，" + Rotated(sentences[^1]), ["removedReason"] = removed, ["parts"] = parts }.ToJsonString();
        }

        private static string Audit(string original, string supplement, JsonElement plan)
        {
            var source = Normal(original);
            bool Copied(string value) => Normal(value) is { Length: > 0 } own && source.Contains(own, StringComparison.Ordinal);
            var additions = new JsonArray();
            foreach (var part in Items(plan, "Parts").Where(p => Field(p, "Kind") == "addition"))
            {
                var evidence = Field(part, "Evidence").Trim();
                var fresh = !Copied(Field(part, "Narration"));
                var supported = evidence.Length > 0 && (original.Contains(evidence, StringComparison.Ordinal) || supplement.Contains(evidence, StringComparison.Ordinal));
                additions.Add(new JsonObject
                {
                    ["partId"] = Field(part, "Id"), ["newReasoning"] = fresh, ["supported"] = supported,
                    ["reason"] = !fresh ? "配音照搬原文句子，没有新的推理。" : supported ? "推理依据见资料原句：" + evidence : "依据不在原文或补充资料中。"
                });
            }
            return new JsonObject { ["coreExpressionChanged"] = !Copied(Field(plan, "CoreViewpoint")), ["additions"] = additions }.ToJsonString();
        }

        /// <summary>The sentence's clauses from the second on, then the first: the same facts, not the same sentence.</summary>
        private static string Rotated(string sentence)
        {
            var clauses = Regex.Matches(sentence.TrimEnd('。', '！', '？', '!', '?'), @"[^，,；;]+").Select(m => m.Value).ToList();
            return clauses.Count < 2 ? sentence.TrimEnd('。', '！', '？', '!', '?') : string.Join("，", clauses.Skip(1).Append(clauses[0]));
        }

        /// <summary>The text cut to at most the given number of letters and digits.</summary>
        private static string Fit(string text, int letters)
        {
            var kept = new StringBuilder();
            foreach (var character in text)
            {
                if (char.IsLetterOrDigit(character) && letters-- <= 0) break;
                kept.Append(character);
            }
            return kept.ToString().TrimEnd('，', ',');
        }

        private static IEnumerable<JsonElement> Items(JsonElement element, string name) =>
            element.EnumerateObject().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value is { ValueKind: JsonValueKind.Array } items ? items.EnumerateArray() : [];

        private static string Field(JsonElement element, string name) =>
            element.EnumerateObject().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value is { ValueKind: JsonValueKind.String } value ? value.GetString() ?? "" : "";

        private static string Normal(string text) => Regex.Replace(text, @"[^\p{L}\p{N}]", "");
    }

    /// <summary>Reads JSON and the looser schema form prompts also use: bare keys and type names such as string, number, boolean.</summary>
    private static class Loose
    {
        internal static JsonNode? Parse(string text)
        {
            var index = 0;
            try { return Value(text, ref index); }
            catch (FormatException) { return null; }
        }

        private static void Space(string text, ref int index) { while (index < text.Length && char.IsWhiteSpace(text[index])) index++; }

        private static JsonNode? Value(string text, ref int index)
        {
            Space(text, ref index);
            if (index >= text.Length) throw new FormatException();
            switch (text[index])
            {
                case '{':
                {
                    index++;
                    var result = new JsonObject();
                    while (true)
                    {
                        Space(text, ref index);
                        if (index < text.Length && text[index] == '}') { index++; return result; }
                        var key = text[index] == '"' ? Quoted(text, ref index) : Word(text, ref index);
                        Space(text, ref index);
                        if (index >= text.Length || text[index] != ':') throw new FormatException();
                        index++;
                        result[key] = Value(text, ref index);
                        Space(text, ref index);
                        if (index < text.Length && text[index] == ',') index++;
                    }
                }
                case '[':
                {
                    index++;
                    var result = new JsonArray();
                    while (true)
                    {
                        Space(text, ref index);
                        if (index < text.Length && text[index] == ']') { index++; return result; }
                        result.Add(Value(text, ref index));
                        Space(text, ref index);
                        if (index < text.Length && text[index] == ',') index++;
                    }
                }
                case '"':
                    return JsonValue.Create(Quoted(text, ref index));
                default:
                {
                    // A type name with brackets ("string[]") is a list of that type.
                    if (Regex.Match(text[index..], @"^([a-z]+)\[\]") is { Success: true } list)
                    {
                        index += list.Length;
                        var inner = 0;
                        return new JsonArray(Value(list.Groups[1].Value, ref inner));
                    }
                    var start = index;
                    while (index < text.Length && text[index] is not (',' or '}' or ']')) index++;
                    var word = text[start..index].Trim();
                    if (word.Length == 0) throw new FormatException();
                    return word switch
                    {
                        "string" => JsonValue.Create(""),
                        "number" or "integer" => JsonValue.Create(0),
                        "boolean" or "bool" or "true" => JsonValue.Create(true),
                        "false" => JsonValue.Create(false),
                        "null" => null,
                        // A bare description stands for text, a range such as "0到100的…" for a number.
                        _ => double.TryParse(word, CultureInfo.InvariantCulture, out var number) ? JsonValue.Create(number)
                            : Regex.IsMatch(word, @"^\d+(\.\d+)?(到|至)\d+") ? JsonValue.Create(0) : JsonValue.Create(word)
                    };
                }
            }
        }

        private static string Quoted(string text, ref int index)
        {
            var result = new StringBuilder();
            for (index++; index < text.Length; index++)
            {
                if (text[index] == '\\' && index + 1 < text.Length) { result.Append(text[++index] switch { 'n' => '\n', 't' => '\t', var other => other }); continue; }
                if (text[index] == '"') { index++; return result.ToString(); }
                result.Append(text[index]);
            }
            throw new FormatException();
        }

        private static string Word(string text, ref int index)
        {
            var start = index;
            while (index < text.Length && (char.IsLetterOrDigit(text[index]) || text[index] is '_' or '.' or '-')) index++;
            if (index == start) throw new FormatException();
            return text[start..index];
        }
    }
}
