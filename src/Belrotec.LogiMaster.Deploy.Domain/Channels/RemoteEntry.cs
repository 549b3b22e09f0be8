using System;

namespace Belrotec.LogiMaster.Deploy.Channels;

/// <summary>远程目录的一项（文件或子目录）。</summary>
public sealed record RemoteEntry(
    string Name,
    string FullPath,
    bool IsDirectory,
    long Size,
    DateTimeOffset LastWrite);
