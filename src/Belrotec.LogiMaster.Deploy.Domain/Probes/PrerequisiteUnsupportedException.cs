/*
 * Business exception raised when a prerequisite has no registration for an OS. It carries a fixed
 * error code, logs at warning level, and attaches both values as data.
 */
using Microsoft.Extensions.Logging;
using Volo.Abp;

namespace Belrotec.LogiMaster.Deploy.Probes;

/// <summary>平台不支持该前置组件时抛出;保留 ErrorCode/Data,便于 UI 分级呈现。</summary>
public class PrerequisiteUnsupportedException : BusinessException
{
    public PrerequisiteUnsupportedException(Prerequisite prerequisite, OsFamily family)
        : base("Deploy:Prerequisite:0001", logLevel: LogLevel.Warning)
    {
        WithData("Prerequisite", prerequisite);
        WithData("Os", family);
    }
}
