using System;

namespace Belrotec.LogiMaster.Deploy.Channels;

/// <summary>文件传输进度（上传/下载通用）。</summary>
public sealed record TransferProgress(long Transferred, long Total)
{
    /// <summary>百分比（0-100），Total 未知时为 0。</summary>
    public double Percent => Total > 0 ? Math.Round(Transferred * 100.0 / Total, 1) : 0;
}
