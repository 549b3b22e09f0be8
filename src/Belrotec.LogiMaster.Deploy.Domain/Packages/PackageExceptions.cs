/*
 * Business exceptions raised while reading an uploaded package, mapping its components and
 * applying patches. Each one has a fixed "Deploy:Package" code, is logged at Warning, and stores
 * the file, component or framework it concerns as exception data for the error message.
 */
using Microsoft.Extensions.Logging;
using Volo.Abp;

namespace Belrotec.LogiMaster.Deploy.Packages;

public class PackageNotZipException : BusinessException
{
    public PackageNotZipException(string fileName)
        : base("Deploy:Package:0001", logLevel: LogLevel.Warning)
    {
        WithData("FileName", fileName);
    }
}

public class PackageUnreadableEntryNameException : BusinessException
{
    public PackageUnreadableEntryNameException(string fileName, IReadOnlyList<string> entries)
        : base("Deploy:Package:0009", logLevel: LogLevel.Warning)
    {
        WithData("FileName", fileName);
        WithData("Count", entries.Count);
        // Count keeps the full total, while Entries lists at most five names joined with an
        // enumeration comma; with seven names, five are shown followed by " …".
        WithData("Entries", string.Join("、", entries.Take(5)) + (entries.Count > 5 ? " …" : string.Empty));
    }
}

public class PackageNoComponentFoundException : BusinessException
{
    /// <summary>
    /// Carries no data, so the error code alone has to describe the failure.
    /// </summary>
    public PackageNoComponentFoundException() : base("Deploy:Package:0002", logLevel: LogLevel.Warning) { }
}

public class PackageEntryDllMissingDepsException : BusinessException
{
    public PackageEntryDllMissingDepsException(string entryDll) : base("Deploy:Package:0003", logLevel: LogLevel.Warning)
    {
        WithData("EntryDll", entryDll);
    }
}

public class PackageChecksumMismatchException : BusinessException
{
    public PackageChecksumMismatchException(string fileName) : base("Deploy:Package:0004", logLevel: LogLevel.Warning) { WithData("FileName", fileName); }
}

public class PackageFrameworkNotInstalledException : BusinessException
{
    /// <summary>
    /// The required version is stored as a Version object rather than as text.
    /// </summary>
    public PackageFrameworkNotInstalledException(string framework, Version version) : base("Deploy:Package:0005", logLevel: LogLevel.Warning)
    { WithData("Framework", framework); WithData("Version", version); }
}

public class PackageDuplicateMappingException : BusinessException
{
    public PackageDuplicateMappingException(string component) : base("Deploy:Package:0006", logLevel: LogLevel.Warning)
    { WithData("Component", component); }
}

public class PatchFileNotInCurrentException : BusinessException
{
    public PatchFileNotInCurrentException(string fileName) : base("Deploy:Package:0007", logLevel: LogLevel.Warning)
    { WithData("FileName", fileName); }
}

public class PackageSiteAppSettingsNotFoundException : BusinessException
{
    /// <summary>
    /// The component and the file name are stored separately, so the message can name both the
    /// component and the settings file that was not found.
    /// </summary>
    public PackageSiteAppSettingsNotFoundException(string component, string fileName) : base("Deploy:Package:0008", logLevel: LogLevel.Warning)
    { WithData("Component", component); WithData("FileName", fileName); }
}
