/*
 * Every path derives from BaseDirectory through DataDirectory. The project, log, package and
 * update properties and both per-project methods create their folder on each read through Ensure,
 * so callers can write into the returned path at once. DataDirectory itself and
 * PackageCatalogOverrideFile create nothing.
 */
using System;
using System.IO;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy;

/// <summary>
/// 本机数据目录布局：<c>{BaseDirectory}/data/</c> 下的项目、日志、安装包、备份、服务器日志、更新包，
/// 以及 known_hosts 与软件包目录覆盖文件。目录在取用时才创建。
/// </summary>
public class LocalPaths : ISingletonDependency
{
    /// <summary>The application's folder.</summary>
    public LocalPaths()
        : this(AppContext.BaseDirectory)
    {
    }

    /// <summary>Points the layout at another base folder (tests use a temporary one).</summary>
    public LocalPaths(string baseDirectory)
    {
        BaseDirectory = baseDirectory;
    }

    public string BaseDirectory { get; }

    public string DataDirectory => Path.Combine(BaseDirectory, DeployConsts.Local.DataDirName);

    public string ProjectsDirectory => Ensure(Path.Combine(DataDirectory, DeployConsts.Local.ProjectsDirName));

    public string LogsDirectory => Ensure(Path.Combine(DataDirectory, DeployConsts.Local.LogsDirName));

    public string PackagesDirectory => Ensure(Path.Combine(DataDirectory, DeployConsts.Local.PackagesDirName));

    public string UpdatesDirectory => Ensure(Path.Combine(DataDirectory, DeployConsts.Local.UpdatesDirName));

    /// <summary>
    /// Creates the data folder so the file can be written there, but not the file itself.
    /// </summary>
    public string KnownHostsFile => Path.Combine(Ensure(DataDirectory), DeployConsts.Local.KnownHostsFileName);

    /// <summary>
    /// Nothing is created here, so a reader must cope with both the file and its folder being
    /// absent.
    /// </summary>
    public string PackageCatalogOverrideFile => Path.Combine(DataDirectory, DeployConsts.Local.PackageCatalogOverrideFileName);

    /// <summary><c>backups/&lt;code&gt;/</c>: database dumps downloaded from the project's servers.</summary>
    public string ProjectBackupsDirectory(string projectCode)
        => Ensure(Path.Combine(DataDirectory, DeployConsts.Local.BackupsDirName, projectCode));

    /// <summary><c>server-logs/&lt;code&gt;/</c>: log packages downloaded from the project's servers.</summary>
    public string ProjectServerLogsDirectory(string projectCode)
        => Ensure(Path.Combine(DataDirectory, DeployConsts.Local.ServerLogsDirName, projectCode));

    /// <summary>
    /// Directory.CreateDirectory does nothing when the folder exists and also creates missing
    /// parents, so every property read can call it again.
    /// </summary>
    private static string Ensure(string directory)
    {
        Directory.CreateDirectory(directory);
        return directory;
    }
}
