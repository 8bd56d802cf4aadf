/*
 * Defines immutable records for an update release's metadata and for a payload string paired with
 * its signature.
 */
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace VideoWorkbench;

/// <summary>
/// When omitted, FilesUrl and FilesSha256 default to null and FilesBytes to zero.
/// </summary>
internal sealed record UpdateRelease(
    string Product,
    string Version,
    string Url,
    long Bytes,
    string Sha256,
    string Notes,
    string PublishedAt,
    string? FilesUrl = null,
    long FilesBytes = 0,
    string? FilesSha256 = null);

internal sealed record UpdateEnvelope(string Payload, string Signature);
