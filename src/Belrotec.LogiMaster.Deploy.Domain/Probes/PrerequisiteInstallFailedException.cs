/*
 * Business exception for a failed prerequisite install. It carries a fixed error code, logs at
 * warning level, and attaches the prerequisite and the detail text as data.
 */
using Microsoft.Extensions.Logging;
using Volo.Abp;

namespace Belrotec.LogiMaster.Deploy.Probes;

/// <summary>前置组件安装失败时抛出;保留 ErrorCode/Data,便于 UI 分级呈现。</summary>
public class PrerequisiteInstallFailedException : BusinessException
{
    public PrerequisiteInstallFailedException(Prerequisite prerequisite, string detail)
        : base("Deploy:Prerequisite:0002", logLevel: LogLevel.Warning)
    {
        WithData("Prerequisite", prerequisite);
        WithData("Detail", detail);
    }
}
