/*
 * Exercises the program's core services end to end on real files. Most tests take a throwaway
 * folder from TempFolder and generate short clips with TestMedia. Static roots such as
 * StudioStorage.TestRoot or CredentialStore.TestFile are pointed into that folder and reset in
 * finally blocks. Classes that move StudioStorage.TestRoot join the "StudioStorage" collection, so
 * they never overlap. The areas covered are transcoding and its report, project packing, phone
 * media, storage and preview cleanup, the task queue, component downloads, speaker parsing,
 * narration ducking, spending limits, autosave history, preferences, presets, the media check and
 * chapters.
 */
using System.IO.Compression;
using System.Text.Json;
using VideoWorkbench.Stubs;
using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>A folder of its own for one test, removed afterwards.</summary>
file sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Each instance gets a new folder from TestMedia.Folder, with the same prefix for every test
    /// in this file.
    /// </summary>
    internal string Path { get; } = TestMedia.Folder("vwb-core");
    /// <summary>
    /// The recursive delete ignores IOException, for example from a file still held open, so
    /// cleanup never fails the test itself.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

/// <summary>Tests that move StudioStorage.TestRoot run one at a time.</summary>
[CollectionDefinition("StudioStorage", DisableParallelization = true)]
public sealed class StudioStorageCollection;

public sealed class TranscoderTests
{
    // The batch runner saves TranscodeJob, whose thumbnails are WPF types that cannot load on this
    // machine, so these tests run each job's export as the runner does.
    private static async Task<TranscodeJob> JobAsync(string folder)
    {
        var info = await TestMedia.VideoAsync(folder, "原片.mp4", 2);
        // The plan is built from the probed info with default options and only the output folder
        // set. The job writes 成品.mp4 beside the source.
        return new TranscodeJob { Source = info.Path, Info = info, Plan = TranscodePlan.Create(info, new TranscodeOptions { Output = folder }), Output = Path.Combine(folder, "成品.mp4") };
    }

    [Fact]
    public async Task ExportWritesACheckedOutputWithItsReport()
    {
        using var temp = new TempFolder();
        var job = await JobAsync(temp.Path);
        var engine = new Transcoder();
        // The progress callback is ignored. The returned report carries the requested changes, how
        // many were verified on the output, and MD5 hashes of source and output.
        var report = await engine.ExportAsync(job, (_, _) => { }, CancellationToken.None);

        var output = await engine.ProbeAsync(job.Output);
        // Auto settings move a 320×240 25 fps clip to a 1088 short side at 29.97 fps.
        Assert.Equal(("h264", 1450, 1088, 1), (output.Codec, output.Width, output.Height, output.AudioTracks));
        // 29.97 fps is 30000/1001, so the probed rate is compared within a narrow range rather
        // than for equality.
        Assert.InRange(output.Fps, 29.96, 29.98);
        // Both size and frame rate changed here, so at least two changes must have been confirmed
        // on the output.
        Assert.True(report.VerifiedChanges >= 2);
        // The report's output hash must equal a fresh MD5 of the written file and differ from the
        // source's, since the content was re-encoded.
        Assert.Equal(await Transcoder.Md5Async(job.Output, default), report.OutputMd5);
        Assert.NotEqual(report.SourceMd5, report.OutputMd5);
        // The report is also saved beside the output as <output>.校验.json with JsonStore.Options;
        // reading it back shows the saved copy matches.
        var saved = JsonSerializer.Deserialize<TranscodeReport>(File.ReadAllText(job.Output + ".校验.json"), JsonStore.Options)!;
        Assert.Equal((report.Requested, report.OutputMd5), (saved.Requested, saved.OutputMd5));
    }

    [Fact]
    public async Task ExportNeverOverwritesAnExistingFile()
    {
        using var temp = new TempFolder();
        var job = await JobAsync(temp.Path);
        // A different file already sits at the output path; export must throw IOException and
        // leave that content as it was.
        File.WriteAllText(job.Output, "其他作品");
        await Assert.ThrowsAsync<IOException>(() => new Transcoder().ExportAsync(job, (_, _) => { }, CancellationToken.None));
        Assert.Equal("其他作品", File.ReadAllText(job.Output));
    }

    [Fact]
    public void PlanRefusesHdrSources()
    {
        // An HEVC 1920×1080 source marked as HDR; TranscodePlan.Create throws ArgumentException
        // instead of building a plan.
        var hdr = new VideoInfo("a.mp4", 1920, 1080, 16 / 9.0, 25, 8_000_000, false, "hevc", 10, 1, 1000, 0, false, true);
        Assert.Throws<ArgumentException>(() => TranscodePlan.Create(hdr, new TranscodeOptions()));
    }
}

