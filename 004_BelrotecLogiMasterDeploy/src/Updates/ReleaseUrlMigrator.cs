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

        var normalized = url.Trim();
        if (string.Equals(normalized, "https://old-cdn.example/client/latest.json", StringComparison.OrdinalIgnoreCase))
        {
            return "https://new-cdn.example/deploy/client/latest.json";
        }

        if (normalized.StartsWith("https://old-cdn.example/packages/", StringComparison.OrdinalIgnoreCase))
        {
            return "https://new-cdn.example/deploy/packages/" + normalized["https://old-cdn.example/packages/".Length..];
        }

        return url;
    }
}
