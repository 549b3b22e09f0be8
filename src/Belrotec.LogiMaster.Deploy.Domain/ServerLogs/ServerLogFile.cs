using System;

namespace Belrotec.LogiMaster.Deploy.ServerLogs;

/// <summary>
/// 服务器上的一份日志文件。<see cref="Component"/> 是组件名，<see cref="Version"/> 为 null
/// 表示这是组件服务日志目录下的文件。<see cref="Date"/> 由文件名推断，推不出来时退回到修改时间。
/// </summary>
public sealed record ServerLogFile(
    string Component,
    string? Version,
    string Name,
    string RemotePath,
    long SizeBytes,
    DateTimeOffset LastWrite,
    DateTime Date);

/// <summary>打包结果。压缩包内的路径为 {包名}/{组件}/{文件} 或 {包名}/{组件}/service/{文件}。</summary>
public sealed record ServerLogPackage(string LocalFile, int FileCount, long SizeBytes, long PackageSizeBytes);