public sealed class ProjectTransportTests
{
    /// <summary>
    /// Builds a document with one clip over a whole 2 s source, with that source in its media
    /// library, so packing has exactly one asset to carry.
    /// </summary>
    private static async Task<(CompositionDocument Document, string Source)> DocumentAsync(string folder)
    {
        var info = await TestMedia.VideoAsync(folder, "素材.mp4", 2);
        var project = new CompositionProject();
        project.Tracks[0].Clips.Add(new CompositionClip(Guid.NewGuid(), info.Path, info, 0, 0, info.Duration));
        return (StudioStorage.Document(project, "source", 0, [info]), info.Path);
    }

    [Fact]
    public async Task PackedProjectOpensElsewhereWithItsMediaRelinked()
    {
        using var temp = new TempFolder();
        var (document, source) = await DocumentAsync(temp.Path);
        var pack = Path.Combine(temp.Path, "项目.vwbpack");
        // Packs the document and its media into one .vwbpack file; progress is ignored.
        await ProjectTransport.PackAsync(document, pack, _ => { }, default);

        var destination = Path.Combine(temp.Path, "另一台电脑");
        // Unpacking into a new folder returns the path of the restored document file, which is
        // then read back as JSON.
        var opened = await ProjectTransport.UnpackAsync(pack, destination, _ => { }, default);
        var restored = JsonSerializer.Deserialize<CompositionDocument>(File.ReadAllText(opened), JsonStore.Options)!;
        var asset = Assert.Single(restored.Library);
        // The asset now lives under the destination's 素材 folder and hashes the same as the
        // original. The clip's Source was rewritten to that new path, so the project no longer
        // depends on the first location.
        Assert.StartsWith(Path.Combine(destination, "素材") + Path.DirectorySeparatorChar, asset.Path);
        Assert.Equal(await ProjectTransport.HashAsync(source, default), await ProjectTransport.HashAsync(asset.Path, default));
        Assert.Equal(asset.Path, restored.Project.Clips.Single().Source);
    }

    [Fact]
    public async Task UnpackRefusesAFolderHoldingOtherContent()
    {
        using var temp = new TempFolder();
        var (document, _) = await DocumentAsync(temp.Path);
        var pack = Path.Combine(temp.Path, "项目.vwbpack");
        await ProjectTransport.PackAsync(document, pack, _ => { }, default);
        // A destination that already holds an unrelated note.
        var destination = Directory.CreateDirectory(Path.Combine(temp.Path, "已有内容")).FullName;
        File.WriteAllText(Path.Combine(destination, "笔记.txt"), "保留");
        await Assert.ThrowsAsync<IOException>(() => ProjectTransport.UnpackAsync(pack, destination, _ => { }, default));
        // The refusal comes before anything is written: the folder still holds only the note.
        Assert.Single(Directory.EnumerateFileSystemEntries(destination));
    }
}

[Collection("StudioStorage")]
public sealed class PhoneCompatibilityTests
{
    [Fact]
    public async Task PhoneVideoIsPreparedBesideTheStudioAndKeepsItsLength()
    {
        using var temp = new TempFolder();
        // Set before preparing, so PathFor and PrepareAsync place the converted copy under this
        // test's studio root.
        StudioStorage.TestRoot = Path.Combine(temp.Path, "studio");
        try
        {
            // An H.265 clip, which NeedsPreparation reports as needing a converted copy.
            var info = await TestMedia.VideoAsync(temp.Path, "手机.mp4", 2, codec: "libx265");
            Assert.True(PhoneCompatibility.NeedsPreparation(info));

            var prepared = await PhoneCompatibility.PrepareAsync(info, _ => { }, default);
            // PrepareAsync writes to the path PathFor derives for this source, inside the studio's
            // phone-media folder.
            Assert.Equal(PhoneCompatibility.PathFor(info), prepared.Path);
            Assert.StartsWith(Path.Combine(StudioStorage.Root, "phone-media"), prepared.Path);
            // The copy keeps its size and audio track count, its length stays within 0.1 s, and it
            // is not HDR. Probing the original again gives an equal record, so the source file is
            // left unchanged.
            Assert.Equal((info.Width, info.Height, info.AudioTracks), (prepared.Width, prepared.Height, prepared.AudioTracks));
            Assert.InRange(Math.Abs(prepared.Duration - info.Duration), 0, .1);
            Assert.False(prepared.Hdr);
            Assert.Equal(info, await new Transcoder().ProbeAsync(info.Path));
        }
        finally { StudioStorage.TestRoot = null; }
    }
}

