/*
 * Runs the optional step that cleans burned-in captions from the picture while leaving sound and
 * timeline untouched. A fingerprint of the picture input project and the removal box keys cached
 * results. PrepareAsync reuses a matching caption result, falls back to a matching older clean
 * result, or runs a new clean, then records source-file hashes and saves the session. RequireReady
 * and VerifyReadyAsync confirm that a matching result exists and that its sources are unchanged,
 * and ApplyPicture lays that picture over the current sound document through Merge.
 */
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

/// <summary>第 3 步只允许对字幕清理保持唯一关联，不修改原时间轴或单词数据。</summary>
internal static class V4CaptionStages
{
    internal static void Invalidate(V4Session session)
    {
        // Clears two wizard fingerprint slots before dropping the export, so those stages count as
        // not done.
        session.WizardFingerprints[2] = "";
        session.WizardFingerprints[3] = "";
        session.InvalidateExport();
    }

    internal static string CleaningFingerprint(V4Session session)
    {
        // The version field is part of the hash, so changing it invalidates every stored
        // fingerprint; any change to the project or the box also yields a new fingerprint.
        return DubbingProject.Hash(JsonSerializer.Serialize(new { version = 1, session.PictureInput.Project, box = session.Captions?.RemovalBox }, JsonStore.Options));
    }

    internal static CompositionDocument PictureBase(V4Session session)
        => Merge(session.PictureInput, session.Current);

    private static CompositionDocument Merge(CompositionDocument picture, CompositionDocument sound)
    {
        // Single throws unless each document has exactly one video clip, and the sound side must
        // have exactly one track holding video.
        var pictureVideo = picture.Project.Clips.Single(clip => clip.Info.Kind == MediaKind.Video);
        var next = sound.Clone();
        var track = next.Project.Tracks.Single(track => track.Clips.Any(clip => clip.Info.Kind == MediaKind.Video));
        var soundVideo = track.Clips.Single(clip => clip.Info.Kind == MediaKind.Video);
        // Durations may differ by up to 0.15 s but positions only by 0.001 s; 10.0 s against 10.12
        // s passes, while 10.0 s against 10.2 s throws.
        if (Math.Abs(pictureVideo.Duration - soundVideo.Duration) > .15 || Math.Abs(pictureVideo.At - soundVideo.At) > .001)
            throw new IOException("字幕画面与当前声音时间轴不一致，请检查上一步结果。");
        // The with-copy keeps the sound clip's place and other settings and takes only the
        // picture's source, info, trim and direction.
        track.Clips[track.Clips.IndexOf(soundVideo)] = soundVideo with
        {
            Source = pictureVideo.Source,
            Info = pictureVideo.Info,
            Start = pictureVideo.Start,
            End = pictureVideo.End,
            Reversed = pictureVideo.Reversed
        };
        // The library is rebuilt from the clips in use, with paths compared case-insensitively, so
        // the replaced video's info drops out once no clip refers to it.
        next.Library = next.Project.Clips.Select(static clip => clip.Info).DistinctBy(static info => info.Path, StringComparer.OrdinalIgnoreCase).ToList();
        next.Validate();
        return next;
    }

    internal static CompositionDocument ApplyPicture(V4Session session)
    {
        if (session.Captions?.RemoveOriginal != true) return PictureBase(session);
        RequireReady(session);
        string fingerprint = CleaningFingerprint(session);
        // RequireReady has already ensured that one of the two results matches, so falling back to
        // the older result here cannot pick a stale one.
        var picture = session.CaptionPictureResult != null && session.CaptionPictureFingerprint == fingerprint
            ? session.CaptionPictureResult : session.CleanPictureResult;
        return Merge(picture ?? throw new IOException("请先在第 3 步完成原字幕清理。"), session.Current);
    }

    internal static void RequireReady(V4Session session)
    {
        if (session.Captions?.RemoveOriginal != true) return;
        if (!session.Captions.RemovalConfirmed) throw new IOException("请先在第 3 步框选并确认原字幕范围。");
        string fingerprint = CleaningFingerprint(session);
        // A result saved without hash records is treated as not ready, because it could not be
        // verified later.
        if (session.CaptionPictureResult != null && session.CaptionPictureFingerprint == fingerprint && session.CaptionPictureSourceHashes.Count > 0) return;
        if (session.CleanPictureResult != null && session.CleanPictureFingerprint == fingerprint && session.CleanPictureSourceHashes.Count > 0) return;
        throw new IOException("原字幕清理范围或画面已改变，请完成第 3 步；已生成的声音仍保留。");
    }

