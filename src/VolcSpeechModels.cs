/*
 * Defines the settings, credentials, voice list, request, result and failure shapes for a speech
 * service, along with the checks that guard them. Settings are loaded from a JSON file under
 * V4Session.Root and validated. ReadCredentials combines them with a secret that it fetches from
 * CredentialStore under a target chosen by AuthMode. Synthesis requests check their voice against
 * the fixed catalog, so the voice and the language must agree. Recognition failures are turned
 * into display text, and SafeText masks links and credential-like values in that text before
 * anything is shown.
 */
using System.IO;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace VideoWorkbench;

/// <summary>
/// Because Secret carries JsonIgnore, serializing this object never writes the secret, and ToString
/// returns a fixed label.
/// </summary>
internal sealed class VolcSpeechCredentials
{
    public string AuthMode { get; set; } = "api-key";
    public string AppId { get; set; } = "";
    [JsonIgnore] public string Secret { get; set; } = "";

    internal void Validate()
    {
        // AuthMode must be exactly "api-key" or "legacy". The secret must be 8 to 1200 characters
        // with no whitespace or control characters. ReadCredentials trims the secret first, so
        // only inner whitespace fails here.
        if (AuthMode is not ("api-key" or "legacy") ||
            Secret.Length is < 8 or > 1200 || Secret.Any(char.IsWhiteSpace) || Secret.Any(char.IsControl))
            throw new IOException("请配置有效的火山豆包语音凭据，语音服务凭据与方舟、音乐、MediaKit 凭据不同。");
        // Only legacy mode needs an AppId here: 1 to 32 ASCII digits. In api-key mode, AppId is
        // not checked at all.
        if (AuthMode == "legacy" && (AppId.Length is < 1 or > 32 || !AppId.All(char.IsAsciiDigit)))
            throw new IOException("旧版豆包语音需要同一应用的数字 APP ID 和 Access Token。");
    }

    public override string ToString() => "火山豆包语音凭据（密钥已隐藏）";
}

/// <summary>
/// Holds only the non-secret settings; the secret itself is stored in CredentialStore under one of
/// the two targets below.
/// </summary>
internal sealed class VolcSpeechSettings
{
    internal const string ApiKeyTarget = "MaShangBaoLiangV5/VolcSpeech/ApiKey";
    internal const string AccessTokenTarget = "MaShangBaoLiangV5/VolcSpeech/AccessToken";
    public string AuthMode { get; set; } = "api-key";
    public string AppId { get; set; } = "";
    internal static string ConfigPath => Path.Combine(V4Session.Root, "volc-speech.json");

    internal void Validate()
    {
        // Unlike the credentials check, this allows an empty AppId in api-key mode, but any AppId
        // given must be at most 32 ASCII digits. An AppId of "" passes with "api-key" and throws
        // with "legacy".
        if (AuthMode is not ("api-key" or "legacy") || AppId.Length > 32 ||
            AppId.Any(value => !char.IsAsciiDigit(value)) || (AuthMode == "legacy" && AppId.Length == 0))
            throw new IOException("火山语音配置无效；旧版需要数字 APP ID，新版只需语音控制台 API Key。");
    }

    internal static VolcSpeechSettings Load()
    {
        // A missing file is not an error; it yields the defaults, which are api-key mode with an
        // empty AppId.
        if (!File.Exists(ConfigPath)) return new VolcSpeechSettings();
        // The 16,000-byte size cap is checked before the file is read.
        if (new FileInfo(ConfigPath).Length > 16_000) throw new IOException("火山语音配置超过容量，请在 AI 服务设置中重新配置。");
        // A file containing JSON null deserializes to null, which is turned into an exception
        // here.
        var value = System.Text.Json.JsonSerializer.Deserialize<VolcSpeechSettings>(File.ReadAllText(ConfigPath), JsonStore.Options)
            ?? throw new IOException("火山语音配置为空。");
        // Validating after the load means a hand-edited file with bad values throws instead of
        // being used.
        value.Validate();
        return value;
    }

