namespace VideoWorkbench;

/// <summary>
/// The gate a working copy passes before it is prepared (Camera.PrepareAsync): as the account
/// services do before work for the account, it needs the licensed account to be signed in.
/// </summary>
internal static class ProjectHistoryAware
{
    internal static void EnsureWorkingAssetPreparationAllowed()
    {
        _ = AccountClient.User ?? throw new UnauthorizedAccessException("账号登录状态需要重新确认，请保存任务后重新登录。");
    }
}
