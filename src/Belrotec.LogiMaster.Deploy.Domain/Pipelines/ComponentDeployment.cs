/*
 * Pairs a component definition with its optional package and holds the mutable state that deploy
 * commands accumulate during a run.
 */
using System.Collections.Generic;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Projects;

namespace Belrotec.LogiMaster.Deploy.Pipelines;

/// <summary>计划中的一个组件，可变运行时状态在此累积。</summary>
public sealed class ComponentDeployment
{
    public ComponentDeployment(ComponentDefinition definition, PackageComponent? package, string? entryDll)
    {
        Definition = definition;
        Package = package;
        // An explicit entryDll wins; otherwise the package's entry DLL is used, and with neither,
        // EntryDll stays null.
        EntryDll = entryDll ?? package?.EntryDll;
    }

    public ComponentDefinition Definition { get; }

    public PackageComponent? Package { get; }

    public string Name => Definition.Name;

    public bool IsService => Definition.IsService;

    public string? EntryDll { get; set; }

    // 可变状态
    public PreparedArchive? Archive { get; set; }

    public string? RemotePackagePath { get; set; }

    public List<PatchFile> PatchFiles { get; } = [];

    /// <summary>
    /// OnFailure writes a failed deploy record only for components with this flag set.
    /// </summary>
    public bool IsStaged { get; set; }

    public bool IsSwitched { get; set; }

    public string? PreviousStamp { get; set; }
}
