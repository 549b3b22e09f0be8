/*
 * Business exception for a prerequisite whose post-install check failed. It carries only the
 * prerequisite as data and logs at warning level.
 */
using Microsoft.Extensions.Logging;
using Volo.Abp;

namespace Belrotec.LogiMaster.Deploy.Probes;

/// <summary>
/// 前置组件安装后校验未通过时抛出。
/// </summary>
public class PrerequisiteVerifyFailedException : BusinessException
{
    public PrerequisiteVerifyFailedException(Prerequisite prerequisite)
        : base("Deploy:Prerequisite:0003", logLevel: LogLevel.Warning)
    {
        WithData("Prerequisite", prerequisite);
    }
}
