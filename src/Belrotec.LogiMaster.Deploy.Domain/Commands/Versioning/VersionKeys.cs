/*
 * Constant keys for the rollback target and source and for cleanup deletion results, grouped by a
 * Rollback: or Cleanup: prefix.
 */
namespace Belrotec.LogiMaster.Deploy.Commands.Versioning;

public static class VersionKeys
{
    public const string RollbackTarget = "Rollback:Target";
    public const string RollbackFrom = "Rollback:From";
    public const string Deleted = "Cleanup:Deleted";
    public const string DeletedPackages = "Cleanup:DeletedPackages";
}
