/*
 * Raised as a warning-level business error with code Deploy:ServerLog:0001, carrying the requested
 * From and To bounds as error data.
 */
using Microsoft.Extensions.Logging;
using Volo.Abp;

namespace Belrotec.LogiMaster.Deploy.ServerLogs;

public class ServerLogNotFoundInRangeException : BusinessException
{
    public ServerLogNotFoundInRangeException(string from, string to)
        : base("Deploy:ServerLog:0001", logLevel: LogLevel.Warning)
    {
        WithData("From", from);
        WithData("To", to);
    }
}
