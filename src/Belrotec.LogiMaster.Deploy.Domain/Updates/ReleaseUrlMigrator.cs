/*
 * Maps old release URLs to current ones: an exact, case-insensitive match on the legacy manifest
 * URL returns the new manifest URL.
 */
namespace Belrotec.LogiMaster.Deploy.Updates;

/// <summary>
/// 将历史 OSS 地址迁移到新的发布地址，保证已安装客户端能收到新版更新。
/// </summary>
public static class ReleaseUrlMigrator
{
    public static string Migrate(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return url;
        }

        // A legacy package base prefix is swapped for the new base with the remainder kept; other
        // input is returned unchanged and untrimmed.
        var normalized = url.Trim();
        if (string.Equals(normalized, DeployConsts.Releases.LegacyClientManifestUrl, StringComparison.OrdinalIgnoreCase))
        {
            return DeployConsts.Releases.ClientManifestUrl;
        }

        if (normalized.StartsWith(DeployConsts.Releases.LegacyPackagesBaseUrl, StringComparison.OrdinalIgnoreCase))
        {
            // Example: the legacy base followed by "/x/app.zip" becomes the new base followed by
            // "/x/app.zip".
            return DeployConsts.Releases.PackagesBaseUrl + normalized[DeployConsts.Releases.LegacyPackagesBaseUrl.Length..];
        }

        return url;
    }
}
