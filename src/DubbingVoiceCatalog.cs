namespace VideoWorkbench;

/// <summary>A voice with the language and kind the voice filters use.</summary>
internal sealed record DubbingVoiceEntry(DubbingVoice Voice, string Language, string Use)
{
    public override string ToString() => Voice.Name + " · " + Use;
}

/// <summary>
/// The searchable voice list of the mix dialogs: the available voices plus voices already chosen
/// in a task, each tagged with a language and a kind.
/// </summary>
internal static class DubbingVoiceCatalog
{
    internal const string All = "全部";
    internal static readonly string[] Languages = [All, "中文"];
    internal static readonly string[] Uses = [All, "男声", "女声", "我的声音", "其他"];

    /// <summary>
    /// Voices in keep that the list lacks (same id and provider) are appended, so a saved choice
    /// stays selectable.
    /// </summary>
    internal static IEnumerable<DubbingVoiceEntry> Available(IEnumerable<DubbingVoice> keep)
    {
        var voices = DubbingVoices.Available().ToList();
        foreach (var voice in keep.Where(v => v is not null))
            if (!voices.Any(v => v.Id == voice.Id && v.Official == voice.Official)) voices.Add(voice);
        return voices.Select(voice => new DubbingVoiceEntry(voice, "中文",
            voice.Official ? "我的声音" : voice.Name.Contains("男声") ? "男声" : voice.Name.Contains("女声") ? "女声" : "其他")).ToList();
    }

    internal static bool Matches(DubbingVoiceEntry entry, string search, string language, string use)
        => (string.IsNullOrWhiteSpace(search) || entry.Voice.Name.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase) || entry.Voice.Id.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase))
            && (language == All || entry.Language == language)
            && (use == All || entry.Use == use);
}
