/*
 * Defines the data shapes for recording failures as diagnostic events, plus a static facade that
 * forwards each of its calls to one shared V5DiagnosticService instance. That instance is created
 * with a "diagnostics" folder beneath V4Session.Root. Callers build a V5DiagnosticContext to
 * describe where a failure happened. They read back V5DiagnosticSnapshot values, and upload
 * failures surface as V5DiagnosticsTransportException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VideoWorkbench;

/// <summary>
/// TaskId and SourceNumber default to null, so callers can give only a feature and stage.
/// </summary>
internal sealed record V5DiagnosticContext(
    string Feature,
    string Stage,
    Guid? TaskId = null,
    int? SourceNumber = null);

/// <summary>
/// AutomaticUpload is true unless explicitly set to false.
/// </summary>
internal sealed class V5DiagnosticsSettings { public bool AutomaticUpload { get; set; } = true; }

/// <summary>
/// The JsonPropertyName attributes fix the snake_case field names in serialized JSON, whatever the
/// C# property names are. Unset string fields fall back to non-empty placeholders such as "unknown"
/// or "operation-failed" instead of null.
/// </summary>
internal sealed class V5DiagnosticEvent
{
    [System.Text.Json.Serialization.JsonPropertyName("event_id")] public string EventId { get; init; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("version")] public string Version { get; init; } = "5.5.1";
    [System.Text.Json.Serialization.JsonPropertyName("level")] public string Level { get; init; } = "error";
    [System.Text.Json.Serialization.JsonPropertyName("feature")] public string Feature { get; init; } = "unknown";
    [System.Text.Json.Serialization.JsonPropertyName("stage")] public string Stage { get; init; } = "unknown";
    [System.Text.Json.Serialization.JsonPropertyName("task_id")] public string TaskId { get; init; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("error_type")] public string ErrorType { get; init; } = "Exception";
    [System.Text.Json.Serialization.JsonPropertyName("error_code")] public string ErrorCode { get; init; } = "operation-failed";
    [System.Text.Json.Serialization.JsonPropertyName("provider_request_id")] public string ProviderRequestId { get; init; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("provider_task_id")] public string ProviderTaskId { get; init; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("provider_log_id")] public string ProviderLogId { get; init; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("message")] public string Message { get; init; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("occurred_at")] public DateTimeOffset OccurredAt { get; init; }
    /// <summary>
    /// SourceNumber and HttpStatus are plain ints here, so an absent value serializes as 0.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("source_number")] public int SourceNumber { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("http_status")] public int HttpStatus { get; init; }
}

internal sealed class V5DiagnosticSnapshot
{
    public string EventId { get; init; } = "";
    public string Version { get; init; } = "";
    public string Summary { get; init; } = "";
    public string UploadStatus { get; init; } = "";
    public bool Uploaded { get; init; }
    public DateTimeOffset OccurredAt { get; init; }
    public bool LogSaved { get; init; }
}

/// <summary>
/// Deriving from IOException lets existing catch blocks for I/O failures also catch upload errors.
/// </summary>
internal sealed class V5DiagnosticsTransportException : IOException
{
    /// <summary>
    /// Keeps only statuses in the HTTP range 100–599, so 404 stays 404, while 42 or 700 is stored
    /// as 0.
    /// </summary>
    internal V5DiagnosticsTransportException(int httpStatus) : base("诊断摘要上传暂未完成。")
        => HttpStatus = httpStatus is >= 100 and <= 599 ? httpStatus : 0;
    public int HttpStatus { get; }
}

internal static class V5Diagnostics
{
    /// <summary>
    /// The static readonly field is created once per process, on first use of this class, and every
    /// facade member shares it.
    /// </summary>
    private static readonly V5DiagnosticService Service = new(
        Path.Combine(V4Session.Root, "diagnostics"));

    internal static string LogDirectory => Service.LogDirectory;
    internal static string Record(Exception error, V5DiagnosticContext context) => Service.Record(error, context);
    internal static V5DiagnosticSnapshot GetSnapshot(string? eventId = null) => Service.GetSnapshot(eventId);
    internal static V5DiagnosticsSettings ReadSettings() => Service.ReadSettings();
    internal static Task SetAutomaticUploadAsync(bool value, CancellationToken token = default)
        => Service.SetAutomaticUploadAsync(value, token);
    internal static Task UploadAsync(string eventId, CancellationToken token = default)
        => Service.UploadAsync(eventId, token);
    /// <summary>
    /// Both delegates are nullable. The sender receives a string, a batch of events and a
    /// cancellation token, and returns a list of strings.
    /// </summary>
    internal static void Configure(Func<string>? currentAccountScope,
        Func<string, IReadOnlyList<V5DiagnosticEvent>, CancellationToken, Task<IReadOnlyList<string>>>? send)
        => Service.Configure(currentAccountScope, send);
    internal static void AccountChanged() => Service.AccountChanged();
    internal static void Shutdown() => Service.Shutdown();
}
