/*
 * Plugs Redis into the Windows service probe. The first service whose name matches Redis% is
 * inspected, and its executable is run with --version.
 */
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Probes.Windows;

/// <summary>Redis 探测(Windows)。</summary>
[ExposeServices(typeof(IEnvironmentProbe), IncludeSelf = true)]
public class RedisWindowsProbe : WindowsServiceProbeBase, ITransientDependency
{
    public override Prerequisite Prerequisite => Prerequisite.Redis;
    public override OsFamily Family => OsFamily.Windows;

    protected override string ServiceNamePattern => "Redis%";
    protected override string VersionArgument => "--version";
}
