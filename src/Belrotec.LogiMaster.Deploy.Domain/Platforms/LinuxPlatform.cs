/*
 * Builds the bash command strings the deployer runs on Linux hosts. These cover path joining,
 * POSIX single-quote escaping, a preamble for script bodies, and invocations that carry a script
 * inline as base64 or run it as a remote file. They also include one-line scripts for OS info,
 * disk space, files, hashes, HTTP and TCP checks, and starting dotnet. Every path or value placed
 * into these scripts passes through Quote.
 */
using System;
using System.Linq;
using System.Text;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Projects;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Platforms
{
    public class LinuxPlatform : IPlatform, ITransientDependency
    {
        public const string DefaultDotnetPath = "/usr/bin/dotnet";

        public OsFamily Family => OsFamily.Linux;
        public PackageTransportFormat PackageFormat => PackageTransportFormat.TarGz;
        public string ArchiveExtension => ".tar.gz";
        public string ScriptFileExtension => ".sh";
        public int MaxInlineCommandLength => 60_000;

        /// <summary>
        /// Empty or null segments are dropped, and slashes are trimmed from each part. The result
        /// is absolute only when the first non-empty segment starts with /. For example,
        /// ("/opt/app/", "", "current") gives "/opt/app/current", and an all-empty call gives "".
        /// </summary>
        public string Join(params string[] segments)
        {
            var parts = segments.Where(s => !string.IsNullOrEmpty(s)).Select(s => s.Trim('/')).ToList();
            var lead = segments.FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? string.Empty;
            var joined = string.Join("/", parts.Where(p => p.Length > 0));
            return lead.StartsWith("/") ? "/" + joined : joined;
        }

        public string Quote(string value)
        {
            // Each embedded quote closes the string, adds an escaped quote and reopens it, so it's
            // becomes 'it'\''s'.
            return "'" + value.Replace("'", "'\\''") + "'";
        }

        public string WrapScript(string body, bool useElevation)
        {
            var builder = new StringBuilder();
            // A failing command, an unset variable or a failing pipe stage aborts the script, so
            // later steps never run after a failed one.
            builder.Append("set -euo pipefail\n");
            builder.Append("export LANG=C.UTF-8 LC_ALL=C.UTF-8\n");
            // 非交互远端 shell 的 PATH 常常缺 /usr/sbin 等目录，这里补齐。
            builder.Append("export PATH=\"$PATH:/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin\"\n");
            // Line endings are normalised to \n because bash would read a trailing \r as part of
            // each command; this also covers bodies built with \r\n, such as OsInfoScript.
            builder.Append(body.Replace("\r\n", "\n").Replace('\r', '\n'));
            builder.Append('\n');
            return builder.ToString();
        }

        public ShellInvocation BuildInvocation(string wrappedScript, bool useElevation)
        {
            // Base64 passes the script through the outer bash -c quoting with no escaping of its
            // content, at about four thirds of its UTF-8 size. bash -s reads the decoded script
            // from stdin, and sudo -n fails instead of waiting for a password.
            var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(wrappedScript));
            var bash = useElevation ? "sudo -n bash -s" : "bash -s";
            var command = "echo " + base64 + " | base64 -d | " + bash;
            return new ShellInvocation("bash", "-c \"" + command.Replace("\"", "\\\"") + "\"", command);
        }

        public ShellInvocation BuildFileInvocation(string remoteScriptPath, bool useElevation)
        {
            var bash = (useElevation ? "sudo -n bash" : "bash") + " " + Quote(remoteScriptPath);
            return new ShellInvocation("bash", "-c \"" + bash.Replace("\"", "\\\"") + "\"", bash);
        }

        /// <summary>
        /// The variables start empty so that a host without /etc/os-release, or one missing a
        /// field, prints empty strings instead of tripping set -u. The glibc pipeline keeps the
        /// last X.Y number on the first line of ldd's output, and its || true stops a missing ldd
        /// from aborting the script. isAdmin is printed unquoted so it parses as a JSON boolean.
        /// </summary>
        public string OsInfoScript()
        {
            // 输出一行 JSON，字段对应 OsInfo：发行版、内核、架构、主机名、时间、用户、是否 root 与 glibc 版本。
            return "PRETTY_NAME=\"\"; VERSION_ID=\"\"; ID=\"\"; ID_LIKE=\"\"\r\n" +
                   "if [ -f /etc/os-release ]; then . /etc/os-release; fi\r\n" +
                   "glibc=\"$(ldd --version 2>/dev/null | head -n1 | grep -oE '[0-9]+\\.[0-9]+' | tail -n1 || true)\"\r\n" +
                   "if [ \"$(id -u)\" = \"0\" ]; then admin=true; else admin=false; fi\r\n" +
                   "printf '{\"family\":\"Linux\",\"name\":\"%s\",\"version\":\"%s\",\"build\":\"%s\",\"id\":\"%s\",\"idLike\":\"%s\",\"arch\":\"%s\",\"hostname\":\"%s\",\"time\":\"%s\",\"user\":\"%s\",\"isAdmin\":%s,\"glibc\":\"%s\"}\\n' \\\r\n" +
                   "  \"$PRETTY_NAME\" \"$VERSION_ID\" \"$(uname -r)\" \"$ID\" \"$ID_LIKE\" \"$(uname -m)\" \"$(hostname)\" \"$(date -Iseconds)\" \"$(id -un)\" \"$admin\" \"$glibc\"";
        }

        /// <summary>
        /// df -Pk prints one data row in 1024-byte blocks; awk takes its fourth column, the
        /// available space, and converts it to bytes, so 2048 becomes 2097152. The dirname loop
        /// stops at /, so it always ends.
        /// </summary>
        public string DiskFreeScript(string directory)
        {
            // 向上找到已存在的目录再 df：全新安装时安装目录还不存在，直接 df 会失败。
            return $"d={Quote(directory)}; while [ ! -d \"$d\" ] && [ \"$d\" != \"/\" ]; do d=$(dirname \"$d\"); done; df -Pk \"$d\" | awk 'NR==2{{print $4*1024}}'";
        }

        public string MkdirScript(string directory)
        {
            return $"mkdir -p {Quote(directory)}";
        }

        public string RemoveDirectoryScript(string directory)
        {
            return $"rm -rf {Quote(directory)}";
        }

        public string ExtractScript(string archivePath, string targetDirectory)
        {
            return $"mkdir -p {Quote(targetDirectory)} && tar -xzf {Quote(archivePath)} -C {Quote(targetDirectory)}";
        }

        public string CopyOverlayScript(string sourceDirectory, string targetDirectory)
        {
            // Copying source/. puts the directory's contents, hidden files included, into the
            // target instead of nesting the folder, and cp -a keeps modes, owners and links. A
            // missing source is skipped without error.
            return $"if [ -d {Quote(sourceDirectory)} ]; then cp -a {Quote(sourceDirectory + "/.")} {Quote(targetDirectory + "/")}; fi";
        }

        public string CopyFileScript(string sourceFile, string targetFile)
        {
            return $"cp -f {Quote(sourceFile)} {Quote(targetFile)}";
        }

        public string Sha256Script(string filePath)
        {
            return $"sha256sum {Quote(filePath)} | cut -d' ' -f1";
        }

        public string HttpStatusScript(string url)
        {
            // If curl fails, the echo 000 still ends the line with exit status zero, so set -e
            // does not abort the caller's script.
            return $"curl -s -o /dev/null -w '%{{http_code}}' --max-time 5 {Quote(url)} || echo 000";
        }

        public string TcpProbeScript(string host, int port)
        {
            // Host and port arrive as $0 and $1 of the inner bash, so they are never pasted into
            // its single-quoted body. Both outcomes exit zero and differ only in the TCP_OK or
            // TCP_FAIL text.
            return $"if timeout 3 bash -c 'exec 3<>/dev/tcp/$0/$1' {Quote(host)} {port} 2>/dev/null; then echo TCP_OK; else echo TCP_FAIL; fi";
        }

        public string RunDotnetScript(string workingDirectory, string dotnetPath, string dll)
        {
            return $"cd {Quote(workingDirectory)} && {Quote(dotnetPath)} {Quote(dll)}";
        }

        public string CopyVersionFromCurrentScript(string currentDir, string versionDir)
        {
            // readlink -f resolves current to the real version directory it links to, so the copy
            // reads that directory's files.
            return $"src=$(readlink -f {Quote(currentDir)}) && mkdir -p {Quote(versionDir)} && cp -a \"$src/.\" {Quote(versionDir + "/")}";
        }

        public string ChangeOwnerScript(string directory, string user)
        {
            // The trailing colon after the user makes chown also set the group to that user's
            // login group.
            return $"chown -R {Quote(user)}: {Quote(directory)}";
        }

        /// <summary>
        /// A null or whitespace install directory yields null, and trailing slashes are trimmed, so
        /// "/opt/dotnet/" becomes "/opt/dotnet".
        /// </summary>
        public static string? DotnetRoot(ServerEntry server)
        {
            var installDir = server.FindPrerequisite(Prerequisite.DotnetRuntime)?.WithDefaults().InstallDir;
            return string.IsNullOrWhiteSpace(installDir) ? null : installDir.TrimEnd('/');
        }

        /// <summary>
        /// With root "/opt/dotnet" this returns "/opt/dotnet/dotnet"; with no root it returns
        /// DefaultDotnetPath.
        /// </summary>
        public string DotnetExecutable(ServerEntry server) => DotnetRoot(server) is { } root ? root + "/dotnet" : DefaultDotnetPath;
    }
}
