/*
 * Computes every remote deploy path for one project from a platform, a deploy root and a project
 * code. Each join is delegated to the platform, so separators and absolute prefixes follow its
 * rules. Instances come only from Create, which normalizes the root first.
 */
namespace Belrotec.LogiMaster.Deploy.Platforms;

/// <summary>远程机目录规划，整库唯一的路径规则来源。
///
/// <para><c>{deployRoot}/{projectCode}/{component}/...</c>，共享产物放 <c>{projectCode}/shared/{component}/</c>
/// 下、由全部 component 引用同一份。之前每个命令自己拼路径，类型易错，现在全部走 <see cref="RemoteLayout"/>。</para></summary>
public sealed class RemoteLayout
{
    private readonly IPlatform _platform;

    private RemoteLayout(IPlatform platform, string deployRoot, string projectCode)
    {
        _platform = platform;
        DeployRoot = deployRoot;
        ProjectRoot = platform.Join(deployRoot, projectCode);
    }

    public static RemoteLayout Create(IPlatform platform, string deployRoot, string projectCode)
        => new(platform, deployRoot.Replace('\\', '/').TrimEnd('/'), projectCode);

    public string DeployRoot { get; }

    /// <summary>{deployRoot}/{projectCode}。</summary>
    public string ProjectRoot { get; }

    /// <summary>工具目录（nssm 等）。</summary>
    public string ToolsDir => _platform.Join(ProjectRoot, "_tools");

    /// <summary>远程上传中转目录，部署结束清理。</summary>
    public string StagingDir => _platform.Join(ProjectRoot, "_staging");

    /// <summary>远程留存的完整包，回滚切换版本用。</summary>
    public string PackagesDir => _platform.Join(ProjectRoot, "packages");

    /// <summary>备份落盘目录。</summary>
    public string BackupsDir => _platform.Join(ProjectRoot, "backups");

    public string SharedDir => _platform.Join(ProjectRoot, "shared");

    public string HistoryFile => _platform.Join(ProjectRoot, "history.jsonl");

    public string NssmExecutable => _platform.Join(ToolsDir, "nssm", "nssm.exe");

    public string ComponentRoot(string component) => _platform.Join(ProjectRoot, component);

    public string VersionsDir(string component) => _platform.Join(ComponentRoot(component), "versions");

    public string VersionDir(string component, string stamp)
        => _platform.Join(VersionsDir(component), stamp);

    /// <summary>
    /// current and pointer.json sit beside versions under the component root, not inside any
    /// version directory.
    /// </summary>
    public string CurrentDir(string component) => _platform.Join(ComponentRoot(component), "current");

    public string PointerFile(string component) => _platform.Join(ComponentRoot(component), "pointer.json");

    /// <summary>
    /// Shared artifacts live under shared/{component}, outside every component root.
    /// </summary>
    public string SharedComponentDir(string component) => _platform.Join(SharedDir, component);

    public string ServiceLogDir(string component) => _platform.Join(ComponentRoot(component), "logs");

    /// <summary>
    /// Example: component api with stamp s1 gives D:/deploy/lm/api/versions/s1/deploy.json.
    /// </summary>
    public string DeployRecordFile(string component, string stamp)
        => _platform.Join(VersionDir(component, stamp), "deploy.json");
}
