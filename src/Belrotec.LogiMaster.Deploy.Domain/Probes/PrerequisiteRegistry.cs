/*
 * Collects every injected probe and installer and resolves which one serves a prerequisite on a
 * server. Registrations without a service host are keyed by (prerequisite, OS). Registrations that
 * declare a host are keyed only by (prerequisite, OS, host). Server-based lookups try the host
 * table first and then fall back to the plain OS lookup, which throws
 * PrerequisiteUnsupportedException when nothing matches. Supported reads only the plain probe
 * table and sorts by enum value, so host-only probes are not listed there.
 */
using System.Collections.Generic;
using System.Linq;
using Belrotec.LogiMaster.Deploy.Installers;
using Belrotec.LogiMaster.Deploy.Projects;

namespace Belrotec.LogiMaster.Deploy.Probes;

/// <summary>
/// 前置注册表实现:探测器与安装器经依赖注入收集进来,再按 Prerequisite 枚举与服务器 OS
/// 建立查找表,把「这台服务器该探测哪些前置」收回到唯一权威处。
/// </summary>
public class PrerequisiteRegistry : IPrerequisiteRegistry
{
    /// <summary>
    /// Holds only registrations whose ServiceHost is null. This table is the fallback for the
    /// host-aware lookups.
    /// </summary>
    private readonly Dictionary<(Prerequisite, OsFamily), IEnvironmentProbe> _probes;
    private readonly Dictionary<(Prerequisite, OsFamily), IPrerequisiteInstaller> _installers;
    /// <summary>
    /// Consulted only through the ServerEntry overloads, never by the plain (prerequisite, OS)
    /// methods.
    /// </summary>
    private readonly Dictionary<(Prerequisite, OsFamily, ServiceHostKind), IEnvironmentProbe> _hostProbes;
    private readonly Dictionary<(Prerequisite, OsFamily, ServiceHostKind), IPrerequisiteInstaller> _hostInstallers;

    /// <summary>构造时把所有按 Prerequisite+OsFamily 注册的探测器与安装器建立查找表。</summary>
    public PrerequisiteRegistry(
        IEnumerable<IEnvironmentProbe> probes,
        IEnumerable<IPrerequisiteInstaller> installers)
    {
        // 未声明承载模型的注册项按 (组件, 平台) 建表;
        // 声明了承载模型的注册项按 (组件, 平台, 承载模型) 另建一表。
        var probeList = probes.ToList();
        var installerList = installers.ToList();

        // ToDictionary throws ArgumentException when two registrations share a key, such as two
        // host-less Windows MySql probes. A duplicate like that makes construction of the registry
        // fail.
        _probes = probeList.Where(p => p.ServiceHost is null)
            .ToDictionary(p => (p.Prerequisite, p.Family));
        _installers = installerList.Where(i => i.ServiceHost is null)
            .ToDictionary(i => (i.Prerequisite, i.Family));
        _hostProbes = probeList.Where(p => p.ServiceHost is not null)
            .ToDictionary(p => (p.Prerequisite, p.Family, p.ServiceHost!.Value));
        _hostInstallers = installerList.Where(i => i.ServiceHost is not null)
            .ToDictionary(i => (i.Prerequisite, i.Family, i.ServiceHost!.Value));
    }

    /// <inheritdoc />
    public IEnvironmentProbe GetProbe(Prerequisite prerequisite, OsFamily family)
    {
        if (_probes.TryGetValue((prerequisite, family), out var probe))
        {
            return probe;
        }

        // No fallback to another OS: an unregistered pair surfaces as a domain exception that
        // carries both values.
        throw new PrerequisiteUnsupportedException(prerequisite, family);
    }

    /// <inheritdoc />
    public IPrerequisiteInstaller GetInstaller(Prerequisite prerequisite, OsFamily family)
    {
        if (_installers.TryGetValue((prerequisite, family), out var installer))
        {
            return installer;
        }

        throw new PrerequisiteUnsupportedException(prerequisite, family);
    }

    /// <inheritdoc />
    /// <remarks>优先命中服务器承载模型对应的注册项;没有时落回平台注册项。</remarks>
    public IEnvironmentProbe GetProbe(Prerequisite prerequisite, ServerEntry server)
        => _hostProbes.TryGetValue((prerequisite, server.Os, server.EffectiveServiceHost), out var p) ? p : GetProbe(prerequisite, server.Os);

    /// <inheritdoc />
    /// <remarks><see cref="GetProbe(Prerequisite, ServerEntry)"/> 的对偶,安装侧同构回退。</remarks>
    public IPrerequisiteInstaller GetInstaller(Prerequisite prerequisite, ServerEntry server)
        => _hostInstallers.TryGetValue((prerequisite, server.Os, server.EffectiveServiceHost), out var i) ? i : GetInstaller(prerequisite, server.Os);

    /// <inheritdoc />
    public IReadOnlyList<Prerequisite> Supported(OsFamily family)
        => _probes.Keys.Where(k => k.Item2 == family)
            .Select(k => k.Item1)
            .Distinct()
            .OrderBy(p => p)
            .ToList();
}
