using System.Text.RegularExpressions;

namespace VideoWorkbench;

/// <summary>
/// Volcengine AI MediaKit: the cloud services receive their media only through the account
/// server's relay.
/// </summary>
internal sealed class VolcMediaKitClient
{
    /// <summary>
    /// A public media address must be the relay's own form, the server base plus
    /// "api/media-relay/" plus the 43-character id and ".mp3" or ".mp4"; any other address would
    /// hand a cloud service a file the program never checked.
    /// </summary>
    internal static void ValidatePublicUrl(string url)
    {
        string prefix = AccountClient.Server + "api/media-relay/";
        if (url is null || !url.StartsWith(prefix, StringComparison.Ordinal)
            || !Regex.IsMatch(url[prefix.Length..], @"^[A-Za-z0-9_-]{43}\.(?:mp3|mp4)$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)))
            throw new IOException("云端处理素材的传送地址无效，尚未提交。");
    }
}
