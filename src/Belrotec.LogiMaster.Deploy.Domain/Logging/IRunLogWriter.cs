/*
 * The RunLog is opened per project code, run id and operation name, and inner may be null.
 */
using System;
using Belrotec.LogiMaster.Deploy.Channels;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Logging;

/// <summary>
/// 创建一次运行的日志：包装进度回调，把命令输出写入运行日志。
/// </summary>
public interface IRunLogWriter : ITransientDependency
{
    RunLog Open(string projectCode, string runId, string operation, IProgress<CommandOutput>? inner);
}
