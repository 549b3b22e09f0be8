/*
 * Plugs MySQL into the Windows service probe. The first service whose name matches MySQL% is
 * inspected, and its executable is run with --version.
 */
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Probes.Windows;

/// <summary>MySQL 探测(Windows)。</summary>
[ExposeServices(typeof(IEnvironmentProbe), IncludeSelf = true)]
public class MySqlWindowsProbe : WindowsServiceProbeBase, ITransientDependency
{
    public override Prerequisite Prerequisite => Prerequisite.MySql;
    public override OsFamily Family => OsFamily.Windows;

    protected override string ServiceNamePattern => "MySQL%";
    protected override string VersionArgument => "--version";
}
