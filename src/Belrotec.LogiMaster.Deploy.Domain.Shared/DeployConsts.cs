/*
 * Holds the fixed names and defaults shared by the deploy code: directory and record file names,
 * the version timestamp format, retention and timeout defaults, and .NET framework names. Nested
 * groups cover Docker, local storage and release endpoints. Every member is a compile-time
 * constant except SupportedDotnetRuntimeVersions, which is a static readonly array.
 */
namespace Belrotec.LogiMaster.Deploy;

/// <summary>
/// 部署相关的常量：目录名、文件名、时间戳格式、保留期等。
/// </summary>
public static class DeployConsts
{
    public const string ToolsDirName = "_tools";
    public const string StagingDirName = "_staging";
    public const string PackagesDirName = "packages";
    public const string BackupsDirName = "backups";
    public const string SharedDirName = "shared";
    public const string VersionsDirName = "versions";
    public const string CurrentDirName = "current";
    public const string LogsDirName = "logs";
    /// <summary>
    /// Differs from LogsDirName only by letter case, so the two name distinct directories only on a
    /// case-sensitive file system.
    /// </summary>
    public const string AppLogsDirName = "Logs";

    /// <summary>
    /// JSON Lines file, one JSON document per line, so records can be appended without rewriting
    /// earlier ones.
    /// </summary>
    public const string HistoryFileName = "history.jsonl";
    public const string PointerFileName = "pointer.json";
    public const string DeployRecordFileName = "deploy.json";

    /// <summary>版本目录名使用的时间戳格式：<c>yyyyMMdd-HHmmss</c>。</summary>
    public const string StampFormat = "yyyyMMdd-HHmmss";

    /// <summary>默认保留的历史版本数量。</summary>
    public const int DefaultRetentionCount = 5;

    /// <summary>默认健康检查总超时（秒）。</summary>
    public const int DefaultHealthTimeoutSeconds = 90;

    /// <summary>默认迁移超时（分钟）。</summary>
    public const int DefaultMigratorTimeoutMinutes = 30;

    /// <summary>默认服务重启延迟（秒）。</summary>
    public const int DefaultServiceRestartDelaySeconds = 25;

    /// <summary>默认 SSH 端口。</summary>
    public const int DefaultSshPort = 22;

    public const string DefaultLinuxDotnetInstallDir = "/opt/dotnet";

    public const string HostEnvironmentName = "Production";

    /// <summary>默认使用的 .NET 运行时主版本。</summary>
    public const string DefaultDotnetRuntimeVersion = "9.0";

    /// <summary>runtimeconfig.json 中 ASP.NET Core 共享框架的名称。</summary>
    public const string AspNetCoreFrameworkName = "Microsoft.AspNetCore.App";

    /// <summary>runtimeconfig.json 中 .NET 运行时共享框架的名称。</summary>
    public const string NetCoreFrameworkName = "Microsoft.NETCore.App";

    /// <summary>支持的 .NET 运行时主版本。</summary>
    public static readonly string[] SupportedDotnetRuntimeVersions = ["8.0", "9.0", "10.0"];

    /// <summary>Docker 运行时托管容器的常量：标签、日志轮转、停止超时等。</summary>
    public static class Docker
    {
        public const string ManagedLabel = "logimaster.deploy";
        /// <summary>
        /// Uses Docker's size notation, with m for megabytes. With LogMaxFiles at 3, rotation keeps
        /// roughly 150 MB of logs per container.
        /// </summary>
        public const string LogMaxSize = "50m";
        public const int LogMaxFiles = 3;
        public const int StopTimeoutSeconds = 60;

        /// <summary>支持的最低 Docker Engine 版本。</summary>
        public const string MinimumEngineVersion = "20.10.10";
    }

    /// <summary>本地数据存放时使用的常量。</summary>
    public static class Local
    {
        /// <summary>
        /// PackagesDirName, BackupsDirName and LogsDirName repeat the top-level values but are
        /// separate constants, so changing one side does not change the other.
        /// </summary>
        public const string DataDirName = "data";
        public const string ProjectsDirName = "projects";
        public const string LogsDirName = "logs";
        public const string PackagesDirName = "packages";
        public const string BackupsDirName = "backups";
        public const string ServerLogsDirName = "server-logs";
        public const string UpdatesDirName = "updates";
        public const string KnownHostsFileName = "known_hosts.json";
        public const string PackageCatalogOverrideFileName = "package-catalog.json";
    }

    /// <summary>升级发布服务器相关常量。</summary>
    public static class Releases
    {
        /// <summary>
        /// The current and legacy endpoints each form a triple of base, manifest and packages
        /// address. Each is a full literal rather than built from its base, so editing a base moves
        /// neither of the others.
        /// </summary>
        public const string BaseUrl = "https://releases.example";

        public const string ClientManifestUrl =
            "https://releases.example/deploy/client/latest.json";

        public const string PackagesBaseUrl =
            "https://releases.example/deploy/packages/";

        public const string LegacyBaseUrl = "https://legacy-releases.example";

        public const string LegacyClientManifestUrl =
            "https://legacy-releases.example/client/latest.json";

        public const string LegacyPackagesBaseUrl =
            "https://legacy-releases.example/packages/";
    }
}