[Collection("StudioStorage")]
public sealed class StorageManagementTests
{
    [Fact]
    public async Task UsageCountsEveryFileBelowTheFolder()
    {
        using var temp = new TempFolder();
        File.WriteAllBytes(Path.Combine(temp.Path, "a.bin"), new byte[100]);
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(temp.Path, "子目录")).FullName, "b.bin"), new byte[50]);
        var usage = await StorageManagement.MeasureAsync(new StorageLocation("测试", temp.Path, false), default);
        // 100 bytes at the top plus 50 in a subfolder. MeasureAsync walks the whole tree, giving
        // 150 bytes in 2 files, none skipped and no limit reached.
        Assert.Equal((150L, 2, 0, false), (usage.Bytes, usage.Files, usage.Skipped, usage.Limited));
    }

    [Fact]
    public async Task PreviewCleanupRemovesIdleFilesAndKeepsProtectedOnes()
    {
        using var temp = new TempFolder();
        StudioStorage.TestRoot = Path.Combine(temp.Path, "studio");
        try
        {
            // PreviewMedia.Root lies under the studio root set just above, so the cleanup only
            // sees this test's files.
            var root = Directory.CreateDirectory(PreviewMedia.Root).FullName;
            string Write(string name, int bytes, int daysOld)
            {
                var path = Path.Combine(root, name);
                File.WriteAllBytes(path, new byte[bytes]);
                // Each file's last write time is set back by daysOld; PruneAsync compares this
                // time with the cutoff.
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
                return path;
            }
            Write("旧.mp4", 300, 40); Write("旧.mp4.json", 20, 40);
            var kept = Write("使用中.mp4", 500, 40); Write("使用中.mp4.json", 20, 40);
            Write("新.mp4", 700, 0);

            // The cutoff is 30 days ago, and the in-use video is in the protected set, which
            // compares paths ignoring case.
            var result = await PreviewMedia.PruneAsync(DateTime.UtcNow.AddDays(-30), new HashSet<string>([kept], StringComparer.OrdinalIgnoreCase), default);
            // Only the old pair is removed: 300 + 20 bytes in 2 files. The protected video keeps
            // its .json sidecar although only the video was listed, and the new video is newer
            // than the cutoff.
            Assert.Equal((320L, 2, 0), (result.Bytes, result.Deleted, result.Skipped));
            Assert.Equal(new[] { "使用中.mp4", "使用中.mp4.json", "新.mp4" }, Directory.GetFiles(root).Select(file => Path.GetFileName(file)).Order(StringComparer.Ordinal));
        }
        finally { StudioStorage.TestRoot = null; }
    }
}

/// <summary>
/// The task queue runs what the main window queues: a multi-role dubbing (voiced by the MiniMax
/// stand-in) and a one-click creation. A creation ends with the quality review, which measures
/// captions with WPF text and so cannot finish on this machine; its test pauses it while it runs.
/// </summary>
[Collection("StudioStorage")]
public sealed class StudioQueueTests : IClassFixture<MiniMaxStandIn>
{
    [Fact]
    public async Task QueuedRoleDubbingRunsToItsResultProject()
    {
        using var temp = new TempFolder();
        StudioStorage.TestRoot = Path.Combine(temp.Path, "studio");
        CredentialStore.TestFile = Path.Combine(temp.Path, "credentials.json");
        try
        {
            // With prompts off and the key saved into this test's credential file, the dubbing
            // step reads the key without asking.
            AiAccountSetup.Interactive = false;
            AiAccountSetup.Save(AiService.MiniMax, "sk-minimax-standin-key");
            var info = await TestMedia.VideoAsync(temp.Path, "原片.mp4", 6);
            var project = new CompositionProject();
            project.Tracks[0].Clips.Add(TestMedia.Clip(info, 0, 0, info.Duration));
            var roles = new MultiRoleTask
            {
                Original = project, Folder = Path.Combine(temp.Path, "多角色"),
                Roles = [new RoleVoice { Name = "小明", Voice = new("voice_standin_ming", "小明 · 克隆", true) }],
                Lines = [new RoleLine { Text = "你去哪儿了？", Role = "小明", Start = .5, End = 4.5 }]
            };
            // AddRolesAsync records the task in StudioTasks. A new StudioQueue then picks it up on
            // Start, and the test waits on Completion before reading the saved list.
            var task = await StudioQueue.AddRolesAsync(roles);
            var queue = new StudioQueue();
            queue.Start();
            await queue.Completion;

            var saved = Assert.Single(await StudioTasks.ListAsync());
            // The saved task finished with no error, and its Result points at 配音结果.vwbproject in
            // the role folder.
            Assert.Equal((task.Id, "已完成", ""), (saved.Id, saved.State, saved.Error));
            Assert.Equal(Path.Combine(roles.Folder, "配音结果.vwbproject"), saved.Result);
            var result = JsonSerializer.Deserialize<CompositionDocument>(File.ReadAllText(saved.Result), JsonStore.Options)!;
            // The one track listed in DubbingTracks holds the voiced line, placed at the line's
            // 0.5 s start.
            var voice = Assert.Single(result.Project.Tracks, track => result.Project.DubbingTracks.Contains(track.Id));
            Assert.Equal(.5, voice.Clips.Single().At, 3);
        }
        finally { StudioStorage.TestRoot = null; CredentialStore.TestFile = null; }
    }

