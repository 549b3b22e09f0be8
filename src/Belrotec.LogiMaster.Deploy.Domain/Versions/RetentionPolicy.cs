using System.Collections.Generic;
using System.Linq;

namespace Belrotec.LogiMaster.Deploy.Versions;

/// <summary>Which versions a cleanup removes.</summary>
public static class RetentionPolicy
{
    /// <summary>
    /// The versions beyond the newest <paramref name="keepCount"/> (by stamp), never the current or
    /// the previous one.
    /// </summary>
    public static IReadOnlyList<VersionInfo> SelectForDeletion(IReadOnlyList<VersionInfo> versions, int keepCount)
        => versions
            .OrderByDescending(v => v.Stamp, System.StringComparer.Ordinal)
            .Skip(keepCount)
            .Where(v => !v.IsCurrent && !v.IsPrevious)
            .ToList();
}
