/*
 * Checks that a clip's options carry a cloud target, and throws if not. Otherwise it hands the
 * whole character generation to the cloud processor.
 */
namespace VideoWorkbench;

internal sealed class V4CharacterEngine : IV4CharacterEngine
{
    public Task<string> GenerateAsync(CompositionClip clip, CharacterOptions options, string folder,
        Action<string> progress, CancellationToken token)
    {
        if (options.CloudTarget == null)
        {
            throw new IOException("请先用云端识别人物并核对出场片段，再选择参考照片。旧版人物记录和结果会保留；可重新导入原视频建立云端任务。");
        }
        return V4CloudCharacter.ProcessAsync(clip, options, folder, progress, token);
    }
}