    [Fact]
    public async Task PauseAllLeavesTheRunningTaskPausedWithoutAResult()
    {
        using var temp = new TempFolder();
        StudioStorage.TestRoot = Path.Combine(temp.Path, "studio");
        var queue = new StudioQueue();
        // The first save after the start marks the task running; pausing then cancels it.
        Action pause = queue.PauseAll;
        try
        {
            var info = await TestMedia.VideoAsync(temp.Path, "素材.mp4", 10);
            var project = new CompositionProject();
            project.Tracks[0].Clips.Add(TestMedia.Clip(info, 0, 0, info.Duration));
            var recipe = new CreationRecipe { Name = "裁剪", Crop = true, Dubbing = false, Rewrite = false, Captions = false, Cover = false };
            var task = await StudioQueue.AddCreationAsync(StudioStorage.Document(project, "source"), recipe);
            // The handler is subscribed only after AddCreationAsync, so it first fires once the
            // queue is working.
            StudioTasks.Changed += pause;
            queue.Start();
            await queue.Completion;

            var saved = Assert.Single(await StudioTasks.ListAsync());
            // The task is stored as paused with no result, and the queue itself reports Paused.
            Assert.Equal((task.Id, "已暂停", ""), (saved.Id, saved.State, saved.Result));
            Assert.True(queue.Paused);
        }
        finally { StudioTasks.Changed -= pause; StudioStorage.TestRoot = null; }
    }
}

/// <summary>
/// Component preparation as a local feature runs it, against the download host's stand-in. The runtime
/// folder lies in the local application data folder (XDG_DATA_HOME) and the catalogs in the program's
/// Advanced folder, so the test gives both a folder of its own; its catalogs name a runtime archive and
/// a model that the stand-in serves.
/// </summary>
[Collection("StudioStorage")]
public sealed class ComponentPreparationTests
{
    /// <summary>
    /// The plan for the diarize action. The runtime catalog below is keyed by its Profile, and the
    /// models catalog supplies the speaker model it installs.
    /// </summary>
    private static readonly FeaturePreparation Plan = ComponentPreparation.For(new() { ["action"] = "diarize" });

