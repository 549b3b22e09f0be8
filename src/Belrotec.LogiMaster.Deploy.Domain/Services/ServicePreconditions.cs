using Volo.Abp;

namespace Belrotec.LogiMaster.Deploy.Services;

/// <summary>Thrown when a service did not come up after start. Distinct from a stop timeout — catch this
/// and <see cref="ServiceStopTimeoutException"/> separately.</summary>
public class ServiceStartFailedException : BusinessException
{
    /// <summary>
    /// ABP uses this code to look up the localized message. Each exception here has its own code,
    /// so callers can tell them apart.
    /// </summary>
    public ServiceStartFailedException(string serviceName) : base("Deploy:Service:0001")
    {
        // The service name is attached as exception data for the message and logs.
        WithData("ServiceName", serviceName);
    }
}

/// <summary>Thrown when a service did not stop within its stop timeout (a fail-safe). Catch separately
/// from a failed start; the caller must not start an overlapping replica.</summary>
public class ServiceStopTimeoutException : BusinessException
{
    /// <summary>
    /// Raising this stops the flow before a new replica can overlap the old one.
    /// </summary>
    public ServiceStopTimeoutException(string serviceName) : base("Deploy:Service:0002")
    {
        WithData("ServiceName", serviceName);
    }
}

/// <summary>Thrown when the app does not pass its health check after start.</summary>
public class ServiceHealthCheckFailedException : BusinessException
{
    public ServiceHealthCheckFailedException(string url, string detail) : base("Deploy:Service:0003")
    {
        // Both the checked URL and the failure detail are kept, so the cause can be reported.
        WithData("Url", url);
        WithData("Detail", detail);
    }
}

/// <summary>Thrown when no runtime image has been configured for the resolved host .NET version that a
/// container host's service requires.</summary>
public class ServiceRuntimeImageNotConfiguredException : BusinessException
{
    /// <summary>
    /// The version is the resolved host .NET version that has no image configured.
    /// </summary>
    public ServiceRuntimeImageNotConfiguredException(string version) : base("Deploy:Service:0004")
    {
        WithData("Version", version);
    }
}

/// <summary>Thrown when a container host's runtime can't be reached.</summary>
public class ServiceDockerUnavailableException : BusinessException
{
    public ServiceDockerUnavailableException(string detail) : base("Deploy:Service:0005")
    {
        WithData("Detail", detail);
    }
}
