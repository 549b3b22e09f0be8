/*
 * Analyzes a whole list of package paths together into one PackageAnalysis, with optional progress
 * reporting and cancellation; registered as transient.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Packages;

public interface IPackageAnalyzer : ITransientDependency
{
    Task<PackageAnalysis> AnalyzeAsync(
        IReadOnlyList<string> paths,
        IProgress<CommandOutput>? progress = null,
        CancellationToken cancellationToken = default);
}
