using System;
using System.Collections.Generic;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Platforms;
using Belrotec.LogiMaster.Deploy.Projects;

namespace Belrotec.LogiMaster.Deploy.Commands;

/// <summary>部署一次执行过程中共享的运行上下文（通道、平台、工程、服务器、临时产物等）。</summary>
public sealed class CommandContext
{
    public required IShellChannel Channel { get; init; }

    public required IPlatform Platform { get; init; }

    public required Project Project { get; init; }

    public required ServerEntry Server { get; init; }

    public required RemoteLayout Layout { get; init; }

    public required string RunId { get; init; }

    /// <summary>操作人（审计与提示中使用）。</summary>
    public required string Operator { get; init; }

    /// <summary>命令之间传递的临时数据（远程产物路径、端口等）。</summary>
    public Dictionary<string, object?> Items { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Keys are compared ordinally, so case matters. A missing key, a null value and a value of
    /// another type all give default, e.g. an int stored under a key and read as Get&lt;string&gt;
    /// gives null.
    /// </summary>
    public T? Get<T>(string key) => Items.TryGetValue(key, out var value) && value is T typed ? typed : default;

    /// <summary>
    /// A missing key, a null value or a value of another type throws, for value types too, so a
    /// Require&lt;int&gt; never stands in 0 for an item that was not set.
    /// </summary>
    public T Require<T>(string key) => Items.TryGetValue(key, out var value) && value is T typed ? typed : throw new InvalidOperationException($"Context item '{key}' has not been set");

    public void Set(string key, object? value) => Items[key] = value;
}

/// <summary>运行上下文保留键。</summary>
public static class ContextKeys
{
    public const string OsInfo = "OsInfo";
    public const string DiskFreeBytes = "DiskFreeBytes";
    public const string ClockSkewSeconds = "ClockSkewSeconds";
    public const string ProbePrefix = "Probe:";

    /// <summary>
    /// Keys are the prefix plus the enum name, e.g. "Probe:Docker".
    /// </summary>
    public static string Probe(Prerequisite prerequisite) => ProbePrefix + prerequisite.ToString();
}
