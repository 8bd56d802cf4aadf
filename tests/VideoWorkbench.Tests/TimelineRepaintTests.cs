using System.Text.Json;
using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>
/// The timeline repaint in a mode that goes to Runway, with the Runway service given its key (without one it asks
/// for the key through the WPF application, which cannot load here): the working copy is rendered and frozen here,
/// its upload goes through the account relay, which holds no session, so the run ends before Runway is asked.
/// </summary>
public sealed class TimelineRepaintTests : IDisposable
{
    private readonly string folder = TestMedia.Folder("timeline-repaint");

    public TimelineRepaintTests()
    {
        CredentialStore.TestFile = Path.Combine(folder, "credentials.json");
        AiAccountSetup.Interactive = false;
    }

    public void Dispose()
    {
        CredentialStore.TestFile = null;
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    [Fact]
    public async Task TheWorkingCopyIsFrozenAndTheRunStopsAtTheRefusedSession()
    {
        var video = await TestMedia.VideoAsync(folder, "原片.mp4", 6);
        var project = new CompositionProject { Engaged = true };
        project.Tracks[0].Clips.Add(TestMedia.Clip(video, 0, 0, video.Duration));
        var session = new TimelineRepaintSession { Original = StudioStorage.Document(project, "source", 0, [video]), Start = 1, End = 4, Prompt = "换到人物侧面的机位", Mode = "angle" };

        var error = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => TimelineRepaint.GenerateAsync(session, folder, _ => { }, CancellationToken.None, new RunwayTimelineService("rw-standin-key-0123456789")));

        Assert.Equal("请先登录账号。", error.Message);
        // The 1–4 s range became the 3 s working copy whose hash the state records; nothing was uploaded or submitted.
        var state = JsonSerializer.Deserialize<TimelineRepaintState>(await File.ReadAllTextAsync(Path.Combine(session.StateFolder, "改绘记录.json")), JsonStore.Options)!;
        var work = await new Transcoder().ProbeAsync(Path.Combine(session.StateFolder, "输入.mp4"), CancellationToken.None);
        Assert.InRange(work.Duration, 2.95, 3.1);
        Assert.Equal(await ProjectTransport.HashAsync(work.Path, CancellationToken.None), state.InputHash);
        Assert.Equal(("", "", false), (state.UploadUrl, state.TaskId, state.SubmissionPending));
        Assert.Equal(await ProjectTransport.HashAsync(video.Path, CancellationToken.None), session.SourceHashes[video.Path]);
    }

    /// <summary>A Runway stand-in whose task returns a clip 0.2 s longer than the range it was given.</summary>
    private sealed class LongResult(string folder) : ITimelineRepaintService
    {
        public Task PrepareAsync(CancellationToken token) => Task.CompletedTask;
        public Task<(string Id, string Url)> UploadAsync(string path, CancellationToken token) => Task.FromResult(("upload-1", "https://relay.example.com/input.mp4"));
        public Task<string> SubmitAsync(object payload, double seconds, CancellationToken token) => Task.FromResult("task-1");
        public async Task DownloadAsync(string taskId, string output, Action<string> progress, CancellationToken token)
            => File.Copy((await TestMedia.VideoAsync(folder, "云端返回.mp4", 3.2, audio: false)).Path, output, true);
        public Task RemoveUploadAsync(string id) => Task.CompletedTask;
    }

    [Fact]
    public async Task AnAlignedResultWhoseHashWasNotSavedIsMadeAgainOnTheNextRun()
    {
        var video = await TestMedia.VideoAsync(folder, "原片.mp4", 6);
        var project = new CompositionProject { Engaged = true };
        project.Tracks[0].Clips.Add(TestMedia.Clip(video, 0, 0, video.Duration));
        var session = new TimelineRepaintSession { Original = StudioStorage.Document(project, "source", 0, [video]), Start = 1, End = 4, Prompt = "换到人物侧面的机位", Mode = "angle", AlignDuration = true };
        await TimelineRepaint.GenerateAsync(session, folder, _ => { }, CancellationToken.None, new LongResult(folder));
        // Stopped after the aligned file was moved into place and before its hash was saved.
        string statePath = Path.Combine(session.StateFolder, "改绘记录.json");
        var state = JsonSerializer.Deserialize<TimelineRepaintState>(await File.ReadAllTextAsync(statePath), JsonStore.Options)!;
        state.OutputHash = "";
        await JsonStore.SaveAsync(statePath, state);

        await TimelineRepaint.GenerateAsync(session, folder, _ => { }, CancellationToken.None, new LongResult(folder));

        Assert.Equal(await ProjectTransport.HashAsync(session.Generated, CancellationToken.None), session.GeneratedHash);
        Assert.InRange((await new Transcoder().ProbeAsync(session.Generated, CancellationToken.None)).Duration, 2.96, 3.04);
    }
}
