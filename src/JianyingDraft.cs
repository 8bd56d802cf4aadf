using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VideoWorkbench;

/// <summary>
/// Writes a project as a Jianying (CapCut desktop) draft folder: draft_content.json with the
/// tracks, segments and materials, draft_meta_info.json, an SRT copy of the captions and the
/// workbench project itself. What the draft format cannot carry is listed in Warnings.
/// </summary>
internal static class JianyingDraft
{
    private const string CompatibilityNote = "草稿按剪映专业版未加密草稿结构（draft_content.json 与 draft_meta_info.json）写出：轨道、片段位置、裁切范围、音量、透明度、位置和字幕文字可继续编辑；字号、描边与特效为近似或未带入。较新版本剪映若不显示此草稿，请用草稿中的素材、字幕.srt 或软件导出的视频继续编辑。";

    internal static async Task<JianyingDraftResult> ExportAsync(CompositionDocument document, string targetFolder, JianyingDraftOptions options,
        Action<string, double?> progress, CancellationToken token)
    {
        document.Validate();
        var project = document.Project;
        project.Validate(false);
        string name = options.Name.Trim();
        if (name.Length is < 1 or > 80 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new ArgumentException("请填写1至80字、不含特殊符号的草稿名称。");
        string target = Path.GetFullPath(targetFolder);
        if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any()) throw new IOException("草稿位置已有文件，请选择新的草稿位置；原文件保留。");
        // The draft is written to a side folder and moved into place at the end, so an interrupted
        // export never leaves a folder that looks complete.
        string work = target + ".part_" + Guid.NewGuid().ToString("N")[..8];
        Directory.CreateDirectory(work);
        try
        {
            var warnings = new List<string>();
            var sources = project.Clips.Select(c => c.Info).DistinctBy(i => i.Path, StringComparer.OrdinalIgnoreCase).ToList();
            var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < sources.Count; index++)
            {
                token.ThrowIfCancellationRequested();
                var info = sources[index];
                progress("整理草稿素材", sources.Count == 0 ? 0 : .7 * index / sources.Count);
                if (!File.Exists(info.Path)) throw new IOException("素材文件缺失：" + Path.GetFileName(info.Path));
                if (!options.CopyMedia) { paths[info.Path] = Path.GetFullPath(info.Path); continue; }
                // Copies are numbered so two sources with the same file name never collide.
                string file = (index + 1).ToString("000", CultureInfo.InvariantCulture) + "_" + Path.GetFileName(info.Path);
                Directory.CreateDirectory(Path.Combine(work, "素材"));
                await using (var input = File.OpenRead(info.Path))
                await using (var output = File.Create(Path.Combine(work, "素材", file)))
                    await input.CopyToAsync(output, token);
                paths[info.Path] = Path.Combine(target, "素材", file);
            }

            progress("写出剪映草稿", .75);
            var plan = CreationPipeline.PreviewPlan(project, document.AspectRatio, 1080);
            string draftId = Guid.NewGuid().ToString().ToUpperInvariant();
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000;
            long duration = Us(project.Duration);
            var videos = new JsonArray(); var audios = new JsonArray(); var texts = new JsonArray(); var speeds = new JsonArray(); var tracks = new JsonArray();
            var materialIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var info in sources)
            {
                string id = NewId();
                materialIds[info.Path] = id;
                string path = paths[info.Path].Replace('\\', '/');
                if (info.Kind == MediaKind.Audio)
                    audios.Add(new JsonObject { ["id"] = id, ["type"] = "extract_music", ["name"] = Path.GetFileName(info.Path), ["path"] = path, ["duration"] = Us(info.Duration), ["category_name"] = "local", ["check_flag"] = 1 });
                else
                    videos.Add(new JsonObject
                    {
                        ["id"] = id, ["type"] = info.Kind == MediaKind.Image ? "photo" : "video", ["material_name"] = Path.GetFileName(info.Path), ["path"] = path,
                        // Jianying gives pictures a long nominal length so any segment can use them.
                        ["duration"] = info.Kind == MediaKind.Image ? 10_800_000_000L : Us(info.Duration),
                        ["width"] = info.Width, ["height"] = info.Height, ["has_audio"] = info.AudioTracks > 0, ["category_name"] = "local", ["check_flag"] = 63487,
                        ["crop"] = new JsonObject { ["lower_left_x"] = 0.0, ["lower_left_y"] = 1.0, ["lower_right_x"] = 1.0, ["lower_right_y"] = 1.0, ["upper_left_x"] = 0.0, ["upper_left_y"] = 0.0, ["upper_right_x"] = 1.0, ["upper_right_y"] = 0.0 },
                        ["crop_ratio"] = "free", ["crop_scale"] = 1.0
                    });
            }

