/*
 * Keeps the user's cloned-voice records in a JSON file named my-voices.json under V4Session.Root.
 * Load reads and checks that file, and SaveAsync writes the whole list back through JsonStore.
 */
namespace VideoWorkbench;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Each record starts with a fresh generated Id, a default name and state, and the current UTC
/// time.
/// </summary>
public sealed class ClonedVoice
{
    public string Id { get; set; } = "voice_" + Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "我的声音";
    public string State { get; set; } = "未上传";
    public string SampleHash { get; set; } = "";
    public string SampleFile { get; set; } = "";
    public long FileId { get; set; } = 0;
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    public string AccountHash { get; set; } = "";
    public override string ToString() => Name + " · " + State;
    public static string PathName => Path.Combine(V4Session.Root, "my-voices.json");
    public static List<ClonedVoice> Load()
    {
        // A missing file is not an error and yields an empty catalog.
        if (!File.Exists(PathName)) return new List<ClonedVoice>();
        List<ClonedVoice> value = JsonSerializer.Deserialize<List<ClonedVoice>>(File.ReadAllText(PathName), JsonStore.Options) ?? throw new IOException("声音目录为空。");
        // One failing entry rejects the whole list rather than being skipped. The limits are at
        // most 100 entries, and Ids that start with a letter and end with a letter or digit, 8–256
        // characters in all. The default "voice_" plus 32 hex digits is 38 characters and passes.
        return value.Count <= 100 && value.All(v => Regex.IsMatch(v.Id, "^[A-Za-z][A-Za-z0-9_-]{6,254}[A-Za-z0-9]$") && !string.IsNullOrWhiteSpace(v.Name) && v.Name.Length <= 60) ? value : throw new IOException("声音目录格式无效。");
    }
    /// <summary>
    /// The directory is created first so that the first save works on a fresh profile.
    /// </summary>
    public static Task SaveAsync(List<ClonedVoice> voices) { Directory.CreateDirectory(Path.GetDirectoryName(PathName)!); return JsonStore.SaveAsync(PathName, voices); }
}
