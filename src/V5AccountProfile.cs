namespace VideoWorkbench;

/// <summary>How the signed-in licence stands; Trial is kept for servers that report a trial licence.</summary>
internal enum V5AccountState { Inactive = 0, Active = 1, Trial = 2, Expired = 3 }

/// <summary>The account as the workbench's profile button shows it, read from the signed-in user.</summary>
internal sealed record V5AccountProfile(string DisplayName, string StatusText, string DetailText, V5AccountState Level)
{
    internal static V5AccountProfile Read()
    {
        var user = AccountClient.User;
        if (user is null) return new("未登录", "请先登录", "登录后可查看授权有效期。", V5AccountState.Inactive);
        var expires = DateTimeOffset.FromUnixTimeSeconds(user.ExpiresAt);
        var expired = expires <= DateTimeOffset.UtcNow;
        return new(user.Username, expired ? "授权已到期" : "授权有效",
            (expired ? "授权已于 " : "有效期至 ") + expires.LocalDateTime.ToString("yyyy年MM月dd日 HH:mm"),
            expired ? V5AccountState.Expired : V5AccountState.Active);
    }
}