            // The workbench lists the top track first; Jianying draws later tracks above earlier
            // ones, so visual tracks are written bottom first.
            int render = 0;
            foreach (var track in project.Tracks.AsEnumerable().Reverse())
            {
                if (track.Clips.Count == 0) continue;
                var segments = new JsonArray();
                foreach (var clip in track.Clips.OrderBy(c => c.At))
                {
                    string speedId = NewId();
                    speeds.Add(new JsonObject { ["id"] = speedId, ["type"] = "speed", ["mode"] = 0, ["speed"] = 1.0 });
                    double volume = track.Muted || clip.Muted ? 0 : track.Volume * clip.Volume;
                    var segment = new JsonObject
                    {
                        ["id"] = NewId(), ["material_id"] = materialIds[clip.Source],
                        ["target_timerange"] = Range(clip.At, clip.Duration),
                        ["source_timerange"] = Range(clip.Info.Kind == MediaKind.Image ? 0 : clip.Start, clip.Duration),
                        ["speed"] = 1.0, ["volume"] = volume, ["last_nonzero_volume"] = volume > 0 ? volume : 1.0, ["visible"] = track.Visible,
                        ["render_index"] = render, ["track_render_index"] = render, ["extra_material_refs"] = new JsonArray(speedId),
                        ["common_keyframes"] = new JsonArray(), ["keyframe_refs"] = new JsonArray(), ["enable_adjust"] = true, ["reverse"] = false
                    };
                    if (!track.AudioOnly)
                        segment["clip"] = new JsonObject
                        {
                            ["alpha"] = clip.Opacity, ["rotation"] = 0.0,
                            ["flip"] = new JsonObject { ["horizontal"] = false, ["vertical"] = false },
                            ["scale"] = new JsonObject { ["x"] = 1.0, ["y"] = 1.0 },
                            // Both use half the canvas as one unit; Jianying counts y upwards.
                            ["transform"] = new JsonObject { ["x"] = clip.X, ["y"] = -clip.Y }
                        };
                    segments.Add(segment);
                    Warn(warnings, clip.Reversed, "倒放片段在草稿中按正放保留，请在剪映中重新设置倒放。");
                    Warn(warnings, clip.Frame != null, "画面裁切与缩放未带入草稿，请在剪映中重新调整。");
                    Warn(warnings, clip.Color != null, "调色未带入草稿，请在剪映中重新调色。");
                    Warn(warnings, clip.Animation != null || clip.Motion != "none", "画面动效未带入草稿，请在剪映中重新添加动画。");
                    Warn(warnings, clip.FadeIn > 0 || clip.FadeOut > 0, "淡入淡出未带入草稿，请在剪映中重新设置。");
                }
                tracks.Add(new JsonObject { ["id"] = NewId(), ["type"] = track.AudioOnly ? "audio" : "video", ["name"] = track.Name, ["attribute"] = track.Locked ? 1 : 0, ["flag"] = 0, ["is_default_name"] = false, ["segments"] = segments });
                render++;
            }
            Warn(warnings, project.VoiceDucking != null, "人声压低背景音未带入草稿，请在剪映中调整背景音量。");
            Warn(warnings, project.Captions.Events.Count > 0, "字幕标注事件未带入草稿。");

