/*
 * Maps a fixed set of long feature names to shorter display labels. Any name not in the table is
 * returned unchanged, for example "查找素材" or an empty string.
 */
namespace VideoWorkbench;

internal static class FeatureNames
{
    internal static string Display(string name) => name switch
    {
        "智能找素材" => "查找素材",
        "按文字编排" => "文字剪辑",
        "多角色配音" => "角色配音",
        "配音口型调整" => "口型调整",
        "画面字幕提取" => "字幕提取",
        "重复素材检查" => "重复检查",
        "流畅慢动作" => "流畅慢放",
        "关键词批注" => "重点批注",
        "AI编排建议" => "编排建议",
        "发布素材包" => "发布打包",
        "剪辑工程导出" => "工程导出",
        "硬字幕清除" => "清除字幕",
        "说话人分离" => "角色分离",
        "人声与音乐分离" => "人声分离",
        "AI 人声净化" => "人声净化",
        _ => name,
    };
}
