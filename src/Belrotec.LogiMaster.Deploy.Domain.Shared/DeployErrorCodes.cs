/*
 * Groups the module's business error codes as string constants, one nested class per category,
 * each shaped Deploy:<Category>:<four digits>. DeployExceptionLocalizer looks up the text before
 * the first colon, and the module maps that prefix to DeployResource. The whole code then serves
 * as the localization key. Numbering restarts at 0001 in every category, so only the full string
 * is unique, never the digits alone.
 */
namespace Belrotec.LogiMaster.Deploy;

/// <summary>
/// 部署模块的业务异常错误码常量。每个类别的位段为 <c>0001–0099</c>；
/// 新增错误码请追加在对应区段末尾，不要重排已有数字
/// （错误码对外表现为 <c>Deploy:&lt;类别&gt;:&lt;4 位&gt;</c>）。
/// </summary>
public static class DeployErrorCodes
{
    /// <summary>工程业务异常。</summary>
    public static class Project
    {
        public const string CodeAlreadyExists = "Deploy:Project:0001";
        public const string NotFound = "Deploy:Project:0002";
        public const string NoComponent = "Deploy:Project:0003";
        public const string InvalidCode = "Deploy:Project:0004";
    }

    /// <summary>服务器业务异常。</summary>
    public static class Server
    {
        /// <summary>
        /// Same member name as Project.NotFound but a different code, so callers must qualify it
        /// with the category class.
        /// </summary>
        public const string NotFound = "Deploy:Server:0001";
        public const string DeployRootInvalid = "Deploy:Server:0002";
        public const string AppSettingsNameInvalid = "Deploy:Server:0003";
    }

    /// <summary>包上传与依赖解析异常。</summary>
    public static class Package
    {
        public const string NotZip = "Deploy:Package:0001";
        public const string NoComponentFound = "Deploy:Package:0002";
        public const string EntryDllMissingDeps = "Deploy:Package:0003";
        /// <summary>
        /// Distinct from PackageCatalog.ChecksumMismatch, with its own localization key. This one
        /// belongs to package upload, the other to catalog downloads.
        /// </summary>
        public const string ChecksumMismatch = "Deploy:Package:0004";
        public const string FrameworkNotInstalled = "Deploy:Package:0005";
        public const string DuplicateMapping = "Deploy:Package:0006";
        public const string PatchFileNotInCurrent = "Deploy:Package:0007";
        public const string SiteAppSettingsNotFound = "Deploy:Package:0008";
        public const string UnreadableEntryName = "Deploy:Package:0009";
    }

    /// <summary>更新中心軟件包目录异常。</summary>
    public static class PackageCatalog
    {
        public const string EntryNotFound = "Deploy:PackageCatalog:0001";
        public const string DownloadFailed = "Deploy:PackageCatalog:0002";
        public const string ChecksumMismatch = "Deploy:PackageCatalog:0003";
    }

    public static class Channel
    {
        public const string ConnectFailed = "Deploy:Channel:0001";
        public const string HostKeyMismatch = "Deploy:Channel:0002";
        public const string CommandTimeout = "Deploy:Channel:0003";
        public const string CommandFailed = "Deploy:Channel:0004";
    }

    public static class Service
    {
        public const string StartFailed = "Deploy:Service:0001";
        public const string StopTimeout = "Deploy:Service:0002";
        public const string HealthCheckFailed = "Deploy:Service:0003";
        public const string RuntimeImageNotConfigured = "Deploy:Service:0004";
        public const string DockerUnavailable = "Deploy:Service:0005";
    }

    /// <summary>
    /// Inside DeployErrorCodes, this nested class hides the Prerequisite enum of the same
    /// namespace, so code here must qualify the enum to reach it.
    /// </summary>
    public static class Prerequisite
    {
        public const string Unsupported = "Deploy:Prerequisite:0001";
        public const string InstallFailed = "Deploy:Prerequisite:0002";
        public const string VerifyFailed = "Deploy:Prerequisite:0003";
    }

    public static class Backup
    {
        public const string ToolNotFound = "Deploy:Backup:0001";
        public const string ConnectionUnresolved = "Deploy:Backup:0002";
        public const string DumpFailed = "Deploy:Backup:0003";
        public const string NoDatabaseConfigured = "Deploy:Backup:0004";
    }

    /// <summary>ServerLogs（服务器日志）模块的业务异常错误码。</summary>
    public static class ServerLog
    {
        public const string NotFoundInRange = "Deploy:ServerLog:0001";
    }

    /// <summary>
    /// Inside DeployErrorCodes, the name Version refers to this class rather than to any imported
    /// type named Version.
    /// </summary>
    public static class Version
    {
        public const string NotFound = "Deploy:Version:0001";
        public const string CannotDeleteCurrent = "Deploy:Version:0002";
        public const string RollbackTargetFailedStatus = "Deploy:Version:0003";
        public const string MigratorRollback = "Deploy:Version:0004";
    }
}