    internal async Task SaveAsync(CancellationToken token = default)
    {
        // Validating before the directory is created means invalid settings never reach the disk.
        Validate();
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        await JsonStore.SaveAsync(ConfigPath, this, token);
    }

    /// <summary>
    /// Blocks the caller on SaveAsync with no cancellation token.
    /// </summary>
    internal void Save() => SaveAsync().GetAwaiter().GetResult();

    internal VolcSpeechCredentials ReadCredentials()
    {
        // The settings are checked first so that AuthMode is a known value before it selects the
        // store target.
        Validate();
        var credentials = new VolcSpeechCredentials
        {
            AuthMode = AuthMode,
            AppId = AppId,
            Secret = CredentialStore.Load(AuthMode == "legacy" ? AccessTokenTarget : ApiKeyTarget).Trim()
        };
        credentials.Validate();
        return credentials;
    }
}

internal sealed record VolcSpeechVoice(string Id, string Name, string Language, string Description)
{
    /// <summary>
    /// Returning Name means a displayed voice shows its label rather than its Id.
    /// </summary>
    public override string ToString() => Name;
}

internal static class VolcSpeechVoiceCatalog
{
    internal const string OfficialUrl = "https://docs.volcengine.com/docs/DoubaoVoice/Tonelist-1?lang=zh";

    /// <summary>
    /// Order matters because Default takes the first entry of each language: "zh" gives
    /// zh_male_m191_uranus_bigtts and "en" gives en_male_david_uranus_bigtts.
    /// </summary>
    internal static IReadOnlyList<VolcSpeechVoice> All { get; } = Array.AsReadOnly<VolcSpeechVoice>(
    [
        new("zh_male_m191_uranus_bigtts", "云舟 2.0 · 中文男声", "zh", "普通话男声，支持语气指令；适合先试听剧情解说。"),
        new("zh_male_taocheng_uranus_bigtts", "小天 2.0 · 中文男声", "zh", "普通话男声，支持语气指令。"),
        new("zh_female_vv_uranus_bigtts", "Vivi 2.0 · 中文女声", "zh", "普通话女声，支持语气指令。"),
        new("zh_female_xiaohe_uranus_bigtts", "小何 2.0 · 中文女声", "zh", "普通话女声，支持语气指令。"),
        new("en_male_david_uranus_bigtts", "David · English", "en", "美式英语男声，官方列为通用、有声阅读场景。"),
        new("en_male_bruce_uranus_bigtts", "Adrian · English", "en", "美式英语男声，官方列为通用、视频配音场景。"),
        new("en_female_jane_uranus_bigtts", "Jane · English", "en", "美式英语女声，官方列为视频配音场景。")
    ]);

    /// <summary>
    /// Returns null when no Id matches, despite the null-forgiving operator, so callers must check,
    /// as the synthesis Validate does.
    /// </summary>
    internal static VolcSpeechVoice Find(string id) => All.FirstOrDefault(value => value.Id == id)!;
    internal static VolcSpeechVoice[] ForLanguage(string language)
    {
        // Any language other than "zh" or "en" throws, and so does Default for that language.
        if (language is not ("zh" or "en")) throw new ArgumentException("请选择中文或 English 音色。");
        return [.. All.Where(value => value.Language == language)];
    }
    internal static VolcSpeechVoice Default(string language) => ForLanguage(language)[0];
}

internal sealed class VolcSpeechSynthesisRequest
{
    public string Text { get; set; } = "";
    public string VoiceId { get; set; } = "zh_male_m191_uranus_bigtts";
    public string Language { get; set; } = "zh";
    public string Instruction { get; set; } = "";
    public int SpeechRate { get; set; } // 有效范围 -50 至 100
    /// <summary>
    /// The default of 180 sits inside the 0.2 to 300 range that Validate accepts.
    /// </summary>
    public double MaximumSeconds { get; set; } = 180;

