/*
 * Wraps an interrupted cloud media-processing step as an IOException that carries the step's
 * operation code and task id, and maps that code to a user-facing label and message.
 */
using System.Net.Http.Json;

namespace VideoWorkbench;

// 云端画面处理连接未恢复时的异常:记录中断的操作与任务编号,并给出面向用户的说明。
// 提交画面处理(inference)中断时是否受理尚未确认,提示不会自动重新生成。
internal sealed class MediaKitConnectionException(string operation, string taskId, System.Exception inner) : System.IO.IOException("云端画面处理连接尚未恢复。", inner)
{
    internal string Operation { get; } = operation;
    internal string TaskId { get; } = taskId;
    /// <summary>
    /// Unrecognized operation codes fall back to the generic preparation label.
    /// </summary>
    static internal string Label(string operation) => operation switch
    {
        "upload-target" => "申请素材上传地址",
        "upload" => "上传画面片段",
        "inference" => "提交画面处理",
        "query" => "查询画面处理进度",
        "download" => "下载画面处理结果",
        _ => "准备画面处理"
    };
    /// <summary>
    /// Only "inference" gets the wording that acceptance is unconfirmed; other codes name the step
    /// and direct the user to resume.
    /// </summary>
    internal string UserMessage => Operation == "inference"
        ? "提交画面处理时连接中断，是否受理尚未确认。已保留提交凭据，不会自动重新生成。请保留原任务并凭诊断编号联系支持；已完成的视频、配音和配乐均保留。"
        : $"{Label(Operation)}暂未完成，已尝试恢复连接。已完成的视频、配音和配乐均保留。请检查网络后点击“继续制作并检测”，从本步骤继续；已受理任务不会重新生成。";
}
