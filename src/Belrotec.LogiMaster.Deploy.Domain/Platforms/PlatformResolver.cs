/*
 * Maps each OS family to its registered IPlatform. Two platforms with the same Family make
 * ToDictionary throw during construction, and an unregistered family makes Get throw
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Platforms;

public class PlatformResolver : IPlatformResolver, ISingletonDependency
{
    private readonly Dictionary<OsFamily, IPlatform> _platforms;

    public PlatformResolver(IEnumerable<IPlatform> platforms)
    {
        _platforms = platforms.ToDictionary(p => p.Family);
    }

    public IPlatform Get(OsFamily family)
    {
        if (_platforms.TryGetValue(family, out var platform))
        {
            return platform;
        }
        throw new InvalidOperationException($"No IPlatform registered for {family}");
    }
}
