using System;

namespace Belrotec.LogiMaster.Deploy;

/// <summary>
/// 部署工具的运行设置，由领域模块从配置节 <c>Deploy</c> 绑定
/// （例如环境变量 <c>Deploy__UpdateManifestUrl</c> 或 appsettings.json）。
/// </summary>
public class DeployOptions
{
    /// <summary>Written into deploy records and history as the operator; defaults to the OS user name.</summary>
    public string OperatorName { get; set; } = Environment.UserName;

    /// <summary>Default timeout of one shell command when the request gives none.</summary>
    public int CommandTimeoutSeconds { get; set; } = 300;

    /// <summary>Timeout of the SSH connection handshake.</summary>
    public int SshConnectTimeoutSeconds { get; set; } = 15;

    /// <summary>Where the update check reads the client manifest.</summary>
    public string UpdateManifestUrl { get; set; } = DeployConsts.Releases.ClientManifestUrl;
}
