// Stands in for the licence and account server (AccountClient.Server): login, registration policy, session, logout,
// media relay, diagnostics events, the watermark API and the support assistant. It refuses every call.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace VideoWorkbench.Stubs;

public static class LicenceServer
{
    /// <summary>
    /// Every call, whatever its path or method, gets 401 with the server's error body {"detail": "..."}: a call that
    /// carries a session is told the session is not valid, any other that no licence is granted.
    /// </summary>
    public static Task<StandIn> StartAsync() => StandIn.StartAsync(app => app.Map("/{**path}", (HttpRequest request) =>
        Results.Json(new { detail = request.Headers.Authorization.Count > 0 ? "登录已失效，请重新登录。" : "该账号未获得授权，请联系管理员开通。" }, statusCode: 401)));
}