    /// <summary>
    /// Redirects XDG_DATA_HOME and the app base directory into a temporary folder and writes both
    /// catalogs there. It then runs the test with the path where the speaker model should be
    /// installed. Both settings are restored in finally, even when the test throws.
    /// </summary>
    private static async Task WithProgramAsync(byte[] model, Func<string, Task> test)
    {
        using var temp = new TempFolder();
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var program = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(temp.Path, "data")).FullName);
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", Path.Combine(temp.Path, "program") + Path.DirectorySeparatorChar);
        try
        {
            using var archive = new MemoryStream();
            // leaveOpen true keeps the memory stream usable after the archive is disposed.
            // Disposing the archive writes its central directory, so the ToArray below gets a
            // complete zip.
            using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, true))
            await using (var entry = zip.CreateEntry("python.exe").Open()) entry.Write("运行环境"u8);
            var runtime = archive.ToArray();
            var payload = Directory.CreateDirectory(AdvancedRuntime.Payload).FullName;
            // The runtime profile lists one archive with its byte length and the value
            // UpdateFeed.Offer returns for those bytes. It is serialised with
            // AdvancedRuntime.Json, the same options the program reads with.
            await File.WriteAllTextAsync(Path.Combine(payload, "runtime-profiles.json"), JsonSerializer.Serialize(new Dictionary<string, RuntimeComponentManifest>
                { [Plan.Profile] = new(1, "", [new("runtime.zip", runtime.Length, UpdateFeed.Offer(runtime), "runtime")]) }, AdvancedRuntime.Json));
            await File.WriteAllTextAsync(Path.Combine(payload, "models.json"), JsonSerializer.Serialize(new Dictionary<string, List<RuntimeComponent>>
                { ["speaker"] = [new("speaker.onnx", model.Length, UpdateFeed.Offer(model), "model")] }, AdvancedRuntime.Json));
            // The place under AdvancedRuntime.Root where an installed speaker model is expected.
            await test(Path.Combine(AdvancedRuntime.Root, "models", "speaker", "speaker.onnx"));
        }
        finally
        {
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", program);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        }
    }

    [Fact]
    public async Task PreparationDownloadsChecksAndInstallsTheRuntimeAndTheModels()
    {
        var model = System.Security.Cryptography.RandomNumberGenerator.GetBytes(4096);
        await WithProgramAsync(model, async local =>
        {
            // Nothing is installed yet, so ReadyAsync starts false.
            Assert.False(await ComponentPreparation.ReadyAsync(Plan, default));
            var stages = new List<string>();
            await ComponentPreparation.EnsureAsync(Plan, stages.Add, default);

            // The archive was unpacked, so AdvancedRuntime.Python holds the text written into
            // python.exe, and the installed model matches byte for byte.
            Assert.Equal("运行环境", File.ReadAllText(AdvancedRuntime.Python));
            Assert.Equal(model, File.ReadAllBytes(local));
            Assert.Contains("运行环境已准备好", stages);
            Assert.True(await ComponentPreparation.ReadyAsync(Plan, default));
        });
    }

    [Fact]
    public async Task AModelThatFailsItsHashIsNotTakenAsPrepared()
    {
        var model = System.Security.Cryptography.RandomNumberGenerator.GetBytes(4096);
        await WithProgramAsync(model, async local =>
        {
            // The host's copy changes after the catalog named its hash: same size, other bytes.
            model[0] ^= 0xff;
            // The served bytes no longer match the hash the catalog recorded, so EnsureAsync
            // throws IOException with this message.
            var error = await Assert.ThrowsAsync<IOException>(() => ComponentPreparation.EnsureAsync(Plan, _ => { }, default));
            Assert.Equal("本机组件校验未通过，请检查网络或围墙。", error.Message);
            Assert.False(await ComponentPreparation.ReadyAsync(Plan, default));
            // A failed check leaves no profiles folder behind, so nothing half-installed can be
            // taken as ready.
            Assert.False(Directory.Exists(Path.Combine(AdvancedRuntime.Root, "profiles")));
        });
    }
}

public sealed class RoleRecognitionTests
{
    /// <summary>
    /// A 64-character string of 'a' passed as the hash argument to ParseRecognition.
    /// </summary>
    private static readonly string Hash = new('a', 64);

    [Fact]
    public void SpeakersBecomeRolesInOrderOfFirstLine()
    {
        using var reply = JsonDocument.Parse("""
            {"text":"你好。我来了。走吧。","trace_id":"t-1","segments":[
             {"start":0.0,"end":1.2,"text":"你好。","speaker":0},
             {"start":1.0,"end":2.5,"text":"我来了。","speaker":1},
             {"start":2.6,"end":4.0,"text":"走吧。","speaker":0}]}
            """);
        var state = V4RoleVoices.ParseRecognition(reply.RootElement, Hash, 4.0);
        // Speakers 0 and 1 become 角色1 and 角色2 in the order they first speak. Each line takes its
        // speaker's role, so speaker 0 speaking again at 2.6 s maps back to 角色1. The 1.0 s start
        // of the second line falls before the first line's 1.2 s end, and that overlap is what
        // gets flagged.
        Assert.Equal(new[] { "角色1", "角色2" }, state.Roles.Select(role => role.Name));
        Assert.Equal(new[] { "角色1", "角色2", "角色1" }, state.Lines.Select(line => line.Role));
        Assert.Equal("t-1", state.TraceId);
        // Overlapping lines are kept for the user to correct, and flagged.
        Assert.Contains("重叠", state.ReviewMessage);
    }

