/*
 * Supported database engines, with explicit values pinning each member's number.
 */
namespace Belrotec.LogiMaster.Deploy;

public enum DatabaseKind
{
    PostgreSql = 0,
    MySql = 1,
}
