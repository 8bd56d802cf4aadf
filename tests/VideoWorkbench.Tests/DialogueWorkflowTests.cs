/*
 * Runs DialogueWorkflow's two steps in order: AnalyzeAsync fills the session's draft text, and
 * PrepareAsync turns confirmed text into a dubbing task. The constructor points CredentialStore at
 * a credentials file inside this class's folder and saves a Tornerex key before any test runs, and
 * Dispose clears that setting and deletes the folder. SessionAsync gives both tests the same
 * one-clip, six-second original and three lines of source dialogue.
 */
using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>Dialogue adaptation as its dialog runs it: the rewrite asked of the 典名 stand-in, then the dubbing task made from the confirmed lines.</summary>
[Collection("StudioStorage")]
public sealed class DialogueWorkflowTests : IClassFixture<TornerexStandInFixture>, IDisposable
{
    /// <summary>
    /// The credentials file and every generated file live under this folder, so one recursive
    /// delete in Dispose removes them all.
    /// </summary>
    private readonly string folder = TestMedia.Folder("dialogue");

    public DialogueWorkflowTests()
    {
        // TestFile is set before Save, so the key is written to this folder's file; Interactive is
        // switched off before saving.
        CredentialStore.TestFile = Path.Combine(folder, "credentials.json");
        AiAccountSetup.Interactive = false;
        AiAccountSetup.Save(AiService.Tornerex, "sk-standin-dialogue");
    }

    public void Dispose()
    {
        // The file setting is cleared before the folder goes away; an IOException from the delete
        // is swallowed, so cleanup cannot fail a test.
        CredentialStore.TestFile = null;
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// The original runs from 0 to 6 s on track 0, and the three source lines are joined by '\n',
    /// the separator the assertions split on.
    /// </summary>
    private async Task<DialogueSession> SessionAsync()
    {
        var video = await TestMedia.VideoAsync(folder, "原片.mp4", 6);
        var project = new CompositionProject();
        project.Tracks[0].Clips.Add(TestMedia.Clip(video, 0, 0, 6));
        return new DialogueSession { Original = StudioStorage.Document(project, "source", 0, [video]), SourceText = "你为什么骗我？\n我没有骗你。\n那这封信是谁写的？" };
    }

    [Fact]
    public async Task AnalysisGivesAnUnconfirmedDraftOfWholeSentences()
    {
        var session = await SessionAsync();

        await DialogueWorkflow.AnalyzeAsync(session, folder, CancellationToken.None);

        // The draft is split on '\n' like the source; it must hold between 1 and 150 lines, none
        // of them blank.
        var lines = session.Text.Split('\n');
        Assert.InRange(lines.Length, 1, 150);
        Assert.All(lines, line => Assert.False(string.IsNullOrWhiteSpace(line)));
        Assert.False(session.Confirmed);
        // The expected hash is taken over SourceText, a newline and Instructions, in that order.
        Assert.Equal(DubbingProject.Hash(session.SourceText + "\n" + session.Instructions), session.AnalysisHash);
        // The same request keeps the draft being reviewed instead of asking again.
        session.Text = "我改过的第一句。";
        await DialogueWorkflow.AnalyzeAsync(session, folder, CancellationToken.None);
        Assert.Equal("我改过的第一句。", session.Text);
    }

    [Fact]
    public async Task ConfirmedLinesBecomeOneDubbingSentenceEach()
    {
        var session = await SessionAsync();
        session.Text = "你怎么能骗我？\n我真的没有骗你。\n那这封信又是谁写的？";
        // PrepareAsync throws IOException while Confirmed is false, even though Text already holds
        // three lines.
        await Assert.ThrowsAsync<IOException>(() => DialogueWorkflow.PrepareAsync(session, folder, CancellationToken.None));
        session.Confirmed = true;

        var dubbing = await DialogueWorkflow.PrepareAsync(session, folder, CancellationToken.None);

        // Each confirmed line becomes one sentence, in order; OriginalText keeps the source
        // dialogue, and the original clip's source file carries over.
        Assert.Equal(session.Text.Split('\n'), dubbing.Sentences.Select(sentence => sentence.Text));
        Assert.Equal(session.SourceText, dubbing.OriginalText);
        Assert.Equal(session.Original.Project.Clips.Single().Source, dubbing.Original.Clips.Single().Source);
        Assert.True(File.Exists(Path.Combine(dubbing.Folder, "配音任务.json")));
        // The same confirmed lines open the same task again.
        Assert.Equal(dubbing.Folder, (await DialogueWorkflow.PrepareAsync(session, folder, CancellationToken.None)).Folder);
    }
}
