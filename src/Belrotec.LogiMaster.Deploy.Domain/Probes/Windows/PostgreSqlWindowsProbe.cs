/*
 * Plugs PostgreSQL into the Windows service probe. The first service whose name matches
 * postgresql% is inspected, and its executable is run with --version.
 */
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Probes.Windows;

/// <summary>PostgreSQL 探测(Windows)。</summary>
[ExposeServices(typeof(IEnvironmentProbe), IncludeSelf = true)]
public class PostgreSqlWindowsProbe : WindowsServiceProbeBase, ITransientDependency
{
    public override Prerequisite Prerequisite => Prerequisite.PostgreSql;
    public override OsFamily Family => OsFamily.Windows;

    protected override string ServiceNamePattern => "postgresql%";
    protected override string VersionArgument => "--version";
}
