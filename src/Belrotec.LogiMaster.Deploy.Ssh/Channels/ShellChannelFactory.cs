/*
 * Turns a server entry into a ready-to-connect channel by switching on its channel kind. The local
 * channel gets the platform of the OS this process runs on, while the SSH channel gets the
 * platform for the server's configured OS, the singleton KnownHostsStore shared by every SSH
 * channel, and its own logger. No connection is opened here; the returned task is already
 * completed, so the caller still has to connect the channel.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Belrotec.LogiMaster.Deploy.Platforms;
using Belrotec.LogiMaster.Deploy.Projects;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Channels;

/// <summary>
/// Builds a channel from a server entry — the seam phases depend on, so a further transport is
/// one new ChannelKind and one new branch.
/// </summary>
public class ShellChannelFactory : IShellChannelFactory, ISingletonDependency
{
    private readonly IPlatformResolver _platforms;
    private readonly KnownHostsStore _knownHosts;
    private readonly IOptions<DeployOptions> _options;
    private readonly ILoggerFactory _loggerFactory;

    public ShellChannelFactory(IPlatformResolver platforms, KnownHostsStore knownHosts, IOptions<DeployOptions> options, ILoggerFactory loggerFactory)
    {
        _platforms = platforms;
        _knownHosts = knownHosts;
        _options = options;
        _loggerFactory = loggerFactory;
    }

    public Task<IShellChannel> CreateAsync(ServerEntry server, CancellationToken cancellationToken = default)
    {
        // Any ChannelKind value without a branch throws ArgumentOutOfRangeException naming the
        // server parameter.
        IShellChannel channel = server.Channel switch
        {
            ChannelKind.Local => new LocalShellChannel(
                server,
                _platforms.Get(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? OsFamily.Windows : OsFamily.Linux),
                _options.Value),
            ChannelKind.Ssh => new SshShellChannel(
                server,
                _platforms.Get(server.Os),
                _knownHosts,
                _options.Value,
                _loggerFactory.CreateLogger<SshShellChannel>()),
            _ => throw new ArgumentOutOfRangeException(nameof(server), server.Channel, "Unknown channel kind")
        };
        return Task.FromResult(channel);
    }
}
