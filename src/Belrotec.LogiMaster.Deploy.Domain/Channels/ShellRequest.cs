using System;

namespace Belrotec.LogiMaster.Deploy.Channels;

/// <summary>一次远程命令的请求。</summary>
public sealed record ShellRequest(
    string Script,
    TimeSpan? Timeout = null,
    bool UseElevation = false,
    string? CommandName = null);
