/*
 * Manages a multi-role dubbing task: a source composition, named roles each bound to a voice, and
 * timed lines, stored as JSON in the task folder and validated on every save and load. Lines are
 * built from captions, optionally after speech recognition and speaker diarization, and roles are
 * rebuilt from the distinct speaker names. Generation mirrors the lines into a reusable dubbing
 * project and synthesizes each sentence in order, saving after each one. It then returns a new
 * composition with the old audio muted, one audio track per role and fresh captions.
 */
using System.IO; using System.Text.Json; namespace VideoWorkbench;
internal sealed class RoleVoice { public string Name { get; set; } = "旁白"; public DubbingVoice Voice { get; set; } = new("male-qn-qingse", "清澈男声", false); }
/// <summary>
/// Start and End are seconds within the original composition. Duration and State are filled in by
/// generation and carried over by FromCaptions when a line keeps its id, text and role.
/// </summary>
internal sealed class RoleLine { public Guid Id { get; set; } = Guid.NewGuid(); public string Text { get; set; } = ""; public string Role { get; set; } = "旁白"; public double Start { get; set; } public double End { get; set; } public double Duration { get; set; } public string State { get; set; } = "未生成"; }
internal sealed class MultiRoleTask {
    public int Version { get; set; } = 1; public CompositionProject Original { get; set; } = new(); public DubbingOptions Options { get; set; } = new() { RequireRewrite = false, Speed = 1.05 }; public List<RoleVoice> Roles { get; set; } = []; public List<RoleLine> Lines { get; set; } = [];
    public bool SeparateSpeakers { get; set; } = true; public string Folder { get; set; } = ""; public string Ratio { get; set; } = "source"; public DubbingProject? Dubbing { get; set; }
    public string FileName => Path.Combine(Folder, "多角色配音.json");
    public void Validate() { Original.Validate(false); Options.Validate();
        // Role names must be unique, non-blank and at most 20 characters, and line ids must be
        // unique. Each line must name an existing role, last at least .034 s, and may end at most
        // .001 s past the original. For example, Start 2.0 with End 2.03 fails.
        if (Version != 1 || !Path.IsPathFullyQualified(Folder) || !CanvasRatios.Values.Contains(Ratio) || Roles.Count > 8 || Roles.Select(r => r.Name).Distinct().Count() != Roles.Count || Roles.Any(r => string.IsNullOrWhiteSpace(r.Name) || r.Name.Length > 20 || r.Voice is null) || Lines.Count > 150 || Lines.Select(l => l.Id).Distinct().Count() != Lines.Count || Lines.Any(l => string.IsNullOrWhiteSpace(l.Text) || l.Text.Length > 1000 || !Roles.Any(r => r.Name == l.Role) || !double.IsFinite(l.Start) || !double.IsFinite(l.End) || l.Start < 0 || l.End - l.Start < .034 || l.End > Original.Duration + .001)) throw new IOException("请检查角色、文字和台词时间；最多8个角色和150句台词。");
        // Each role's voice is checked on a deep copy of Options made by a JSON round trip, so the
        // shared Options keeps its own Voice.
        foreach (var role in Roles) { var json = JsonSerializer.Serialize(Options, JsonStore.Options); var options = JsonSerializer.Deserialize<DubbingOptions>(json, JsonStore.Options)!; options.Voice = role.Voice; options.Validate(); }
        // Only neighbours in start order are compared, with .001 s of tolerance. If the previous
        // line ends at 5.0, a start of 4.9995 passes and 4.998 fails.
        var ordered = Lines.OrderBy(l => l.Start).ToArray(); for (var i = 1; i < ordered.Length; i++) if (ordered[i].Start < ordered[i - 1].End - .001) throw new IOException("台词时间不能重叠，请调整时间或拆分素材。"); }
    /// <summary>
    /// Validation runs before the write, so a task that fails the rules is never saved.
    /// </summary>
    public Task SaveAsync() { Validate(); Directory.CreateDirectory(Folder); return JsonStore.SaveAsync(FileName, this); }
    /// <summary>
    /// Folder is overwritten with the file's own directory, and that full path satisfies the
    /// fully-qualified check in Validate.
    /// </summary>
    internal static async Task<MultiRoleTask> LoadAsync(string path) { var result = await StudioStorage.ReadAsync(path, () => new MultiRoleTask()); result.Folder = Path.GetDirectoryName(Path.GetFullPath(path))!; result.Validate(); return result; }
}
internal static class MultiRoleProduction {
    /// <summary>
    /// Order matters: FromCaptions gives new roles voices by index, with usable cloned voices
    /// listed before catalog voices.
    /// </summary>
    internal static List<DubbingVoice> Voices() => ClonedVoice.Load().Where(v => v.State == "可用").Select(v => new DubbingVoice(v.Id, v.Name + " · 克隆", true)).Concat(TornerexCatalog.Voices.Select(v => new DubbingVoice(v.Item1, v.Item2, false))).ToList();
    /// <summary>
    /// Lines are replaced wholesale. A role that is still named keeps its voice, new names get
    /// voices in turn, and unused roles are dropped. For example, the third distinct name (i = 2)
    /// with five voices gets voices[2]. Saved Duration and State return only when text and role are
    /// unchanged.
    /// </summary>
    internal static void FromCaptions(MultiRoleTask task) { var old = task.Lines.ToDictionary(l => l.Id); task.Lines = [.. CaptionTiming.Project(task.Original).OrderBy(c => c.Start).Select(c => new RoleLine { Id = c.Cue.Id, Text = c.Cue.Text, Role = string.IsNullOrWhiteSpace(c.Cue.Speaker) ? "旁白" : c.Cue.Speaker, Start = c.Start, End = c.End })]; var voices = Voices(); var names = task.Lines.Select(l => l.Role).Distinct().ToArray(); if (names.Length > 8) throw new IOException("识别出的角色超过8个，请先整理说话人名称。"); task.Roles = [.. names.Select((name, i) => task.Roles.FirstOrDefault(r => r.Name == name) ?? new RoleVoice { Name = name, Voice = voices[i % voices.Count] })]; foreach (var l in task.Lines) if (old.TryGetValue(l.Id, out var previous) && previous.Text == l.Text && previous.Role == l.Role) { l.Duration = previous.Duration; l.State = previous.State; } task.Validate(); }
    /// <summary>
    /// Recognition runs only when the original has no caption cues. Diarization extracts the audio,
    /// asks the runtime for segments with speakers set to 0, and writes the speakers into Original
    /// before the lines are rebuilt.
    /// </summary>
    internal static async Task RecognizeRolesAsync(MultiRoleTask task, bool separate, Action<string> progress, CancellationToken token) { if (task.Original.Captions.Cues.Count == 0) task.Original.Captions.Cues = await LocalSpeech.RecognizeAsync(task.Original, Path.Combine(task.Folder, "识别"), LocalSpeech.Models[0], "zh", progress, token); if (separate) { var folder = Path.Combine(task.Folder, "区分角色"); Directory.CreateDirectory(folder); var audio = await AdvancedProduction.AudioAsync(task.Original, folder, token); var result = await AdvancedRuntime.ExecuteAsync(new() { ["action"] = "diarize", ["audio"] = audio, ["speakers"] = 0 }, folder, progress, token); var speakers = JsonSerializer.Deserialize<List<SpeakerSegment>>(result.GetProperty("segments"), AdvancedRuntime.Json) ?? throw new IOException("没有有效的人物发言结果。"); task.Original = AdvancedProduction.ApplySpeakers(task.Original, speakers); } FromCaptions(task); await task.SaveAsync(); }
    /// <summary>
    /// The dubbing project is reused, so sentences with a known id keep their audio. A line is
    /// rejected before synthesis if its estimate exceeds the window by .2 s and it is not cached.
    /// The task is saved before the length check, so a window of 3.0 s accepts 3.04 s of audio but
    /// throws at 3.1 s and keeps the result.
    /// </summary>
    internal static async Task<CompositionProject> GenerateAsync(MultiRoleTask task, IDubbingSpeech speech, Action<string> progress, CancellationToken token) { task.Validate(); if (task.Lines.Count == 0) throw new IOException("请先识别、导入字幕或添加台词。"); if (task.Original.Tracks.Any(t => t.Locked && t.Clips.Count > 0)) throw new IOException("请先解锁需要替换声音的轨道。"); var dubbing = task.Dubbing ?? new DubbingProject { Original = task.Original.Clone(), Folder = task.Folder, Options = task.Options }; dubbing.Options = task.Options; var previous = dubbing.Sentences.ToDictionary(s => s.Id); dubbing.Sentences = [.. task.Lines.Select(line => { var item = previous.GetValueOrDefault(line.Id) ?? new DubbingSentence { Id = line.Id }; item.Text = line.Text; item.Speaker = line.Role; item.VoiceOverride = task.Roles.Single(r => r.Name == line.Role).Voice; return item; })]; task.Dubbing = dubbing; await task.SaveAsync(); foreach (var line in task.Lines) { token.ThrowIfCancellationRequested(); var sentence = dubbing.Sentences.Single(s => s.Id == line.Id); if (DubbingPreflight.EstimateSeconds(line.Text, task.Options.Speed) > line.End - line.Start + .2 && !DubbingPreflight.Cached(dubbing, sentence)) throw new IOException($"{line.Role}的台词预计超过可用画面。请缩短文字、提高语速或延长台词结束时间；尚未提交这句配音。"); progress($"生成 {line.Role} 的配音 · {task.Lines.IndexOf(line) + 1}/{task.Lines.Count}"); await DubbingProduction.GenerateSentenceAsync(dubbing, sentence, speech, token); line.Duration = sentence.Duration; line.State = "已生成"; await task.SaveAsync(); if (line.Duration > line.End - line.Start + .05) throw new IOException($"{line.Role}的配音为{line.Duration:0.##}秒，可用画面只有{line.End - line.Start:0.##}秒。生成结果已保留，请调整文字、语速或时间后继续；不会截断配音。"); }
        // Earlier dubbing tracks are removed, then every remaining track and clip is muted and
        // captions are cleared.
        var result = task.Original.Clone(); result.Tracks.RemoveAll(t => result.DubbingTracks.Contains(t.Id)); result.DubbingTracks.Clear(); foreach (var track in result.Tracks) { track.Muted = true; for (var i = 0; i < track.Clips.Count; i++) track.Clips[i] = track.Clips[i] with { Muted = true }; } result.Captions.Cues.Clear(); result.Captions.Events.Clear();
        // Each caption ends when its audio ends, lasts at least .034 s, and is capped at the
        // original duration. For example, start 10 with 2.5 s of audio gives 12.5, or 12 if the
        // original is 12 s long.
        foreach (var role in task.Roles) { var track = new CompositionTrack { AudioOnly = true, Name = "配音 · " + role.Name }; result.Tracks.Add(track); result.DubbingTracks.Add(track.Id); foreach (var line in task.Lines.Where(l => l.Role == role.Name)) { var sentence = dubbing.Sentences.Single(s => s.Id == line.Id); var info = await new Transcoder().ProbeAsync(sentence.AudioFile!, token); track.Clips.Add(new CompositionClip(sentence.Id, info.Path, info, line.Start, 0, info.Duration, false, (FrameAdjustment?)null, false, .8, 0, 0, 1, "none", (CaptionBinding?)null, default, 0, 0, default, (ColorTreatment?)null, (VisualAnimation?)null)); result.Captions.Cues.Add(new CaptionCue { Id = line.Id, Start = line.Start, End = Math.Min(task.Original.Duration, Math.Max(line.Start + .034, line.Start + info.Duration)), Text = line.Text, Speaker = role.Name }); } }
        // task.Original is left unchanged. The saved task keeps the dubbing project for the next
        // run.
        result.Captions.Style = "speaker"; CaptionBindings.Resolve(result); result.Engaged = true; result.DubbingTask = ""; result.Validate(false); await task.SaveAsync(); return result; }
}
