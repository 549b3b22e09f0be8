/*
 * Returns the current-version pointer implementation for an OS family; singleton.
 */
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Pointers;

/// <summary>按 OS 族分发指针操作。</summary>
public interface ICurrentPointerResolver : ISingletonDependency
{
    ICurrentPointer Get(OsFamily family);
}