    internal static async Task VerifyReadyAsync(V4Session session, CancellationToken token)
    {
        RequireReady(session);
        if (session.Captions?.RemoveOriginal != true) return;
        string? fingerprint = CleaningFingerprint(session);
        var hashes = session.CaptionPictureResult != null && session.CaptionPictureFingerprint == fingerprint
            ? session.CaptionPictureSourceHashes : session.CleanPictureSourceHashes;
        await VerifyHashesAsync(hashes, token);
    }

    internal static async Task PrepareAsync(V4Session session, Action<string> progress, CancellationToken token, IV4CaptionRemoval? removal = null)
    {
        if (session.Captions?.RemoveOriginal != true) { progress("已跳过原字幕清理，沿用当前画面与声音"); return; }
        // 第 3 步只产生画面型中间结果；配音、时间轴和语音队列保持不变。
        var captions = session.Captions!;
        captions.ValidateForStorage(session.Original.Project.Duration, session.OriginalHash);
        if (!captions.RemovalConfirmed) throw new IOException("请先框选并确认原字幕范围，再完成第 3 步。");
        string fingerprint = CleaningFingerprint(session);
        if (session.CaptionPictureResult != null && session.CaptionPictureFingerprint == fingerprint)
        {
            await VerifyHashesAsync(session.CaptionPictureSourceHashes, token);
            progress("复用已确认的字幕清理画面，当前配音保持不变");
            return;
        }
        CompositionDocument picture;
        if (session.CleanPictureResult != null && session.CleanPictureFingerprint == fingerprint)
        {
            await VerifyHashesAsync(session.CleanPictureSourceHashes, token);
            // The older result is merged onto the picture input rather than the current sound, so
            // the stored result stays picture-only.
            picture = Merge(session.CleanPictureResult, session.PictureInput);
            progress("复用旧版同范围清理结果，未再次提交或生成声音");
        }
        else
        {
            // The work folder is named from the first 24 characters of the fingerprint, so a rerun
            // for the same range uses the same folder.
            var cleaned = await V4Captions.CleanAsync(PictureBase(session), captions, Path.Combine(session.Folder, "字幕阶段清理", fingerprint[..24]), progress, token, removal);
            token.ThrowIfCancellationRequested();
            // The session can change during the await; a changed fingerprint means the cleaned
            // output no longer matches, so it is not stored.
            if (CleaningFingerprint(session) != fingerprint) throw new IOException("清理期间画面或范围已改变，结果保留但尚未应用。");
            picture = Merge(cleaned, session.PictureInput);
        }
        // Keys compare case-insensitively to match the Distinct above, so two spellings of one
        // path are hashed only once.
        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in picture.Project.Clips.Select(static clip => clip.Source).Distinct(StringComparer.OrdinalIgnoreCase))
            hashes[source] = await ProjectTransport.HashAsync(source, token);
        // Cancellation is checked before the first field is written, so the result, fingerprint
        // and hashes are stored together or not at all.
        token.ThrowIfCancellationRequested();
        session.CaptionPictureResult = picture;
        session.CaptionPictureFingerprint = fingerprint;
        session.CaptionPictureSourceHashes = hashes;
        session.InvalidateExport();
        // The save runs without the caller's token, so once the fields are set, a cancellation
        // cannot stop them from being persisted.
        await session.SaveAsync(CancellationToken.None);
    }

    internal static async Task VerifyHashesAsync(Dictionary<string, string> hashes, CancellationToken token)
    {
        // An empty record fails rather than passing without checking anything.
        if (hashes.Count == 0) throw new IOException("已完成结果缺少素材校验记录，请保留任务后检查。");
        foreach (var source in hashes)
            if (!File.Exists(source.Key) || await ProjectTransport.HashAsync(source.Key, token) != source.Value)
                throw new IOException("已保存结果的素材发生变化，请保留任务并找回原文件。");
    }
}
