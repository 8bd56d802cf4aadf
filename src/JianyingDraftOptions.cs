/*
 * Holds draft export settings: a name, and whether media is copied (on by default).
 */
using System.Text.Json;

namespace VideoWorkbench;

internal sealed class JianyingDraftOptions
{
	public bool CopyMedia { get; set; } = true;
	public string Name { get; set; } = "";
}
