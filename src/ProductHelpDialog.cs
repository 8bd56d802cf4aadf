using System.Threading.Tasks;

namespace VideoWorkbench;

/// <summary>
/// Help from the home page. Settings and the task center are the two places users are sent to
/// most; the chosen one is read from SelectedAction after the dialog closes.
/// </summary>
internal sealed class ProductHelpDialog : StudioDialog
{
    internal ProductHelpAction SelectedAction { get; private set; }

    internal ProductHelpDialog() : base("使用帮助", "从首页选择一项功能，先阅读介绍再进入；每项功能的教程和操作说明可在介绍页打开。遇到问题时，可在这里进入服务设置或任务中心。")
    {
        Body.Children.Add(Text("① 首页卡片进入对应制作流程；“自由编辑”进入时间轴，自行调整画面、声音与字幕。\n② 需要 AI 分析、配音或生成的功能，先在“设置”中保存对应服务账号。\n③ 制作中的任务可暂停；从“任务中心”继续时保留已完成内容。\n④ 成品、项目和历史版本保存在本机，原素材不会被修改。"));
        Body.Children.Add(Text("常见问题：\n按钮暂时不可用：多数轨道工具需要先加入轨道，或等待当前操作结束。\n提示缺少服务账号：打开设置，保存账号后回到原窗口继续。\n处理失败或中断：任务中心保留完成内容，先按提示排查再继续。"));
        Command("服务设置", () => Choose(ProductHelpAction.Settings));
        Command("任务中心", () => Choose(ProductHelpAction.Tasks));
        Command("关闭", () => Choose(ProductHelpAction.None), true);
    }

    private Task Choose(ProductHelpAction action)
    {
        SelectedAction = action;
        Close();
        return Task.CompletedTask;
    }
}