    [Fact]
    public void AReplyWithoutSpeakersFailsAndKeepsTheReply()
    {
        using var reply = JsonDocument.Parse("""{"text":"你好。","segments":[{"start":0.0,"end":1.2,"text":"你好。"}]}""");
        // The segment has no speaker field, so parsing throws V4RoleRecognitionException, whose
        // Response keeps the reply text.
        var error = Assert.Throws<V4RoleRecognitionException>(() => V4RoleVoices.ParseRecognition(reply.RootElement, Hash, 2.0));
        Assert.Contains("你好", error.Response);
    }
}

public sealed class NarrationDuckingTests
{
    [Fact]
    public void WordsCloseTogetherDuckAsOneSpan()
    {
        var words = new List<V5NarrationWord> { new() { Text = "你", Start = 1, End = 1.2 }, new() { Text = "好", Start = 1.3, End = 1.5 }, new() { Text = "走", Start = 3, End = 3.4 } };
        var spans = V5NarrationDucking.Activities(words);
        // Words at 1–1.2 and 1.3–1.5 are 0.1 s apart and merge, while 走 at 3 s is 1.5 s later and
        // stays separate. Each span is widened by 0.08 s on both sides: 1 − 0.08 = 0.92 and 1.5 +
        // 0.08 = 1.58, then 2.92 to 3.48.
        Assert.Equal(new[] { (0.92, 1.58), (2.92, 3.48) }, spans.Select(span => (Math.Round(span.Start, 2), Math.Round(span.End, 2))));
    }

    [Fact]
    public void FilterLowersOnlyTheSpansInsideTheSlice()
    {
        var filter = V5NarrationDucking.Filter([new(1, 2), new(5, 6)], 4, 3);
        // Only the 1–2 span appears in the expression, which sets the volume to 0.3 while it is
        // active and to 1 elsewhere; the 5–6 span is left out. eval=frame makes the volume be
        // worked out again for each frame.
        Assert.Equal("volume='if(gt(between(t,1,2),0),0.3,1)':eval=frame", filter);
        // When no span falls inside the slice, the filter is the pass-through anull.
        Assert.Equal("anull", V5NarrationDucking.Filter([new(1, 2)], 10, 3));
    }
}

public sealed class StudioUserTextTests
{
    [Fact]
    public void VisibleTextDropsControlCharactersAndCutsToLength()
    {
        // The NUL, newline and tab between 甲 and 乙 end up as one space, and the trailing spaces
        // are dropped.
        Assert.Equal("甲 乙", StudioUserText.VisibleText("甲\u0000\n\t乙  "));
        // The second argument caps the result at 3 characters.
        Assert.Equal("一二三", StudioUserText.VisibleText("一二三四五", 3));
    }
}

/// <summary>Paid calls reserve their estimate before the request and mark it after, as TornerexClient does.</summary>
[Collection("StudioStorage")]
public sealed class SpendingLedgerTests
{
    [Fact]
    public async Task AReservationPastTheTaskLimitIsRefusedUntilAnEntryIsConfirmedNotCharged()
    {
        using var temp = new TempFolder();
        StudioStorage.TestRoot = Path.Combine(temp.Path, "studio");
        // The main window's confirmation, accepting the quoted price.
        Spending.Confirm = (_, estimate, _) => Task.FromResult(new SpendingDecision(true, estimate ?? 0, false));
        try
        {
            // 10,000 characters at 0.002 is 20 of the default 30 per task.
            var quote = new SpendingQuote("配音生成", "minimax:speech-02-hd:speech", 10_000, 0.002m, "按官方公布价格估算");
            // Reservations count against a per-task limit; the scope ties them to one new task id.
            using var scope = Spending.Scope(Guid.NewGuid());
            var first = await Spending.ReserveAsync(quote, default);
            // Marked as submitted, the entry's 20 stays counted against the limit.
            await Spending.MarkAsync(first, "已提交");
            var entry = Assert.Single(await Spending.EntriesAsync());
            Assert.Equal((20m, "已提交"), (entry.Estimated, entry.State));

            // A second 20 would bring the task to 40, past 30, so the reservation is refused and
            // no entry is added.
            await Assert.ThrowsAsync<BudgetNotSubmittedException>(() => Spending.ReserveAsync(quote, default));
            Assert.Single(await Spending.EntriesAsync());

            // Once the first entry is confirmed not charged, its 20 no longer counts and the same
            // quote fits again. The new entry waits as 提交待确认, listed after the first.
            await Spending.MarkAsync(first, "确认未扣费");
            var second = await Spending.ReserveAsync(quote, default);
            Assert.Equal(new[] { (first!.Id, "确认未扣费"), (second!.Id, "提交待确认") }, (await Spending.EntriesAsync()).Select(entry => (entry.Id, entry.State)));
        }
        finally { Spending.Confirm = null; StudioStorage.TestRoot = null; }
    }
}