            var captions = CaptionTiming.Project(project).OrderBy(c => c.Start).ToList();
            string subtitleFile = "";
            if (captions.Count > 0)
            {
                var settings = project.Captions;
                Warn(warnings, !settings.Visible, "字幕在项目中为隐藏状态，草稿字幕轨同样隐藏。");
                Warn(warnings, settings.Style != "clean" || settings.Motion.Style != "none", "字幕样式与动效按基础字幕导出，请在剪映中重新选择样式。");
                double canvasHeight = 1080d * plan.Height / plan.Width, margin = Math.Min(settings.Bottom, canvasHeight * .35);
                double offset = 2 * (margin + settings.Size * .6) / canvasHeight;
                var segments = new JsonArray();
                foreach (var caption in captions)
                {
                    string id = NewId();
                    double[] color = Rgb(settings.TextColor);
                    string content = JsonSerializer.Serialize(new { text = caption.Cue.Text, styles = new[] { new { fill = new { content = new { solid = new { color } } }, range = new[] { 0, caption.Cue.Text.Length }, size = Math.Round(settings.Size / 5.4, 1) } } });
                    texts.Add(new JsonObject
                    {
                        ["id"] = id, ["type"] = "subtitle", ["content"] = content, ["font_size"] = Math.Round(settings.Size / 5.4, 1), ["text_color"] = settings.TextColor,
                        ["border_color"] = settings.OutlineColor, ["border_width"] = settings.OutlineSize / 100, ["text_alpha"] = settings.Opacity, ["alignment"] = 1, ["typesetting"] = 0
                    });
                    segments.Add(new JsonObject
                    {
                        ["id"] = NewId(), ["material_id"] = id, ["target_timerange"] = Range(caption.Start, caption.End - caption.Start), ["source_timerange"] = null,
                        ["visible"] = settings.Visible, ["render_index"] = 14000 + segments.Count, ["extra_material_refs"] = new JsonArray(),
                        ["clip"] = new JsonObject
                        {
                            ["alpha"] = 1.0, ["rotation"] = 0.0, ["flip"] = new JsonObject { ["horizontal"] = false, ["vertical"] = false },
                            ["scale"] = new JsonObject { ["x"] = 1.0, ["y"] = 1.0 },
                            ["transform"] = new JsonObject { ["x"] = 0.0, ["y"] = caption.Cue.Placement == "top" ? 1 - offset : -1 + offset }
                        }
                    });
                }
                tracks.Add(new JsonObject { ["id"] = NewId(), ["type"] = "text", ["name"] = "字幕", ["attribute"] = 0, ["flag"] = 0, ["is_default_name"] = false, ["segments"] = segments });
                subtitleFile = Path.Combine(target, "字幕.srt");
                await File.WriteAllTextAsync(Path.Combine(work, "字幕.srt"), CaptionRenderer.Srt(project), new System.Text.UTF8Encoding(true), token);
            }