    internal void Validate()
    {
        var voice = VolcSpeechVoiceCatalog.Find(VoiceId);
        // Length is counted in runes, so a surrogate pair counts as one, up to 1000, and
        // separately capped at 8000 UTF-8 bytes. Tab, LF and CR are allowed; any other control
        // character is rejected.
        bool unsupported = string.IsNullOrWhiteSpace(Text) || Text.EnumerateRunes().Count() > 1000 ||
            System.Text.Encoding.UTF8.GetByteCount(Text) > 8000 || Text.Any(value => char.IsControl(value) && value is not '\t' and not '\n' and not '\r');
        if (unsupported)
            throw new IOException("每段火山旁白需要 1 至 1000 个字符，不能包含异常控制字符。");
        // The voice's language must equal Language, so keeping the default VoiceId while setting
        // Language to "en" fails here.
        if (Language is not ("zh" or "en") || voice is null || voice.Language != Language || SpeechRate is < -50 or > 100 ||
            Instruction.Length > 600 || Instruction.Any(char.IsControl) || !double.IsFinite(MaximumSeconds) || MaximumSeconds is < 0.2 or > 300)
            throw new IOException("火山旁白音色、语种、语速、风格指令或时长上限无效。");
        // The range U+3400 to U+9FFF covers CJK Extension A and the CJK Unified Ideographs.
        if (Language == "en" && Text.Any(value => value is >= '\u3400' and <= '\u9FFF'))
            throw new IOException("英文成片不能使用中文旁白正文。");
    }
}

internal sealed class VolcSpeechWord
{
    public string Text { get; set; } = "";
    public double Start { get; set; }
    public double End { get; set; }
    public string Speaker { get; set; } = "";
    public double Confidence { get; set; }
}

internal sealed class VolcSpeechUtterance
{
    public string Text { get; set; } = "";
    public double Start { get; set; }
    public double End { get; set; }
    public string Speaker { get; set; } = "";
    public List<VolcSpeechWord> Words { get; set; } = [];
}

internal sealed class VolcSpeechSynthesisResult
{
    public string AudioPath { get; set; } = "";
    public string AudioHash { get; set; } = "";
    public VideoInfo? Info { get; set; }
    public int BilledCharacters { get; set; }
    public List<VolcSpeechWord> Words { get; set; } = [];
    public string RawPath { get; set; } = "";
    public string RawHash { get; set; } = "";
    public string ReceiptPath { get; set; } = "";
    public string ReceiptHash { get; set; } = "";
    public string RequestId { get; set; } = "";
    public bool Reused { get; set; }
}

internal sealed class VolcSpeechRecognitionRequest
{
    public string PublicAudioUrl { get; set; } = "";
    public string SourceHash { get; set; } = "";
    public double DurationSeconds { get; set; }
    public string Format { get; set; } = "mp3";
    public int SampleRate { get; set; } = 16000;
    public string Language { get; set; } = "auto";
    public bool SeparateSpeakers { get; set; } = true;
    public string AttemptId { get; set; } = "";       // 重新识别的独立编号
    public bool ResumeOnly { get; set; }

    internal void Validate()
    {
        // SourceHash must be 64 hex digits in either case. Duration must be in (0, 1800] seconds,
        // and SampleRate must be one of the listed rates.
        if (SourceHash.Length != 64 || !SourceHash.All(Uri.IsHexDigit) || !double.IsFinite(DurationSeconds) || DurationSeconds <= 0 || DurationSeconds > 1_800
            || Format is not ("mp3" or "wav" or "ogg") || SampleRate is not (8_000 or 16_000 or 22_050 or 24_000 or 32_000 or 44_100 or 48_000)
            || Language is not ("auto" or "zh" or "en"))
            throw new IOException("火山录音识别需要可追溯来源、30 分钟内单音轨及有效语种设置。");
        // An empty AttemptId is accepted. A non-empty one must parse in the 32-digit "N" GUID
        // format and must not be Guid.Empty, and a null one always throws.
        if (AttemptId is null || (AttemptId.Length > 0 && (!Guid.TryParseExact(AttemptId, "N", out var attempt) || attempt == Guid.Empty)))
            throw new IOException("火山重新识别需要明确保存的独立尝试编号。");
        // URL checks are delegated and run last, after every local field has passed.
        VolcMediaKitClient.ValidatePublicUrl(PublicAudioUrl);
    }
}

