// The media work the speech, music and video stand-ins share: speech from Debian's espeak-ng, audio
// and video from Debian's ffmpeg, speech segments from ffmpeg's silence detection.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace VideoWorkbench.Stubs;

/// <summary>One spoken token: its text and where it sits in the synthesized audio, in seconds.</summary>
public sealed record SpokenWord(string Text, double Start, double End);

/// <summary>One stretch of sound between two silences, in seconds.</summary>
public sealed record SoundSegment(double Start, double End);

public static class StandInMedia
{
    private const int EspeakRate = 22050;

    /// <summary>
    /// Speaks the text token by token with espeak-ng (each CJK character, each run of letters or
    /// digits; punctuation stays with the token before it and adds a short pause), so every word's
    /// time is where its audio really lies. Returns mono 16-bit PCM at 22050 Hz and the words.
    /// </summary>
    public static async Task<(byte[] Pcm, List<SpokenWord> Words)> SpeakAsync(string text, string voice, int wordsPerMinute, int pitch, CancellationToken token)
    {
        var tokens = Tokens(text);
        using var pcm = new MemoryStream();
        var words = new List<SpokenWord>();
        foreach (var (spoken, shown, pause) in tokens)
        {
            var start = pcm.Length / 2d / EspeakRate;
            if (spoken.Length > 0)
            {
                var audio = await EspeakAsync(spoken, voice, wordsPerMinute, pitch, token);
                pcm.Write(Trimmed(audio));
            }
            if (pause) pcm.Write(new byte[EspeakRate / 5 * 2]);
            var end = pcm.Length / 2d / EspeakRate;
            if (end > start) words.Add(new SpokenWord(shown, Math.Round(start, 3), Math.Round(end, 3)));
        }
        return (pcm.ToArray(), words);
    }

    /// <summary>
    /// One token's audio without espeak-ng's lead-in and closing silence (10 ms before the first
    /// and 40 ms after the last audible sample are kept), so the words follow each other as speech.
    /// </summary>
    private static ReadOnlySpan<byte> Trimmed(byte[] audio)
    {
        int first = -1, last = -1;
        for (var index = 0; index + 1 < audio.Length; index += 2)
            if (Math.Abs((int)BitConverter.ToInt16(audio, index)) > 300) { if (first < 0) first = index; last = index; }
        if (first < 0) return [];
        var start = Math.Max(0, first - EspeakRate / 100 * 2);
        var end = Math.Min(audio.Length, last + 2 + EspeakRate / 25 * 2);
        return audio.AsSpan(start, end - start);
    }

    /// <summary>The espeak-ng voice for a language tag or for the text itself.</summary>
    public static string Voice(string? language, string text)
        => language is { Length: > 0 } value && value.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "en"
            : text.Any(character => character is >= '\u3400' and <= '\u9FFF') ? "cmn" : "en";

    private static List<(string Spoken, string Shown, bool Pause)> Tokens(string text)
    {
        var tokens = new List<(string Spoken, string Shown, bool Pause)>();
        var word = new StringBuilder();
        void Flush() { if (word.Length > 0) { tokens.Add((word.ToString(), word.ToString(), false)); word.Clear(); } }
        foreach (var rune in text.EnumerateRunes())
        {
            var value = rune.ToString();
            if (rune.Value is >= 0x3400 and <= 0x9FFF) { Flush(); tokens.Add((value, value, false)); }
            else if (Rune.IsLetterOrDigit(rune) || value == "'") word.Append(value);
            else
            {
                Flush();
                if (Rune.IsWhiteSpace(rune)) continue;
                // Punctuation is shown with the word before it and spoken as a pause.
                if (tokens.Count > 0) { var last = tokens[^1]; tokens[^1] = (last.Spoken, last.Shown + value, true); }
            }
        }
        Flush();
        return tokens;
    }

    private static async Task<byte[]> EspeakAsync(string text, string voice, int wordsPerMinute, int pitch, CancellationToken token)
    {
        var file = Path.Combine(Path.GetTempPath(), "standin-espeak-" + Guid.NewGuid().ToString("N") + ".wav");
        try
        {
            await RunAsync("espeak-ng", ["-v", voice, "-s", wordsPerMinute.ToString(CultureInfo.InvariantCulture),
                "-p", pitch.ToString(CultureInfo.InvariantCulture), "-w", file, text], token);
            return WavData(await File.ReadAllBytesAsync(file, token));
        }
        finally { File.Delete(file); }
    }

    /// <summary>The samples of a WAV file's data chunk.</summary>
    private static byte[] WavData(byte[] wav)
    {
        var position = 12;
        while (position + 8 <= wav.Length)
        {
            var id = Encoding.ASCII.GetString(wav, position, 4);
            var size = BitConverter.ToInt32(wav, position + 4);
            if (id == "data")
            {
                var length = Math.Min(size < 0 ? int.MaxValue : size, wav.Length - position - 8) & ~1;
                return wav.AsSpan(position + 8, length).ToArray();
            }
            position += 8 + size + (size & 1);
        }
        throw new IOException("espeak-ng wrote no audio.");
    }