/// <summary>Autosave writes the editor's document into the session's history, as the main window's timer does.</summary>
[Collection("StudioStorage")]
public sealed class ProjectHistoryTests
{
    [Fact]
    public async Task SavedVersionsAreListedAndOfferedBackUntilTheSessionClosesCleanly()
    {
        using var temp = new TempFolder();
        StudioStorage.TestRoot = Path.Combine(temp.Path, "studio");
        try
        {
            var info = await TestMedia.VideoAsync(temp.Path, "素材.mp4", 2);
            var project = new CompositionProject();
            project.Tracks[0].Clips.Add(TestMedia.Clip(info, 0, 0, 2));
            var history = new ProjectHistory();
            // The first save records a version of the 2 s project.
            await history.SaveAsync(StudioStorage.Document(project, "source"), "开始编辑");
            // Moving only the cursor makes no new version.
            await history.SaveAsync(StudioStorage.Document(project, "source", 1.5), "自动保存");
            // Trimming the clip end to 1.5 s changes the project itself, so this autosave does
            // make a new version.
            project.Tracks[0].Clips[0] = project.Tracks[0].Clips[0] with { End = 1.5 };
            await history.SaveAsync(StudioStorage.Document(project, "source"), "自动保存");

            var versions = await ProjectHistory.AllAsync();
            // Versions are listed newest first, each with its project length: the 1.5 s autosave,
            // then the 2 s start.
            Assert.Equal(new[] { ("自动保存", 1.5), ("开始编辑", 2.0) }, versions.Select(version => (version.Name, version.Duration)));
            var restored = JsonSerializer.Deserialize<CompositionDocument>(File.ReadAllText(versions[0].File), JsonStore.Options)!;
            Assert.Equal(1.5, restored.Project.Duration, 3);
            // Until the session closes, its history is offered back as interrupted, listing the
            // same versions oldest first.
            Assert.Equal(versions.Select(version => version.Id).Reverse(), (await ProjectHistory.InterruptedAsync())!.Versions.Select(version => version.Id));

            // A clean close clears the interrupted state but keeps both versions.
            await history.CloseAsync();
            Assert.Null(await ProjectHistory.InterruptedAsync());
            Assert.Equal(2, (await ProjectHistory.AllAsync()).Count);
        }
        finally { StudioStorage.TestRoot = null; }
    }
}

[Collection("StudioStorage")]
public sealed class HomeCardPreferencesTests
{
    [Fact]
    public async Task SavedCardsComeBackOnceEachAndAnUnreadableFileGivesNone()
    {
        using var temp = new TempFolder();
        StudioStorage.TestRoot = Path.Combine(temp.Path, "studio");
        try
        {
            var preferences = HomeCardPreferences.Load();
            // The duplicate "highlights" is stored; loading keeps the first of each in order.
            preferences.Tools = ["highlights", "dubbing", "highlights"];
            await preferences.SaveAsync();
            Assert.Equal(new[] { "highlights", "dubbing" }, HomeCardPreferences.Load().Tools);

            // A cut-off JSON file; Load then gives an empty list instead of throwing.
            File.WriteAllText(HomeCardPreferences.FilePath, "{\"tools\":[");
            Assert.Empty(HomeCardPreferences.Load().Tools);
        }
        finally { StudioStorage.TestRoot = null; }
    }
}

public sealed class PlatformPresetsTests
{
    [Fact]
    public void APlatformPresetSetsItsRatioAndQualityAndTheFreePresetKeepsThem()
    {
        var current = new TranscodeOptions { HighQuality = true, Output = "成品" };
        // The vertical preset sets 9:16, a 1080 short side, 30 fps, 8 Mbps and safe areas, while
        // HighQuality and Output carry over from the current options.
        var vertical = PlatformPresets.Apply(PlatformPresets.All.Single(preset => preset.Id == "vertical"), current, true);
        vertical.Validate();
        Assert.Equal(("9:16", 1080, "30", 8, true, "成品", "vertical", true), (vertical.AspectRatio, vertical.ShortSide, vertical.FrameRate, vertical.BitrateMbps, vertical.HighQuality, vertical.Output, vertical.Platform, vertical.SafeAreas));

        // PlatformPresets.All[0] is the free preset. Applied over the vertical options, it keeps
        // ratio, size, rate and bitrate but clears Platform and turns SafeAreas off.
        var free = PlatformPresets.Apply(PlatformPresets.All[0], vertical, false);
        free.Validate();
        Assert.Equal(("9:16", 1080, "30", 8, "", false), (free.AspectRatio, free.ShortSide, free.FrameRate, free.BitrateMbps, free.Platform, free.SafeAreas));
    }
}

