/*
 * Converts between DatabaseKind and Prerequisite and picks the dump tool name. Any value other
 * than MySql falls back to PostgreSQL.
 */
namespace Belrotec.LogiMaster.Deploy;

public static class DatabaseKinds
{
    /// <summary>
    /// Returns null for prerequisites that are not databases, such as Redis or Docker.
    /// </summary>
    public static DatabaseKind? FromPrerequisite(Prerequisite prerequisite)
        => prerequisite switch
        {
            Prerequisite.PostgreSql => DatabaseKind.PostgreSql,
            Prerequisite.MySql => DatabaseKind.MySql,
            _ => null,
        };

    public static Prerequisite ToPrerequisite(DatabaseKind kind)
        => kind == DatabaseKind.MySql ? Prerequisite.MySql : Prerequisite.PostgreSql;

    public static string DumpTool(DatabaseKind kind)
        => kind == DatabaseKind.MySql ? "mysqldump" : "pg_dump";
}
