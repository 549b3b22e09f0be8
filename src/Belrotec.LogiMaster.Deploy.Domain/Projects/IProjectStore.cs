/*
 * Persists projects: lists all of them, looks one up by Guid id or by code, saves, and deletes by
 * id. The Find methods may return null, and the store is registered as a singleton.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Projects;

public interface IProjectStore : ISingletonDependency
{
    Task<IReadOnlyList<Project>> GetListAsync(CancellationToken cancellationToken = default);

    Task<Project?> FindAsync(Guid id, CancellationToken cancellationToken = default);

    Task<Project?> FindByCodeAsync(string code, CancellationToken cancellationToken = default);

    Task SaveAsync(Project project, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
