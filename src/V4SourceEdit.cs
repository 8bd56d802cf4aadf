/*
 * Checks short-drama story-cut plans, places picture fades, sets the gain on source audio and
 * fingerprints those audio choices, and applies the output aspect ratio. In V4LowCostSourceEdit,
 * ValidatePlan calls ValidatePolicy first and then checks the shot identifiers against the
 * session's sources and shots, throwing IOException on any failure. V4MixTransitions.Apply
 * rewrites the clip animations on one picture track, while Count predicts the joins from the
 * session plan using similar duration and continuity thresholds. V4OriginalSound validates its
 * options before adjusting a source clip, and V4OutputSettings works on a clone so the caller's
 * document stays unchanged.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace VideoWorkbench;

/// <summary>Validates the opt-in, stable-story source cut policy.</summary>
internal static class V4LowCostSourceEdit
{
    internal const string Strategy = "source-story-v1";
    /// <summary>Normative planning contract injected only by the story-cut policy.</summary>
    internal const string Instruction = "只使用当前视频或用户明确确认为同一短剧的分集组内的真实动态镜头，不混合未经确认的剧集。保留原声时按分集列表顺序和原时间选择完整对白及必要上下文；启用新解说后才允许有说明的叙述重排。目标时长是参考，不机械删除已经选定的起因、回应或结尾来凑时长。";

    /// <summary>
    /// The policy is on only for an exact match with Strategy, so a null strategy means it is off.
    /// </summary>
    internal static bool Enabled(V4ShortDramaSession session) => session.SourceEditStrategy == Strategy;

    internal static void ValidatePolicy(V4ShortDramaSession session)
    {
        // A null strategy passes, and any other unknown strategy is rejected. When the policy is
        // on, the session needs 1 to 10 sources, the story-cut mode, confirmed episodes if there
        // is more than one source, and source numbers that are exactly 1..N in any order: 2,1,3
        // passes, but 1,2,4 fails.
        if ((session.SourceEditStrategy is not null && session.SourceEditStrategy != Strategy) ||
            (Enabled(session) && (session.Sources.Count is < 1 or > 10 || session.Mode != "剧情精剪" ||
            session.Sources.Count > 1 && session.EpisodesConfirmed != true ||
            !session.Sources.Select(source => source.Number).Order().SequenceEqual(Enumerable.Range(1, session.Sources.Count)))))
            throw new IOException("真实剧情混剪支持1至10集；多集需要确认属于同一短剧并核对集序，原任务保持不变。");
    }

    internal static void ValidatePlan(V4ShortDramaSession session, IReadOnlyList<Guid> identifiers)
    {
        ValidatePolicy(session);
        // When the policy is off, no plan checks run once the strategy itself has passed.
        if (!Enabled(session)) return;
        // Duplicate identifiers are rejected rather than being used to pad the duration.
        if (identifiers.Count is < 1 or > 24 || identifiers.Distinct().Count() != identifiers.Count)
            throw new IOException("真实剧情混剪需要1至24个不同片段，不重复范围凑时长。");
        var sources = session.Sources.ToDictionary(source => source.Id);
        // The shots keep the caller's plan order. SingleOrDefault also throws if two shots share
        // an id.
        var shots = identifiers.Select(id => session.Shots.SingleOrDefault(shot => shot.Id == id) ?? throw new IOException("编排引用的片段不存在，不能继续使用旧建议。")).ToArray();
        if (shots.Any(shot => !sources.ContainsKey(shot.SourceId))) throw new IOException("片段没有可核对的分集来源。");
        // This sorts the shots chronologically by episode number, then start, then end. It is the
        // reference order for the range checks, the no-narration order check and span merging.
        var ordered = shots.OrderBy(shot => sources[shot.SourceId].Number).ThenBy(shot => shot.Start).ThenBy(shot => shot.End).ToArray();
        for (var index = 0; index < ordered.Length; index++)
        {
            var shot = ordered[index];
            var source = sources[shot.SourceId];
            // Times must be finite, and a shot may end at most 1 ms past the source duration. A
            // shot must last at least .97 of a 30 fps frame (about 0.032 s), and it may not start
            // before the previous shot from the same source ends. For example, with the previous
            // shot ending at 10.0, a start of 9.9995 passes and 9.99 fails.
            if (!double.IsFinite(shot.Start) || !double.IsFinite(shot.End) || shot.Start < 0 || shot.End > source.Info.Duration + .001 ||
                shot.Seconds < .97 / 30.0 ||
                index > 0 && shot.SourceId == ordered[index - 1].SourceId && shot.Start < ordered[index - 1].End - .001)
                throw new IOException("编排来源、时间范围或重叠检查未通过，不会混人、越界或重复画面。");
        }
        // At least one shot must strictly overlap a dialogue cue from its own source.
        if (!shots.Any(shot => V4ShortDramaCloud.Dialogue(sources[shot.SourceId]).Any(cue => cue.Start < shot.End && cue.End > shot.Start)))
            throw new IOException("尚无可追溯的对白，不能把画面抽样当作完整剧情依据。");
        // With narration and V5 transition narration enabled, the order and sentence-boundary
        // checks are skipped. With narration but without that feature, the order check is skipped
        // and the boundary checks still run.
        if (session.NarrationRequested && !V5TransitionNarration.Enabled(session)) return;
        // Without narration, the plan order must equal the chronological order.
        if (!session.NarrationRequested && !ordered.Select(shot => shot.Id).SequenceEqual(shots.Select(shot => shot.Id)))
            throw new IOException("跳过AI解说时必须保留原对白顺序，不能把叙述重排直接用于原声。");
        // Shots from the same source that touch or overlap merge into one span, so a cue crossing
        // the join between them is not flagged; for example, 5–8 and 8–12 become 5–12.
        var spans = new List<(Guid Source, double Start, double End)>();
        foreach (var shot in ordered)
        {
            if (spans.Count > 0 && shot.SourceId == spans[^1].Source && shot.Start <= spans[^1].End + .001)
                spans[^1] = (shot.SourceId, spans[^1].Start, Math.Max(spans[^1].End, shot.End));
            else spans.Add((shot.SourceId, shot.Start, shot.End));
        }
        // A cue counts as cut when it reaches more than 40 ms inside the span and sticks out more
        // than 40 ms past either edge. With span 5–12, a cue at 11.5–12.3 throws, while one at
        // 11.5–12.03 passes.
        foreach (var span in spans)
            if (V4ShortDramaCloud.Dialogue(sources[span.Source]).Any(cue => cue.Start < span.End - .04 && cue.End > span.Start + .04 && (cue.Start < span.Start - .04 || cue.End > span.End + .04)))
                throw new IOException("片段边界切断已识别的对白，请保留完整句子；不会截句凑时长。");
    }

    internal static void RequireReadyAudio(V4ShortDramaSession session)
    {
        // This applies only to story-cut sessions with narration. The audio rebuild must exist and
        // be in its completed state.
        if (!Enabled(session) || !session.NarrationRequested) return;
        var audio = session.AudioRebuild;
        if (audio is null || audio.State != "已完成")
            throw new IOException("已选择AI剧情解说，但新混音尚未完成；不会把重排镜头误配为原声。请先继续一键处理，或新建跳过解说的任务。");
    }
}

/// <summary>Applies the separate, default-off visual transition editorial policy.</summary>
internal static class V4MixTransitions
{
    internal static void Validate(string mode)
    {
        // Accepts null, "none" or "fade"; any other mode throws.
        if (mode is not (null or "none" or "fade")) throw new IOException("请选择短淡出淡入转场，或关闭转场。");
    }

    /// <summary>
    /// Two clips join when they abut on the timeline within 1 ms and both last at least 0.3 s. They
    /// must also come from different sources (the path is compared case-insensitively) or skip more
    /// than one 30 fps frame of source time. For the same source with the left clip ending at 12.0,
    /// a right clip starting at 12.02 gets no fade and one starting at 12.5 does.
    /// </summary>
    private static bool Join(CompositionClip left, CompositionClip right) =>
        Math.Abs(left.TimelineEnd - right.At) <= 0.001 && left.Duration >= .3 && right.Duration >= .3 &&
        (!string.Equals(left.Source, right.Source, StringComparison.OrdinalIgnoreCase) ||
         Math.Abs(left.End - right.Start) > 1 / 30.0);

    /// <summary>
    /// Returns the number of faded joins, which is 0 unless the mode is "fade". Single throws if
    /// the track id is absent or repeated.
    /// </summary>
    internal static int Apply(CompositionDocument document, Guid pictureTrack, string mode, V4ShortDramaSession? session = null)
    {
        Validate(mode);
        if (mode != "fade") return 0;
        var track = document.Project.Tracks.Single(item => item.Id == pictureTrack);
        var clips = track.Clips.OrderBy(clip => clip.At).ToArray();
        var incoming = new HashSet<Guid>();
        var outgoing = new HashSet<Guid>();
        var count = 0;
        for (var index = 1; index < clips.Length; index++)
        {
            // When a session is given, FadeJoin is asked for each join, with the index counted in
            // clip order sorted by time.
            if (Join(clips[index - 1], clips[index]) && (session is null || V5Picture.FadeJoin(session, index)))
            {
                outgoing.Add(clips[index - 1].Id);
                incoming.Add(clips[index].Id);
                count++;
            }
        }
        track.Clips = track.Clips.Select(clip =>
        {
            if (!incoming.Contains(clip.Id) && !outgoing.Contains(clip.Id)) return clip;
            // The fade lasts 0.1 s or a quarter of the clip, whichever is shorter; a 0.3 s clip
            // gets 0.075 s.
            var seconds = Math.Min(.1, clip.Duration / 4);
            // A clip with no animation starts from fixed default values. A clip touched here has
            // its other fade side reset to 0, and a middle clip can get both fades.
            var animation = clip.Animation ?? new VisualAnimation(0, 0, 0, 0, 1, 1, 0, 0, true, 0, 0);
            return clip with { Animation = animation with { FadeIn = incoming.Contains(clip.Id) ? seconds : 0, FadeOut = outgoing.Contains(clip.Id) ? seconds : 0 } };
        }).ToList();
        return count;
    }

    /// <summary>
    /// Predicts the fade count from the plan without a document. Unlike Apply, it consults FadeJoin
    /// only when SmartTransitions is true. It compares SourceId rather than the source path, and it
    /// does not check timeline abutment.
    /// </summary>
    internal static int Count(V4ShortDramaSession session)
    {
        if (session.TransitionMode != "fade") return 0;
        // Single throws if a plan id has no matching shot.
        var shots = session.Plan.Select(id => session.Shots.Single(shot => shot.Id == id)).ToArray();
        return Enumerable.Range(1, Math.Max(0, shots.Length - 1)).Count(index =>
            (session.Editorial?.Options.Picture?.SmartTransitions != true || V5Picture.FadeJoin(session, index)) &&
            shots[index - 1].Seconds >= .3 && shots[index].Seconds >= .3 &&
            (shots[index - 1].SourceId != shots[index].SourceId || Math.Abs(shots[index - 1].End - shots[index].Start) > 1 / 30.0));
    }
}

/// <summary>Persisted, opt-in settings for source-derived original sound.</summary>
internal sealed class V4OriginalSoundOptions
{
    /// <summary>
    /// The default base gain is 0.18, which is within the 0.3 cap used for modes other than
    /// voice-v2.
    /// </summary>
    public double Gain { get; set; } = .18;
    /// <summary>Null keeps the legacy fixed gain; voice-v1 and voice-v2 lower the original sound while the narration plays.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Ducking { get; set; }
}

/// <summary>Normative, local-only limitations for source-original audio and detection confidence.</summary>
internal static class V4OriginalSound
{
    internal const string Limitation = "保留的是同期完整混音，包含原人声、环境音及可能残留的原配乐；没有声源分离，也不声称已经去除旧背景音乐。固定低增益会衰减整条同期声，不保证每个瞬间的主观响度关系，仍需试听核对重叠对白。";

    internal static void Validate(V4OriginalSoundOptions? options, bool narration)
    {
        if (options is null) return;
        // The gain cap is 1 for voice-v2 and 0.3 otherwise, so 0.5 passes with voice-v2 and fails
        // with voice-v1. The Ducking value is restricted only when narration is on.
        var maximum = options.Ducking == "voice-v2" ? 1 : .3;
        if ((narration && options.Ducking is not (null or "voice-v1" or "voice-v2")) ||
            !double.IsFinite(options.Gain) || options.Gain <= 0 || options.Gain > maximum)
            throw new IOException("请核对原声选项；短解说可恢复正常原声，旧版固定低音量模式保留原值。");
    }

    internal static V4OriginalSoundOptions? Clone(V4OriginalSoundOptions? options) =>
        options is null ? null : new V4OriginalSoundOptions { Gain = options.Gain, Ducking = options.Ducking };

    /// <summary>
    /// Null options give "legacy". The two schema numbers keep the gain-only shape and the shape
    /// with ducking from ever hashing the same.
    /// </summary>
    internal static string SelectionFingerprint(V4OriginalSoundOptions? options) =>
        options is null ? "legacy" : options.Ducking is null
            ? Hash(new { schema = 1, options.Gain })
            : Hash(new { schema = 2, options.Gain, options.Ducking });

    /// <summary>
    /// Null options return the plan fingerprint unchanged; otherwise the options are folded into a
    /// new hash.
    /// </summary>
    internal static string PlanFingerprint(string original, V4OriginalSoundOptions? options) =>
        options is null ? original : Hash(new { plan = original, options, schema = 1 });

    /// <summary>
    /// Computes SHA-256 over the UTF-8 JSON made with JsonStore.Options and returns it as a
    /// 64-character uppercase hex string.
    /// </summary>
    private static string Hash<T>(T value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(value, JsonStore.Options))));

    internal static CompositionClip ApplyToSourceClip(CompositionClip clip, bool narration, V4OriginalSoundOptions? options)
    {
        Validate(options, narration);
        // Null options mute the clip. If the clip has audio tracks it plays at its volume times
        // the gain, so 1.0 becomes 0.18; otherwise it is muted at volume 0.
        return options is null ? clip with { Muted = true } :
            clip.Info.AudioTracks != 0 ? clip with { Muted = false, Volume = clip.Volume * options.Gain } : clip with { Muted = true, Volume = 0 };
    }

    internal static string Evidence(V4ShortDramaSession session)
    {
        // For voice-v2 the fixed text is returned before any validation.
        if (session.OriginalSound?.Ducking == "voice-v2") return "同期原声平时保持正常音量；仅按火山配音的真实词时间，在解说发声期间平滑压低至16%，结束约0.25秒后恢复。保留人声、环境音及可能残留的旧配乐，没有声源分离。";
        if (session.OriginalSound is null)
            return V5MixEnhancements.Lead(session) > 0
                ? $"仅开头{V5MixEnhancements.Lead(session):0.###}秒完整关键台词镜头保留同期混音，解说延后；后续原混音关闭。"
                : "本次未叠加同期原声；历史空选项保持原有处理方式。";
        Validate(session.OriginalSound, session.NarrationRequested);
        var sources = session.Sources.ToDictionary(source => source.Id);
        var shots = session.Shots.ToDictionary(shot => shot.Id);
        // Splits the planned seconds by whether each shot's source has audio tracks. A missing id
        // throws KeyNotFoundException.
        var original = session.Plan.Select(id => shots[id]).Where(shot => sources[shot.SourceId].Info.AudioTracks > 0).Sum(shot => shot.Seconds);
        var silent = session.Plan.Select(id => shots[id]).Where(shot => sources[shot.SourceId].Info.AudioTracks == 0).Sum(shot => shot.Seconds);
        // Uses invariant "0.###" formatting, so 12.34567 becomes "12.346".
        return $"按原镜头来源范围同步保留{original.ToString("0.###", CultureInfo.InvariantCulture)}秒同期混音，基础音量系数{session.OriginalSound.Gain.ToString("0.###", CultureInfo.InvariantCulture)}；{(session.OriginalSound.Ducking == "voice-v1" ? "根据实际解说音轨自动压低同期混音，仍需试听重叠对白；" : "历史固定增益；")}新解说与新配乐保持原主声轨设置。无音轨来源共{silent.ToString("0.###", CultureInfo.InvariantCulture)}秒，不补造原人声或环境音。普通CPU叠混，无新增AI分离费。";
    }
}

/// <summary>Applies optional output composition settings without weakening strict validation.</summary>
internal static class V4OutputSettings
{
    internal static readonly string[] Aspects = ["source", "9:16", "16:9", "1:1", "4:3", "3:4"];

    /// <summary>Applies the persisted build settings and returns a validated render document.</summary>
    internal static CompositionDocument Apply(V4Session session, CompositionDocument document)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(document);
        // The aspect must match a listed value exactly, using ordinal comparison.
        if (!Aspects.Contains(session.OutputAspect, StringComparer.Ordinal))
            throw new IOException("请选择列表中的输出画面比例。");
        var result = document.Clone();
        // With "source", the aspect ratio of the cloned document is left as it is.
        if (session.OutputAspect != "source") result.AspectRatio = session.OutputAspect;
        result.Validate();
        return result;
    }
}
