/*
 * Indexes every injected backup strategy by its (Kind, Family) pair once, then hands out the exact
 * match on request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belrotec.LogiMaster.Deploy.Channels;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Backups;

/// <summary>
/// 数据库备份策略解析器：按 DI 聚合的 (库类型×系统族) 策略选取；策略缺失即报错。
/// </summary>
public class DatabaseBackupStrategyResolver : IDatabaseBackupStrategyResolver, ISingletonDependency
{
    private readonly Dictionary<(DatabaseKind Kind, OsFamily Family), IDatabaseBackupStrategy> _strategies;

    public DatabaseBackupStrategyResolver(IEnumerable<IDatabaseBackupStrategy> strategies)
    {
        // ToDictionary throws if two strategies share the same pair, so duplicate registrations
        // fail here at construction.
        _strategies = strategies.ToDictionary(s => (s.Kind, s.Family));
    }

    public IDatabaseBackupStrategy Get(DatabaseKind kind, OsFamily family)
    {
        // A missing pair throws instead of returning null.
        if (!_strategies.TryGetValue((kind, family), out var strategy))
        {
            throw new InvalidOperationException($"No backup strategy for {kind} on {family}");
        }
        return strategy;
    }
}
