namespace Belrotec.LogiMaster.Deploy;

/// <summary>
/// 部署历史中单条版本记录的状态。
/// </summary>
public enum DeployStatus
{
    /// <summary>制品已就位，但尚未部署。</summary>
    Staged,

    /// <summary>部署成功。</summary>
    Deployed,

    /// <summary>部署失败。</summary>
    Failed,

    /// <summary>该版本曾被激活，但后来被回滚。</summary>
    RolledBack,

    /// <summary>该记录已被取代。</summary>
    Superseded,
}