internal sealed class VolcSpeechRecognitionResult
{
    public string Text { get; set; } = "";
    public List<VolcSpeechUtterance> Utterances { get; set; } = [];
    public double DurationSeconds { get; set; }
    public string Language { get; set; } = "";
    public bool NoSpeech { get; set; }
    public string RawPath { get; set; } = "";
    public string RawHash { get; set; } = "";
    public string ReceiptPath { get; set; } = "";
    public string ReceiptHash { get; set; } = "";
    public string RequestId { get; set; } = "";
    public bool Reused { get; set; }
}

internal sealed class VolcSpeechRecognitionFailure
{
    public string StatusCode { get; set; } = "";
    public string Message { get; set; } = "";
    public int HttpStatus { get; set; }
    public bool CanRetry { get; set; }
    public string RequestId { get; set; } = "";
    public string ProviderTaskId { get; set; } = "";
    public string LogId { get; set; } = "";
    public string ReceiptPath { get; set; } = "";
    public string ReceiptHash { get; set; } = "";
    public string RawPath { get; set; } = "";
    public string RawHash { get; set; } = "";

    /// <summary>
    /// CanRetry picks the prefix. If Message is empty after SafeText cleaning, fixed fallback
    /// wording replaces it.
    /// </summary>
    [JsonIgnore] public string Summary => (CanRetry ? "火山对白识别未完成：" : "火山对白识别状态仍需核对：") +
        (SafeText(Message, 500).Length == 0 ? "上游未提供可安全展示的错误说明。" : SafeText(Message, 500));
    /// <summary>
    /// The first matching branch wins. A non-retryable record gets the keep-the-original text. Then
    /// come auth cues (401, 403 or auth words), quota cues (402 or balance words), the three listed
    /// status codes, and finally the generic text. For example, a retryable 403 whose message
    /// mentions quota still gets the permissions advice.
    /// </summary>
    [JsonIgnore] public string Guidance => !CanRetry
        ? "原任务和答复已保留。只能核对或查询原任务，不能把状态未知的请求当成新任务重新收费。"
        : (HttpStatus is 401 or 403 || (Message ?? "").ToLowerInvariant().Contains("auth", StringComparison.Ordinal) || (Message ?? "").ToLowerInvariant().Contains("permission", StringComparison.Ordinal) || (Message ?? "").Contains("权限", StringComparison.Ordinal) || (Message ?? "").Contains("认证", StringComparison.Ordinal))
        ? "请先核对火山语音服务是否开通、凭据和使用权限，再选择“重新识别”。重新识别会创建独立任务，可能产生新的费用。"
        : (HttpStatus == 402 || (Message ?? "").ToLowerInvariant().Contains("quota", StringComparison.Ordinal) || (Message ?? "").ToLowerInvariant().Contains("balance", StringComparison.Ordinal) || (Message ?? "").Contains("余额", StringComparison.Ordinal) || (Message ?? "").Contains("额度", StringComparison.Ordinal))
        ? "请先核对火山语音余额和服务额度，再选择“重新识别”。旧请求与费用记录保留，新识别需要重新确认费用。"
        : StatusCode is "45000002" or "45000132" or "45000151"
        ? "请检查原视频是否有完整音轨、音频格式和大小是否符合火山要求。修正原因后可选择“重新识别”，新任务可能产生费用。"
        : "这次识别已明确被拒绝或终止。请先核对原因，再选择“重新识别”并确认可能产生的新费用；旧任务和已有结果保留。";
    /// <summary>
    /// Empty entries are filtered out, so the task-id and log-id lines disappear when those values
    /// are missing or invalid. An HTTP status outside 100 to 599, including 0, is shown as not
    /// provided.
    /// </summary>
    [JsonIgnore] public string Details => string.Join(Environment.NewLine, new[]
    {
        Summary,
        "状态码：" + (ValidCode(StatusCode) ? StatusCode : "未提供") + "；HTTP：" + (HttpStatus is < 100 or > 599 ? "未提供" : HttpStatus.ToString(System.Globalization.CultureInfo.InvariantCulture)),
        Guid.TryParse(RequestId, out _) ? "请求编号：" + RequestId : "请求编号未通过校验。",
        Guid.TryParse(ProviderTaskId, out _) ? "上游任务编号：" + ProviderTaskId : "",
        SafeText(LogId, 160).Length == 0 ? "" : "日志编号：" + SafeText(LogId, 160),
        Guidance
    }.Where(value => value.Length > 0));

