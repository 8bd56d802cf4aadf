using Xunit;

namespace VideoWorkbench.Tests;

public sealed class V4ShortDramaTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "V4ShortDramaTests_" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    [Fact]
    public void PresetsPassValidationAndLeaveFlipAndStickerAsChosen()
    {
        var options = new V4ShortDramaDedupOptions { Mirrored = true, StickerEnabled = true, StickerText = "剧情观察" };
        foreach (string preset in V4ShortDramaDedup.Presets)
        {
            V4ShortDramaDedup.ApplyPreset(options, preset);
            V4ShortDramaDedup.Validate(options);
            Assert.Equal(preset, options.Preset);
            Assert.Equal(preset != "off", options.Enabled);
            Assert.True(options.Mirrored && options.StickerEnabled);
        }
        Assert.Throws<ArgumentException>(() => V4ShortDramaDedup.ApplyPreset(options, "maximum"));
    }

    [Fact]
    public void ValidationRefusesValuesOutsideTheDialogRanges()
    {
        Assert.Throws<IOException>(() => V4ShortDramaDedup.Validate(new V4ShortDramaDedupOptions { Contrast = 1.4 }));
        Assert.Throws<IOException>(() => V4ShortDramaDedup.Validate(new V4ShortDramaDedupOptions { StickerEnabled = true, StickerText = " " }));
        Assert.Throws<IOException>(() => V4ShortDramaDedup.Validate(new V4ShortDramaDedupOptions { StickerPreparedPath = Path.Combine(root, "a.png") }));
    }

    [Fact]
    public async Task SavedTaskLoadsBackAndAStaleCopyCannotOverwriteIt()
    {
        V4ShortDramaSession session = await V4ShortDramaProduction.CreateAsync(root);
        session.Name = "第一部 · 混剪";
        session.TargetSeconds = 45;
        session.Requirements = "保留完整对白";
        session.Analysis.Warnings.Add("需回看第二集");
        V4ShortDramaDedup.ApplyPreset(session.Dedup, "strong");
        await session.SaveAsync();

        V4ShortDramaSession loaded = await V4ShortDramaProduction.LoadAsync(session.FileName);
        Assert.Equal(session.Id, loaded.Id);
        Assert.Equal(session.Folder, loaded.Folder);
        Assert.Equal(("第一部 · 混剪", 45d, "保留完整对白", "strong"), (loaded.Name, loaded.TargetSeconds, loaded.Requirements, loaded.Dedup.Preset));
        Assert.Equal(new[] { "需回看第二集" }, loaded.Analysis.Warnings);
        Assert.Equal(session.PersistedHash, loaded.PersistedHash);

        loaded.Notice = "另一窗口的修改";
        await loaded.SaveAsync();
        await Assert.ThrowsAsync<IOException>(() => session.SaveAsync());
    }
}
