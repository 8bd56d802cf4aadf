/*
 * Sends one audio file to MiniMax's speech_to_text endpoint and turns its sentence-timed JSON
 * answer into a V4CaptionRecognition. The file and its probed duration are checked before any
 * spending is reserved. The reservation is marked only after a success status, and the raw body is
 * redacted before it is stored or put into any message. Failing HTTP codes become
 * HttpRequestException for 5xx and MiniMaxApiException otherwise.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VideoWorkbench;

internal static partial class V4Captions
{
    private sealed partial class MiniMaxCaptionRecognizer
    {
        /// <summary>
        /// One sentence-timed speech_to_text request. The spending is reserved before the upload
        /// and marked once the service answered; an answer that cannot be read comes back as
        /// V4CaptionRecognitionException carrying the raw body, so the caller keeps the evidence.
        /// </summary>
        public async Task<V4CaptionRecognition> RecognizeAsync(string audio, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var file = new FileInfo(audio);
            // Requires a non-empty file of at most 50,000,000 bytes, checked before the probe and
            // the reservation.
            if (!file.Exists || file.Length <= 0 || file.Length > 50_000_000) throw new IOException("字幕识别音频需为有效文件，且不能超过 50 MB。");
            var media = await new Transcoder().ProbeAsync(audio, token);
            // Requires an audio track and a finite duration above 0 and at most 500 seconds. A
            // 600-second file stops here, before anything is reserved or uploaded.
            if (media.AudioTracks == 0 || !double.IsFinite(media.Duration) || media.Duration <= 0 || media.Duration > 500)
                throw new IOException("字幕识别单次支持 500 秒内的音频，尚未提交。");
            // The duration is passed in hours; a 180-second track gives 180 / 3600 = 0.05.
            var spending = await Spending.ReserveAsync(new("识别字幕原文与时间", "minimax:asr", (decimal)media.Duration / 3600m, 2.5m, "按音轨时长和官方公布价格估算，实际费用以平台账单为准。"), token);
            // The trimmed key serves both as the Bearer token and as the text scrubbed from the
            // answer.
            var secret = key.Trim();
            using MultipartFormDataContent form = new();
            form.Add(new StringContent("asr-1.0"), "model");
            form.Add(new StringContent("verbose_json"), "response_format");
            form.Add(new StringContent("sentence"), "timestamp_level");
            form.Add(new StringContent("false"), "stream");
            // The file stream belongs to the form content and is released when the form is
            // disposed at the end of the method.
            var stream = new StreamContent(File.OpenRead(audio));
            stream.Headers.ContentType = new("audio/mpeg");
            form.Add(stream, "file", Path.GetFileName(audio));
            using HttpRequestMessage request = new(HttpMethod.Post, MiniMaxAudioClient.BaseUrl + "speech_to_text") { Content = form };
            request.Headers.Authorization = new("Bearer", secret);
            // ResponseHeadersRead returns once the headers arrive; ReadBoundedAsync then reads the
            // body with a bound of 32,000,000.
            using var response = await (suppliedClient ?? Client).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            var text = await TornerexClient.ReadBoundedAsync(response.Content, 32_000_000, token);
            // Two passes: the exact key is replaced first, then any text matching sk- followed by
            // letters, digits, underscores or hyphens.
            var redacted = Regex.Replace(text.Replace(secret, "[已隐藏]", StringComparison.Ordinal), "sk-[A-Za-z0-9_-]+", "[已隐藏]");
            if (!response.IsSuccessStatusCode)
            {
                // Only the first 600 characters of the redacted body go into the message.
                var message = $"MiniMax 官方返回 {(int)response.StatusCode}：{redacted[..Math.Min(600, redacted.Length)]}";
                if ((int)response.StatusCode >= 500) throw new HttpRequestException(message);
                throw new MiniMaxApiException(message);
            }
            // A failing status has already thrown above, leaving the reservation unmarked;
            // reaching this line means the service answered with success.
            await Spending.MarkAsync(spending, "已提交");
            try
            {
                using var document = JsonDocument.Parse(text);
                var root = document.RootElement;
                // A non-zero base_resp.status_code means failure even with HTTP success. A missing
                // or non-numeric code counts as success.
                if (root.TryGetProperty("base_resp", out var baseResp) && baseResp.TryGetProperty("status_code", out var code) && code.ValueKind == JsonValueKind.Number && code.GetInt32() != 0)
                    throw new V4CaptionRecognitionException("MiniMax 官方未完成字幕识别：" + redacted[..Math.Min(300, redacted.Length)], redacted);
                // Either segments or sentences is accepted as the array name, but it must be a
                // JSON array.
                if (!(root.TryGetProperty("segments", out var segments) || root.TryGetProperty("sentences", out segments)) || segments.ValueKind != JsonValueKind.Array)
                    throw new V4CaptionRecognitionException("MiniMax 答复中没有带时间的句子，已保存答复，不会自动重新识别。", redacted);
                // A missing trace_id or text gives an empty string, and a missing duration gives
                // NaN.
                var result = new V4CaptionRecognition
                {
                    RawJson = redacted,
                    TraceId = root.TryGetProperty("trace_id", out var trace) && trace.ValueKind == JsonValueKind.String ? trace.GetString() ?? "" : "",
                    Text = root.TryGetProperty("text", out var whole) && whole.ValueKind == JsonValueKind.String ? (whole.GetString() ?? "").Trim() : "",
                    Duration = root.TryGetProperty("duration", out var duration) && duration.ValueKind == JsonValueKind.Number ? duration.GetDouble() : double.NaN
                };
                foreach (var item in segments.EnumerateArray())
                {
                    var line = item.TryGetProperty("text", out var value) && value.ValueKind == JsonValueKind.String ? (value.GetString() ?? "").Trim() : "";
                    // Empty sentences are skipped without using up a number, so the kept segments
                    // are numbered 1, 2, 3 in order.
                    if (line.Length == 0) continue;
                    double start = item.TryGetProperty("start", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetDouble() : double.NaN;
                    double end = item.TryGetProperty("end", out var e) && e.ValueKind == JsonValueKind.Number ? e.GetDouble() : double.NaN;
                    // One bad time rejects the whole answer; for example, start 4.0 with end 4.0
                    // fails because end must exceed start.
                    if (!double.IsFinite(start) || !double.IsFinite(end) || start < 0 || end <= start)
                        throw new V4CaptionRecognitionException("MiniMax 返回的句子时间无效，已保存答复，不会自动重新识别。", redacted);
                    // A numeric speaker keeps its JSON text, so 1 becomes "1"; an absent speaker
                    // or any other JSON kind gives an empty string.
                    var speaker = item.TryGetProperty("speaker", out var who) ? who.ValueKind switch { JsonValueKind.Number => who.GetRawText(), JsonValueKind.String => who.GetString()?.Trim() ?? "", _ => "" } : "";
                    result.Segments.Add(new V4CaptionSegment(result.Segments.Count + 1, start, end, line, speaker));
                }
                // When the top-level text is empty, it is rebuilt by joining the sentence texts
                // with no separator.
                if (result.Text.Length == 0) result.Text = string.Join("", result.Segments.Select(segment => segment.Text));
                return result;
            }
            catch (JsonException)
            {
                // Only JsonException is turned into this error; a V4CaptionRecognitionException
                // thrown inside the try passes through unchanged.
                throw new V4CaptionRecognitionException("MiniMax 答复无法解析，已保存答复，不会自动重新识别。", redacted);
            }
        }
    }
}
