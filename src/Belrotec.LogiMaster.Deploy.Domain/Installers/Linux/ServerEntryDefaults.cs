/*
 * Default container names for the local PostgreSQL, MySQL and Redis instances, all with the
 * logimaster- prefix.
 */
namespace Belrotec.LogiMaster.Deploy.Installers.Linux;

/// <summary>
/// 本机数据库容器的默认名称。
/// </summary>
public static class ServerEntryDefaults
{
    public const string Postgres = "logimaster-postgres";
    public const string MySql = "logimaster-mysql";
    public const string Redis = "logimaster-redis";
}
