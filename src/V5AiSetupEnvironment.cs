using System.Windows;

namespace VideoWorkbench;

/// <summary>Reads the local configuration only: whether a credential is stored, never whether it works.</summary>
internal sealed class V5AiSetupEnvironment : IV5AiSetupEnvironment
{
    public V5AiSetupLocalState Inspect(V5AiSetupStep step)
    {
        switch (step)
        {
            case V5AiSetupStep.Ark:
                return AiAccountSetup.Read(AiService.VolcArk).Length > 0 ? new(true, "已保存方舟 Key", "") : new(false, "尚未配置方舟 Key", "");
            case V5AiSetupStep.Speech:
                try
                {
                    VolcSpeechSettings.Load().ReadCredentials();
                    return new(true, "已保存豆包语音凭据", "");
                }
                catch (IOException exception) { return new(false, "尚未配置有效的豆包语音凭据", exception.Message); }
            case V5AiSetupStep.Music:
                return V4AutoMixMusicConfiguration.Enabled ? new(true, "已确认 AI 配乐服务", "") : new(false, "尚未配置 AI 配乐", "本地音乐不受影响");
            default:
                return AiAccountSetup.Read(AiService.MediaKit).Length > 0 ? new(true, "已保存 MediaKit Key", "") : new(false, "尚未配置 MediaKit Key", "");
        }
    }

    public void OpenOfficial(string url) => V5AiGuide.Open(url);

    public void OpenSettings(Window owner, V5AiSetupStep step) =>
        new TornerexSettingsDialog(null, null, true, step == V5AiSetupStep.MediaKit ? AiService.MediaKit : AiService.VolcArk) { Owner = owner }.ShowDialog();
}
