/*
 * Reads semicolon-separated key=value connection strings into a DatabaseConnection and guesses
 * whether a string is PostgreSQL or MySQL. Parse and LooksLike split pairs the same way: the key
 * is the trimmed text before the first '=' and is compared case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belrotec.LogiMaster.Deploy.Projects;

namespace Belrotec.LogiMaster.Deploy.Parsing;

/// <summary>数据库连接字符串键值对解析器。</summary>
/// <remarks>
/// 只做解析，不做网络探测 —— 探测属于 ExternalServiceChecker 的职责边界。
/// 为方便测试下沉到 Domain 纯静态工具。
/// </remarks>
public static class ConnectionStringParser
{
    /// <summary>拆分 `Host=...;Port=...;Database=...;Username=...;Password=...` 形字符串。</summary>
    public static DatabaseConnection Parse(string connectionString, DatabaseKind kind)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in (connectionString ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var idx = pair.IndexOf('=');
            // A pair with no '=' (index -1) or starting with '=' (index 0) has no key and is
            // dropped; a repeated key keeps its last value.
            if (idx <= 0) continue;
            values[pair[..idx].Trim()] = pair[(idx + 1)..].Trim();
        }

        // For "Server=db;Port=abc;Uid=sa" with MySql this gives Host "db", Port 3306 because "abc"
        // does not parse, Database "", User "sa" and Password null.
        return new DatabaseConnection
        {
            Host = First(values, "Host", "Server", "Data Source") ?? "127.0.0.1",
            Port = int.TryParse(First(values, "Port"), out var portVal)
                 ? portVal
                 : DefaultPort(kind),
            Database = First(values, "Database", "Initial Catalog") ?? string.Empty,
            User = First(values, "User ID", "Username", "User", "Uid") ?? string.Empty,
            Password = First(values, "Password", "Pwd")
        };
    }

    /// <summary>
    /// Every kind other than MySql falls back to 5432.
    /// </summary>
    public static int DefaultPort(DatabaseKind kind) => kind == DatabaseKind.MySql ? 3306 : 5432;

    /// <summary>是否看起来是该类型的连接字符串（迁移启用关键词检测）。</summary>
    public static bool LooksLike(string connectionString, DatabaseKind kind)
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in (connectionString ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var idx = pair.IndexOf('=');
            if (idx > 0) keys.Add(pair[..idx].Trim());
        }
        // Host or Username marks PostgreSQL. MySQL needs one of Uid, Pwd, Server or Data Source
        // and no Host, so "Host=x;Uid=y" counts only as PostgreSQL, while "Username=u;Server=s"
        // counts as both.
        return kind switch
        {
            DatabaseKind.PostgreSql => keys.Contains("Host") || keys.Contains("Username"),
            DatabaseKind.MySql => (keys.Contains("Uid") || keys.Contains("Pwd") || keys.Contains("Server") || keys.Contains("Data Source")) && !keys.Contains("Host"),
            _ => false
        };
    }

    /// <summary>
    /// Keys are tried in the given priority order and blank values are skipped, so "Host=
    /// ;Server=db" gives "db"; null means no listed key had a value.
    /// </summary>
    static string? First(Dictionary<string, string> values, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)) return value;
        }
        return null;
    }
}
