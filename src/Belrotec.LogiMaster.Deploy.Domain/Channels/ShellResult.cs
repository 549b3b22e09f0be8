/*
 * Only exit code 0 counts as success.
 */
using System;

namespace Belrotec.LogiMaster.Deploy.Channels;

/// <summary>一次远程命令的结果：退出码、输出与耗时。</summary>
public sealed record ShellResult(int ExitCode, string Stdout, string Stderr, TimeSpan Elapsed)
{
    public bool IsSuccess => ExitCode == 0;
}
