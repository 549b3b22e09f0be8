/*
 * Builds local-time version stamps in yyyyMMdd-HHmmss form and makes them unique by probing a
 * caller-supplied existence check.
 */
using System;
using System.Threading.Tasks;
namespace Belrotec.LogiMaster.Deploy.Packages;

/// <summary>
/// 版本戳生成：以时间戳定版本，版本列表里便能按时间定位打包。
/// </summary>
public static class VersionStampFactory
{
    /// <summary>时间戳转版本戳（转本地时间后格式化为 yyyyMMdd-HHmmss）。</summary>
    public static string Create(DateTimeOffset time) =>
        time.ToLocalTime().ToString("yyyyMMdd-HHmmss");

    /// <summary>循环 -2 / -3…直到不撞库。</summary>
    public static async Task<string> UniqueAsync(string stamp, Func<string, Task<bool>> existsAsync)
    {
        var candidate = stamp;
        var n = 2;
        // Tries stamp, then stamp-2, stamp-3 and so on, returning the first one existsAsync
        // reports as free.
        while (await existsAsync(candidate))
        {
            candidate = $"{stamp}-{n}";
            n++;
        }

        return candidate;
    }
}
