/*
 * Business exceptions for package catalog failures, each with a fixed error code, logged at
 * Warning, and carrying the values its message needs as exception data.
 */
using Microsoft.Extensions.Logging;
using Volo.Abp;

namespace Belrotec.LogiMaster.Deploy.Packages.Catalog;

public class PackageCatalogEntryNotFoundException : BusinessException
{
    public PackageCatalogEntryNotFoundException(string prerequisiteOrId, OsFamily os)
        : base("Deploy:PackageCatalog:0001", logLevel: LogLevel.Warning)
    {
        WithData("Prerequisite", prerequisiteOrId);
        // The first parameter may hold either a prerequisite name or a catalog id; both are stored
        // under the "Prerequisite" data key.
        WithData("Os", os);
    }
}

public class PackageDownloadFailedException : BusinessException
{
    public PackageDownloadFailedException(string url, string reason)
        : base("Deploy:PackageCatalog:0002", logLevel: LogLevel.Warning)
    {
        WithData("Url", url);
        WithData("Reason", reason);
    }
}

public class PackageCatalogChecksumMismatchException : BusinessException
{
    public PackageCatalogChecksumMismatchException(string fileName)
        : base("Deploy:PackageCatalog:0003", logLevel: LogLevel.Warning)
    {
        WithData("FileName", fileName);
    }
}
