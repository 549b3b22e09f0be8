/*
 * Constant keys for the deploy plan, the migration exit code and per-component health results,
 * e.g. Health:api for a component named api.
 */
namespace Belrotec.LogiMaster.Deploy.Commands.Deploy;

public static class DeployContextKeys
{
    public const string Plan = "DeployPlan";

    /// <summary>迁移退出码。</summary>
    public const string MigrationExitCode = "MigrationExitCode";

    /// <summary>健康结果键前缀：Health:{component}。</summary>
    public const string HealthPrefix = "Health:";
}