    /// <summary>Encodes espeak-ng's PCM with ffmpeg into the file format the caller asked for.</summary>
    public static async Task<byte[]> EncodeAsync(byte[] pcm, string format, int sampleRate, int channels, CancellationToken token)
    {
        var folder = Directory.CreateTempSubdirectory("standin-audio-").FullName;
        try
        {
            var input = Path.Combine(folder, "speech.pcm");
            var output = Path.Combine(folder, "speech." + format);
            await File.WriteAllBytesAsync(input, pcm, token);
            await RunAsync("ffmpeg", ["-v", "error", "-nostdin", "-y", "-f", "s16le", "-ar", EspeakRate.ToString(CultureInfo.InvariantCulture),
                "-ac", "1", "-i", input, "-ar", sampleRate.ToString(CultureInfo.InvariantCulture), "-ac", channels.ToString(CultureInfo.InvariantCulture),
                .. format == "mp3" ? new[] { "-c:a", "libmp3lame", "-b:a", "64k" } : ["-c:a", "pcm_s16le"], output], token);
            return await File.ReadAllBytesAsync(output, token);
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>The length of a media file, from ffprobe.</summary>
    public static async Task<double> DurationAsync(string path, CancellationToken token)
    {
        var text = await RunAsync("ffprobe", ["-v", "error", "-show_entries", "format=duration", "-of", "default=noprint_wrappers=1:nokey=1", path], token);
        return double.Parse(text.Trim(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The stretches of sound in a file: ffmpeg's silencedetect marks the silences, and what lies
    /// between them (longer than 0.1 s) is a segment.
    /// </summary>
    public static async Task<(double Duration, List<SoundSegment> Segments)> SegmentsAsync(string path, CancellationToken token)
    {
        var duration = await DurationAsync(path, token);
        var log = await RunAsync("ffmpeg", ["-nostdin", "-hide_banner", "-progress", "pipe:2", "-i", path, "-map", "0:a:0", "-af", "silencedetect=noise=-35dB:d=0.3", "-f", "null", "-"], token, stderr: true);
        // The sound ends where decoding ends: an MP3's container length also counts its encoder
        // padding, and ffmpeg ends a silence that runs to the end of the file there.
        var heard = Regex.Matches(log, @"out_time_us=([0-9]+)").LastOrDefault() is { } last ? long.Parse(last.Groups[1].Value, CultureInfo.InvariantCulture) / 1e6 : duration;
        var end = heard > 0 ? Math.Min(duration, heard) : duration;
        var segments = new List<SoundSegment>();
        var at = 0d; var silent = false;
        foreach (Match match in Regex.Matches(log, @"silence_(start|end): (-?[0-9.]+)"))
        {
            var time = Math.Clamp(double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture), 0, end);
            if (match.Groups[1].Value == "start") { if (!silent && time - at > 0.1) segments.Add(new SoundSegment(Math.Round(at, 3), Math.Round(time, 3))); silent = true; }
            else { at = time; silent = false; }
        }
        // A silence that runs to the end of the file has a start and no end, or an end at the end.
        if (!silent && end - at > 0.1) segments.Add(new SoundSegment(Math.Round(at, 3), Math.Round(end, 3)));
        return (duration, segments);
    }

    /// <summary>Runs a program and returns its standard output (or its standard error).</summary>
    public static async Task<string> RunAsync(string program, IReadOnlyList<string> arguments, CancellationToken token, bool stderr = false)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException(program + " did not start.");
        var output = process.StandardOutput.ReadToEndAsync(token);
        var error = process.StandardError.ReadToEndAsync(token);
        await process.WaitForExitAsync(token);
        if (process.ExitCode != 0) throw new IOException($"{program} failed: {(await error)[..Math.Min(600, (await error).Length)]}");
        return stderr ? await error : await output;
    }
}

/// <summary>
/// The files a cloud service would fetch from the addresses it is given (the account server's media
/// relay, which refuses here): the test hands each file to the stand-in under its address.
/// </summary>
public sealed class PublishedMedia
{
    private readonly ConcurrentDictionary<string, string> files = new(StringComparer.Ordinal);

    public void Publish(string url, string path) => files[url] = path;

    /// <summary>A local copy of the media at the address: a published file, or else a download.</summary>
    public async Task<string> FetchAsync(string url, string folder, CancellationToken token)
    {
        if (files.TryGetValue(url, out var path)) return path;
        using var client = new HttpClient();
        var file = Path.Combine(folder, Guid.NewGuid().ToString("N") + Path.GetExtension(new Uri(url).AbsolutePath));
        await File.WriteAllBytesAsync(file, await client.GetByteArrayAsync(url, token), token);
        return file;
    }
}

/// <summary>
/// Sends a client's requests for named https hosts (a service's file host) to a stand-in on this
/// machine, keeping the address the client asked for on the answer.
/// </summary>
public sealed class HostMap(Uri standIn) : DelegatingHandler(new SocketsHttpHandler { AllowAutoRedirect = false })
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var original = request.RequestUri!;
        if (original.Scheme != Uri.UriSchemeHttps) return await base.SendAsync(request, cancellationToken);
        request.RequestUri = new Uri(standIn, original.PathAndQuery.TrimStart('/'));
        var response = await base.SendAsync(request, cancellationToken);
        request.RequestUri = original;
        return response;
    }
}
