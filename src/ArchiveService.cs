/*
 * Data shapes for a project archive. An archive starts at version 1 and holds a composition
 * document plus packed assets, each with its original name, entry, SHA-256 text and byte count.
 * Relink rows pair an original with its replacement.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace VideoWorkbench;

internal sealed class PackedAsset
{
    public string Original { get; set; } = "";
    public string Entry { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Bytes { get; set; }
}

internal sealed class ProjectArchive
{
    public int Version { get; set; } = 1;
    public CompositionDocument Document { get; set; } = new();
    public List<PackedAsset> Assets { get; set; } = [];
}

internal sealed class RelinkRow
{
    public string Original { get; set; } = "";
    public string Replacement { get; set; } = "";
    public string State { get; set; } = "待查找";
}