[Collection("StudioStorage")]
public sealed class UsageGuideTests
{
    [Fact]
    public async Task CheckFindsChangedAndMissingMediaBesideReadyOnes()
    {
        using var temp = new TempFolder();
        StudioStorage.TestRoot = Path.Combine(temp.Path, "studio");
        CredentialStore.TestFile = Path.Combine(temp.Path, "credentials.json");
        try
        {
            var kept = await TestMedia.VideoAsync(temp.Path, "保留.mp4", 1);
            var changed = await TestMedia.VideoAsync(temp.Path, "改动.mp4", 1);
            var moved = await TestMedia.VideoAsync(temp.Path, "移走.mp4", 1);
            var project = new CompositionProject();
            // Three 1 s clips at 0, 1 and 2 s, one for each source file.
            project.Tracks[0].Clips.AddRange([TestMedia.Clip(kept, 0, 0, 1), TestMedia.Clip(changed, 1, 0, 1), TestMedia.Clip(moved, 2, 0, 1)]);
            var document = StudioStorage.Document(project, "source");
            // After the document has recorded them, 改动.mp4 is rewritten as a 2 s clip and 移走.mp4
            // is deleted.
            await TestMedia.VideoAsync(temp.Path, "改动.mp4", 2);
            File.Delete(moved.Path);

            var results = await UsageGuide.CheckAsync(document, _ => { }, default);
            string State(string item) => results.Single(result => result.Item == item).State;
            // Storage and playback pass, and unchanged media is usable. The rewritten file needs
            // handling and the deleted one must be found again. The account shows as not set,
            // since this test's credential file holds nothing.
            Assert.Equal(("可用", "可用", "可用", "需处理", "需找回", "未设置"),
                (State("保存空间"), State("播放与制作"), State("保留.mp4"), State("改动.mp4"), State("移走.mp4"), State("典名账号")));
            // Checking writes no files into the studio root.
            Assert.Empty(Directory.EnumerateFiles(StudioStorage.Root));
        }
        finally { StudioStorage.TestRoot = null; CredentialStore.TestFile = null; }
    }
}

public sealed class TimelineChaptersTests
{
    [Fact]
    public async Task GeneratedChaptersFollowCutsAndTheIntervalAndKeepManualMarks()
    {
        using var temp = new TempFolder();
        var info = await TestMedia.VideoAsync(temp.Path, "长片.mp4", 20);
        var project = new CompositionProject();
        // The second clip starts 0.1 s after the 20 s grid point, too close for a chapter of its own.
        project.Tracks[0].Clips.AddRange([TestMedia.Clip(info, 0, 0, 20), TestMedia.Clip(info, 20.1, 0, 19.9)]);
        // A manual chapter at 12 s, whose title is trimmed of its surrounding spaces.
        project.Chapters.Add(TimelineChapters.At(project, 12, " 打斗 ", "重点"));

        // Every 10 s over the 40 s timeline gives 0, 10, 20 and 30. The cut at 20.1 s is within
        // 0.1 s of 20, so it gets no mark of its own, and the manual 12 s mark stays.
        TimelineChapters.Generate(project, 10);
        Assert.Equal(new[] { 0.0, 10, 12, 20, 30 }, project.Chapters.Select(chapter => Math.Round(chapter.Time, 3)));
        // Regenerating every 30 s replaces the earlier generated marks with grid points 0 and 30.
        // The cut at 20.1 s, now far from any grid point, gets a mark, and the generated titles
        // are numbered in time order around the kept manual mark.
        TimelineChapters.Generate(project, 30);
        Assert.Equal(new[] { (0.0, "时间章节 1"), (12.0, "打斗"), (20.1, "时间章节 2"), (30.0, "时间章节 3") }, project.Chapters.Select(chapter => (Math.Round(chapter.Time, 3), chapter.Title)));
        var last = project.Chapters[^1];
        // The 30 s mark lies in the second clip, which starts at 20.1 s from source time 0, so its
        // source time is 30 − 20.1 = 9.9.
        Assert.Equal(project.Tracks[0].Clips[1].Id, last.ClipId);
        Assert.Equal(9.9, last.SourceTime, 3);
    }
}
