/*
 * Business exceptions for remote channel failures, each with its own "Deploy:Channel:000N" code,
 * with its context attached through WithData under fixed keys.
 */
using Volo.Abp;

namespace Belrotec.LogiMaster.Deploy.Channels;

/// <summary>连接目标服务器失败（网络不通/认证失败/端口错误）。WARNING：环境问题，重试能好。</summary>
public class ChannelConnectFailedException : BusinessException
{
    public ChannelConnectFailedException(string host, string reason)
        : base("Deploy:Channel:0001")
    {
        WithData("Host", host);
        WithData("Reason", reason);
    }
}

/// <summary>SSH 主机指纹与受信任的不符（可能被中间人）。WARNING。</summary>
public class ChannelHostKeyMismatchException : BusinessException
{
    public ChannelHostKeyMismatchException(string host)
        : base("Deploy:Channel:0002")
    {
        WithData("Host", host);
    }
}

/// <summary>远程命令超时。WARNING。</summary>
public class ChannelCommandTimeoutException : BusinessException
{
    public ChannelCommandTimeoutException(int timeoutSeconds)
        : base("Deploy:Channel:0003")
    {
        WithData("TimeoutSeconds", timeoutSeconds);
    }
}

/// <summary>远程命令以非零退出码结束，含 exitcode 与命令摘要。WARNING。</summary>
public class ChannelCommandFailedException : BusinessException
{
    public ChannelCommandFailedException(int exitCode, string command)
        : base("Deploy:Channel:0004")
    {
        // The exit code is also kept as a typed property, so callers can read it without digging
        // through the untyped data dictionary.
        ExitCode = exitCode;
        WithData("ExitCode", exitCode);
        WithData("Command", command);
    }

    public int ExitCode { get; }
}
