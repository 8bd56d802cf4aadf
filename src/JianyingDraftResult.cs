/*
 * Immutable record holding a folder, four file strings, a warnings list and a compatibility
 * string, compared by value.
 */
using System.Collections.Generic;

namespace VideoWorkbench;

internal sealed record JianyingDraftResult(
    string Folder,
    string ContentFile,
    string MetaFile,
    string ProjectFile,
    string SubtitleFile,
    IReadOnlyList<string> Warnings,
    string Compatibility);
