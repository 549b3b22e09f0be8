namespace Belrotec.LogiMaster.Deploy.Channels;

/// <summary>一次进程调用：可执行文件、参数与完整命令行。</summary>
public sealed record ShellInvocation(string FileName, string Arguments, string CommandLine);
