using Belrotec.LogiMaster.Deploy.Commands;

namespace Belrotec.LogiMaster.Deploy.Probes;

/// <summary>
/// 单个前置组件的探测器。必须是幂等只读操作(只收集信息,不修改远程环境)。
/// 实现按 <see cref="Prerequisite"/> + <see cref="OsFamily"/> 注册到 <see cref="IPrerequisiteRegistry"/>,
/// 由依赖注入容器供给——编排类不直接持有任何具体探测器。
/// </summary>
public interface IEnvironmentProbe
{
    /// <summary>本探测器负责的前置组件。</summary>
    Prerequisite Prerequisite { get; }

    /// <summary>本探测器适用的操作系统家族。</summary>
    OsFamily Family { get; }

    /// <summary>
    /// 本探测器对应的服务承载模型。默认返回 <see langword="null"/>,表示不区分承载模型;
    /// 有值时注册表按「组件 + 平台 + 承载模型」另行登记。
    /// </summary>
    ServiceHostKind? ServiceHost => null;

    /// <summary>在远程服务器上发起探测。绝不抛异常——失败以 <see cref="ProbeStatus.Error"/> 表达。</summary>
    Task<ProbeResult> ProbeAsync(CommandContext context, CancellationToken cancellationToken);
}
