using System.Collections.Generic;
using Belrotec.LogiMaster.Deploy.Installers;
using Belrotec.LogiMaster.Deploy.Projects;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Probes;

/// <summary>
/// 前置注册表:依据 Prerequisite 枚举与服务器 OS,选出该平台该做的探测器与安装器。
/// 查不到的平台会以领域异常暴露,而不是静默降级。
/// </summary>
public interface IPrerequisiteRegistry : ISingletonDependency
{
    /// <summary>取得指定平台的探测器;该平台无对应实现时抛<see cref="PrerequisiteUnsupportedException"/>。</summary>
    IEnvironmentProbe GetProbe(Prerequisite prerequisite, OsFamily family);

    /// <summary>取得指定平台的安装器;同上。</summary>
    IPrerequisiteInstaller GetInstaller(Prerequisite prerequisite, OsFamily family);

    /// <summary>列出某个平台实现了的全部前置(用于「当前平台支持哪些组件」的目录展示)。</summary>
    IReadOnlyList<Prerequisite> Supported(OsFamily family);

    /// <summary>按服务器取得探测器;默认只按服务器的操作系统查找。</summary>
    IEnvironmentProbe GetProbe(Prerequisite prerequisite, ServerEntry server)
        => GetProbe(prerequisite, server.Os);

    /// <summary>按服务器取得安装器;默认只按服务器的操作系统查找。</summary>
    IPrerequisiteInstaller GetInstaller(Prerequisite prerequisite, ServerEntry server)
        => GetInstaller(prerequisite, server.Os);
}