            var materials = new JsonObject { ["videos"] = videos, ["audios"] = audios, ["texts"] = texts, ["speeds"] = speeds };
            foreach (var empty in new[] { "stickers", "effects", "video_effects", "transitions", "canvases", "audio_effects", "audio_fades", "beats", "material_animations", "sound_channel_mappings", "placeholders", "masks", "filters" })
                materials[empty] = new JsonArray();
            var draft = new JsonObject
            {
                ["id"] = draftId, ["name"] = name, ["duration"] = duration, ["fps"] = 30.0, ["version"] = 360000, ["new_version"] = "110.0.0",
                ["create_time"] = now / 1_000_000, ["update_time"] = now / 1_000_000,
                ["canvas_config"] = new JsonObject { ["width"] = plan.Width, ["height"] = plan.Height, ["ratio"] = "original" },
                ["config"] = new JsonObject { ["subtitle_sync"] = true, ["original_sound_last_index"] = 1, ["video_mute"] = false },
                ["platform"] = new JsonObject { ["os"] = "windows", ["app_source"] = "lv", ["app_version"] = "5.9.0" },
                ["keyframes"] = new JsonObject { ["videos"] = new JsonArray(), ["audios"] = new JsonArray(), ["texts"] = new JsonArray(), ["stickers"] = new JsonArray(), ["effects"] = new JsonArray(), ["filters"] = new JsonArray(), ["adjusts"] = new JsonArray(), ["handwrites"] = new JsonArray() },
                ["materials"] = materials, ["tracks"] = tracks, ["extra_info"] = null, ["free_render_index_mode_on"] = false
            };
            var draftMaterials = new JsonArray(
                new JsonObject { ["type"] = 0, ["value"] = new JsonArray(sources.Select(info => (JsonNode)new JsonObject
                {
                    ["id"] = materialIds[info.Path], ["file_Path"] = paths[info.Path].Replace('\\', '/'), ["extra_info"] = Path.GetFileName(info.Path),
                    ["metetype"] = info.Kind switch { MediaKind.Audio => "music", MediaKind.Image => "photo", _ => "video" },
                    ["duration"] = info.Kind == MediaKind.Image ? 5_000_000L : Us(info.Duration), ["width"] = info.Width, ["height"] = info.Height, ["import_time"] = now / 1_000_000
                }).ToArray()) },
                new JsonObject { ["type"] = 1, ["value"] = new JsonArray() }, new JsonObject { ["type"] = 2, ["value"] = new JsonArray() },
                new JsonObject { ["type"] = 3, ["value"] = new JsonArray() }, new JsonObject { ["type"] = 6, ["value"] = new JsonArray() },
                new JsonObject { ["type"] = 7, ["value"] = new JsonArray() }, new JsonObject { ["type"] = 8, ["value"] = new JsonArray() });
            var meta = new JsonObject
            {
                ["draft_id"] = draftId, ["draft_name"] = name, ["draft_fold_path"] = target.Replace('\\', '/'), ["draft_root_path"] = (Path.GetDirectoryName(target) ?? "").Replace('\\', '/'),
                ["draft_removable_storage_device"] = "", ["draft_cover"] = "", ["tm_duration"] = duration, ["tm_draft_create"] = now, ["tm_draft_modified"] = now,
                ["draft_materials"] = draftMaterials, ["draft_is_invisible"] = false, ["draft_timeline_materials_size_"] = 0
            };
            var json = new JsonSerializerOptions { WriteIndented = false, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            await File.WriteAllTextAsync(Path.Combine(work, "draft_content.json"), draft.ToJsonString(json), token);
            await File.WriteAllTextAsync(Path.Combine(work, "draft_meta_info.json"), meta.ToJsonString(json), token);
            // The workbench project keeps everything the draft cannot, for reopening here.
            await JsonStore.SaveAsync(Path.Combine(work, "制作项目.vwbproject"), document, token);

            progress("保存剪映草稿", .95);
            token.ThrowIfCancellationRequested();
            if (Directory.Exists(target)) Directory.Delete(target);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            Directory.Move(work, target);
            progress("剪映草稿已保存", 1);
            return new(target, Path.Combine(target, "draft_content.json"), Path.Combine(target, "draft_meta_info.json"), Path.Combine(target, "制作项目.vwbproject"),
                subtitleFile, warnings, CompatibilityNote);
        }
        catch
        {
            try { Directory.Delete(work, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    private static long Us(double seconds) => (long)Math.Round(seconds * 1_000_000);
    private static JsonObject Range(double start, double seconds) => new() { ["start"] = Us(start), ["duration"] = Us(seconds) };
    private static string NewId() => Guid.NewGuid().ToString().ToUpperInvariant();
    private static void Warn(List<string> warnings, bool condition, string text) { if (condition && !warnings.Contains(text)) warnings.Add(text); }
    private static double[] Rgb(string color) => [.. Enumerable.Range(0, 3).Select(i => Math.Round(int.Parse(color.AsSpan(1 + i * 2, 2), NumberStyles.HexNumber) / 255d, 4))];
}
