using System.Net;

namespace VideoWorkbench;

/// <summary>
/// 典名 reported that the requested model does not exist or is not open to this key. It is an
/// HttpRequestException so status-based handling still applies; UserMessage is what the user sees.
/// </summary>
internal sealed class TornerexModelUnavailableException(string message, HttpStatusCode? status)
    : HttpRequestException(message, null, status)
{
    internal string UserMessage => "所选典名模型暂不可用。请打开“设置”刷新可用模型并换用其他模型后继续；原片和已完成的结果保留，软件不会自动重复提交。";
}
