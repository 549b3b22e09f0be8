namespace Belrotec.LogiMaster.Deploy.Services;

/// <summary>
/// Runs a service under one OS family and host kind. Resolved by
/// <see cref="ServiceManagerResolver"/> on (family, host).
/// </summary>
public interface IServiceManager
{
    /// <summary>The OS family this manager runs on.</summary>
    OsFamily Family { get; }

    /// <summary>The host kind this manager handles — <see cref="ServiceHostKind.Native"/> by default.</summary>
    ServiceHostKind Host => ServiceHostKind.Native;

    /// <summary>Query the current status of the service.</summary>
    Task<ServiceStatus> GetStatusAsync(Belrotec.LogiMaster.Deploy.Commands.CommandContext context, string serviceName, CancellationToken cancellationToken);

    /// <summary>Register / update the service from <paramref name="definition"/>.</summary>
    Task EnsureDefinitionAsync(Belrotec.LogiMaster.Deploy.Commands.CommandContext context, ServiceDefinition definition, IProgress<Belrotec.LogiMaster.Deploy.Channels.CommandOutput> progress, CancellationToken cancellationToken);

    /// <summary>Start the service; throws <see cref="ServiceStartFailedException"/> if it did not come up.</summary>
    Task StartAsync(Belrotec.LogiMaster.Deploy.Commands.CommandContext context, string serviceName, IProgress<Belrotec.LogiMaster.Deploy.Channels.CommandOutput> progress, CancellationToken cancellationToken);

    /// <summary>Stop the service; throws <see cref="ServiceStopTimeoutException"/> if the stop exceeds
    /// <paramref name="timeout"/> (a fail-safe — the caller must not start an overlapping replica).</summary>
    Task StopAsync(Belrotec.LogiMaster.Deploy.Commands.CommandContext context, string serviceName, TimeSpan timeout, IProgress<Belrotec.LogiMaster.Deploy.Channels.CommandOutput> progress, CancellationToken cancellationToken);

    /// <summary>Restart the service.</summary>
    Task RestartAsync(Belrotec.LogiMaster.Deploy.Commands.CommandContext context, string serviceName, IProgress<Belrotec.LogiMaster.Deploy.Channels.CommandOutput> progress, CancellationToken cancellationToken);

    /// <summary>Remove the service.</summary>
    Task RemoveAsync(Belrotec.LogiMaster.Deploy.Commands.CommandContext context, string serviceName, IProgress<Belrotec.LogiMaster.Deploy.Channels.CommandOutput> progress, CancellationToken cancellationToken);

    /// <summary>Tail the last <paramref name="lines"/> lines of the service's output. <paramref name="component"/>
    /// picks which output to read.</summary>
    Task<string> TailLogAsync(Belrotec.LogiMaster.Deploy.Commands.CommandContext context, string serviceName, string component, int lines, CancellationToken cancellationToken);

    /// <summary>The script a one-shot run of this component's dll wraps; by default the platform's dotnet run script.</summary>
    string RunOnceScript(Belrotec.LogiMaster.Deploy.Commands.CommandContext context, string workingDirectory, string entryDll) =>
        context.Platform.RunDotnetScript(workingDirectory, context.Platform.DotnetExecutable(context.Server), entryDll);
}
