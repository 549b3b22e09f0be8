using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Projects;

namespace Belrotec.LogiMaster.Deploy.Platforms;

/// <summary>
/// 平台原语：同一逻辑操作（建目录、解压、拷贝、起跑应用等）在 Windows/Linux 上
/// 落地为不同的 shell 脚本。
/// 每个方法都返回「单条可执行命令行」或「脚本体」，由调用方经 <see cref="IShellChannel"/> 执行。
/// </summary>
public interface IPlatform
{
    /// <summary>本平台对应的 OS 族。</summary>
    OsFamily Family { get; }
    /// <summary>
    /// PackageFormat and ArchiveExtension describe the archive that ExtractScript unpacks on this
    /// platform, so they should be changed together.
    /// </summary>
    PackageTransportFormat PackageFormat { get; }
    string ArchiveExtension { get; }

    /// <summary>平台归一化路径拼接。</summary>
    string Join(params string[] segments);

    /// <summary>平台感知的单值引用转义。</summary>
    string Quote(string value);

    /// <summary>
    /// 把脚本体包装为可执行的形态；<paramref name="useElevation"/> 控制是否需要提权执行。
    /// </summary>
    string WrapScript(string body, bool useElevation);

    /// <summary>把包装后的脚本映射为可执行调用。</summary>
    ShellInvocation BuildInvocation(string wrappedScript, bool useElevation);

    /// <summary>
    /// 通过已写入远程的脚本文件执行。
    /// </summary>
    ShellInvocation BuildFileInvocation(string remoteScriptPath, bool useElevation);

    /// <summary>本平台远程脚本文件的扩展名。</summary>
    string ScriptFileExtension { get; }

    /// <summary>
    /// A script longer than this is meant to be uploaded as a file and run through
    /// BuildFileInvocation rather than inline.
    /// </summary>
    int MaxInlineCommandLength { get; }

    /// <summary>远程 dotnet 可执行文件的路径。</summary>
    string DotnetExecutable(ServerEntry server);

    /// <summary>输出 OS 信息的脚本。</summary>
    string OsInfoScript();

    /// <summary>
    /// These return script text only. Nothing runs until the caller sends it through a channel.
    /// </summary>
    string DiskFreeScript(string directory);
    string MkdirScript(string directory);
    string RemoveDirectoryScript(string directory);
    string ExtractScript(string archivePath, string targetDirectory);
    string CopyOverlayScript(string sourceDirectory, string targetDirectory);
    string CopyFileScript(string sourceFile, string targetFile);

    /// <summary>取单个文件的 sha256 十六进制。</summary>
    string Sha256Script(string filePath);
    string TcpProbeScript(string host, int port);
    string HttpStatusScript(string url);

    /// <summary>脚本体：以 dotnet &lt;dll&gt; 形态启动应用。</summary>
    string RunDotnetScript(string workingDirectory, string dotnetPath, string dll);

    /// <summary>把当前目录树拷到版本目录。</summary>
    string CopyVersionFromCurrentScript(string currentDir, string versionDir);

    string ChangeOwnerScript(string directory, string user);
}
