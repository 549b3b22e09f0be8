/*
 * Configures one prerequisite on one server and decides which fields apply to which kind. The
 * runtime uses install directory and version; PostgreSQL and MySQL use endpoint, account and
 * database; Redis uses only the endpoint. The static Has* predicates encode that table, DefaultFor
 * builds a starting value from it, and WithDefaults fills blanks in a user-edited entry from those
 * defaults. Password and database name never receive a default.
 */
namespace Belrotec.LogiMaster.Deploy.Projects;

/// <summary>一台服务器上一项前置依赖的配置。不是每种依赖都需要全部字段:运行时只需要安装目录和版本。</summary>
public class ServerPrerequisite
{
    public Prerequisite Kind { get; set; }

    /// <summary>安装目录。仅运行时有意义。</summary>
    public string? InstallDir { get; set; }

    /// <summary>版本号。仅运行时有意义。</summary>
    public string? Version { get; set; }

    /// <summary>监听地址。仅服务端有意义。</summary>
    public string? Host { get; set; }

    /// <summary>端口。仅服务端有意义。</summary>
    public int? Port { get; set; }

    /// <summary>管理账户。</summary>
    public string? User { get; set; }

    /// <summary>管理口令。</summary>
    public string? Password { get; set; }

    /// <summary>要创建的数据库名。为空则不创建。</summary>
    public string? Database { get; set; }

    /// <summary>这一项需要填安装目录。</summary>
    public static bool HasInstallDir(Prerequisite p) => p == Prerequisite.DotnetRuntime;

    /// <summary>这一项需要填版本号。</summary>
    public static bool HasVersion(Prerequisite p) => p == Prerequisite.DotnetRuntime;

    /// <summary>这一项需要填地址和端口。</summary>
    public static bool HasEndpoint(Prerequisite p) =>
        p is Prerequisite.PostgreSql or Prerequisite.MySql or Prerequisite.Redis;

    /// <summary>这一项需要填账户和口令。</summary>
    public static bool HasUser(Prerequisite p) =>
        p is Prerequisite.PostgreSql or Prerequisite.MySql;

    /// <summary>这一项可以填要创建的数据库名。</summary>
    public static bool HasDatabase(Prerequisite p) =>
        p is Prerequisite.PostgreSql or Prerequisite.MySql;

    /// <summary>
    /// Null for kinds without an endpoint, so DefaultFor leaves Port empty for them.
    /// </summary>
    public static int? DefaultPort(Prerequisite p) => p switch
    {
        Prerequisite.PostgreSql => 5432,
        Prerequisite.MySql => 3306,
        Prerequisite.Redis => 6379,
        _ => null,
    };

    public static string? DefaultUser(Prerequisite p) => p switch
    {
        Prerequisite.PostgreSql => "postgres",
        Prerequisite.MySql => "root",
        _ => null,
    };

    public static ServerPrerequisite DefaultFor(Prerequisite kind) => new()
    {
        Kind = kind,
        InstallDir = HasInstallDir(kind) ? "/opt/dotnet" : null,
        Version = HasVersion(kind) ? "9.0" : null,
        Host = HasEndpoint(kind) ? "127.0.0.1" : null,
        Port = DefaultPort(kind),
        User = DefaultUser(kind),
    };

    /// <summary>把空项补成该类依赖的默认值。</summary>
    public ServerPrerequisite WithDefaults()
    {
        // Builds a new object and leaves this one unchanged.
        var defaults = DefaultFor(Kind);
        // Whitespace-only text counts as blank and is replaced by the default, other text is
        // trimmed; Port is replaced only when null, so 0 is kept; Password is copied untouched; a
        // blank Database becomes null and is never defaulted. Values set for fields that do not
        // apply to the kind are still kept.
        return new ServerPrerequisite
        {
            Kind = Kind,
            InstallDir = string.IsNullOrWhiteSpace(InstallDir) ? defaults.InstallDir : InstallDir.Trim(),
            Version = string.IsNullOrWhiteSpace(Version) ? defaults.Version : Version.Trim(),
            Host = string.IsNullOrWhiteSpace(Host) ? defaults.Host : Host.Trim(),
            Port = Port is { } p ? p : defaults.Port,
            User = string.IsNullOrWhiteSpace(User) ? defaults.User : User.Trim(),
            Password = Password,
            Database = string.IsNullOrWhiteSpace(Database) ? null : Database.Trim(),
        };
    }
}