    /// <summary>
    /// Accepts exactly eight ASCII digits; Unicode digits from other scripts are rejected.
    /// </summary>
    internal static bool ValidCode(string? value) => value is not null && value.Length == 8 && value.All(character => character is >= '0' and <= '9');

    internal void Validate()
    {
        // The null check comes first because JSON null can assign null to these string properties,
        // and the later length checks would then throw NullReferenceException.
        if (StatusCode is null || Message is null || RequestId is null || ProviderTaskId is null || LogId is null ||
            ReceiptPath is null || ReceiptHash is null || RawPath is null || RawHash is null)
            throw new IOException("火山识别失败记录包含空字段，不能作为重新识别凭据。");
        // Because && binds tighter than ||, the first clause reads as non-empty and not ValidCode.
        // Empty values are accepted for most fields, but any non-empty value must be well-formed.
        if (StatusCode.Length > 0 && !ValidCode(StatusCode) || HttpStatus is not (0 or >= 100 and <= 599) || Message.Length > 500 || RequestId.Length > 64 || ProviderTaskId.Length > 64 ||
            LogId.Length > 160 || ReceiptPath.Length > 32_768 || RawPath.Length > 32_768 || (RequestId.Length > 0 && !Guid.TryParse(RequestId, out _)) ||
            (ProviderTaskId.Length > 0 && !Guid.TryParse(ProviderTaskId, out _)) || (ReceiptHash.Length > 0 && !ValidHash(ReceiptHash)) ||
            (RawHash.Length > 0 && !ValidHash(RawHash)) || ReceiptPath.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || RawPath.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            throw new IOException("火山识别失败记录的状态、文字或凭据容量无效。");
        // A retryable record must carry a non-empty RequestId GUID, both hashes and fully
        // qualified paths, so that a new attempt can point back to the saved original.
        if (CanRetry && (!Guid.TryParse(RequestId, out var request) || request == Guid.Empty || !ValidHash(ReceiptHash) || !ValidHash(RawHash) || !Path.IsPathFullyQualified(ReceiptPath) || !Path.IsPathFullyQualified(RawPath)))
            throw new IOException("重新识别需要完整的原请求编号与已保存失败答复凭据。");
    }

    private static bool ValidHash(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Matches "bearer " plus a token, or an api-key, access-key, secret or authorization label
    /// followed by ":" or "=" and a value. The value ends at whitespace, a comma, a semicolon or a
    /// quote.
    /// </summary>
    private const string SensitiveValuePattern = @"\b(?:bearer\s+|(?:api[-_ ]?key|access[-_ ]?key|secret|authorization)\s*[:=]\s*)[^\s,;""']+";
    internal static string SafeText(string? value, int maximum = 500)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        // Links are masked first, then credentials, then runs of control, format and whitespace
        // characters collapse to one space. For example, "api_key=abc def" becomes "[凭据已隐藏] def".
        string text = Regex.Replace(value, @"https?://[^\s<>""']+", "[链接已隐藏]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        text = Regex.Replace(text, SensitiveValuePattern, "[凭据已隐藏]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        text = Regex.Replace(text, @"[\p{Cc}\p{Cf}\s]+", " ", RegexOptions.CultureInvariant).Trim();
        // Truncation applies after cleaning, so the maximum limits the text that is actually
        // shown.
        return text.Length <= maximum ? text : text[..maximum];
    }
}

/// <summary>
/// The exception message is taken from Summary at construction, and the full record stays available
/// through Failure.
/// </summary>
internal sealed class VolcSpeechRecognitionFailedException(VolcSpeechRecognitionFailure failure) : IOException(failure.Summary)
{
    public VolcSpeechRecognitionFailure Failure { get; } = failure;
}
