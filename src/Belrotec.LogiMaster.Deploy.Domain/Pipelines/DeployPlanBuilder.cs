/*
 * Builds an initial (non-patch) DeployPlan from a package analysis, the user's
 * directory-to-component mappings and the project. Each mapping must name an existing package
 * directory and project component, each component may appear once, and a service must resolve a
 * listening URL through ResolveUrls; any breach throws. The collected deployments are then ordered
 * by kind deploy order and then by Order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Volo.Abp.DependencyInjection;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Projects;

namespace Belrotec.LogiMaster.Deploy.Pipelines;

/// <summary>
/// 将解析好的包分析结果与用户选择组合为可执行的
/// <see cref="DeployPlan"/> —— 纯领域构建器。
/// </summary>
/// <remarks>
/// <para>
/// 纯解析入口：调用方负责先读取压缩包并解出 <see cref="PackageAnalysis"/>，
/// 再与映射一起传入此构建器。本类不触碰任何存储。
/// </para>
/// <para>
/// 仅处理初始部署（非增量补丁）：直接对所选映射逐项组装
/// <see cref="ComponentDeployment"/> 并校验。补丁包不在此处构建。
/// </para>
/// </remarks>
public class DeployPlanBuilder : ITransientDependency
{
    /// <summary>组件的生效网址：组件覆盖优先，缺省回退服务器清单。</summary>
    private static string? ResolveUrls(Project project, ComponentDefinition definition)
    {
        // A non-blank definition.Urls wins. Otherwise servers are scanned in list order for an
        // entry keyed by the component name, and the first non-blank value is used, so if the
        // first server lacks one and the second has it, the second's value applies; the result is
        // null when no server has one.
        return string.IsNullOrWhiteSpace(definition.Urls)
            ? project.Servers.Select(s => s.ComponentUrls.TryGetValue(definition.Name, out var url) ? url : null).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u))
            : definition.Urls;
    }

    /// <summary>
    /// 构建部署计划。
    /// </summary>
    /// <param name="analysis">包分析结果（不可为补丁包）</param>
    /// <param name="mappings">用户所选的映射，每项保证映射到库中的一个组件</param>
    /// <param name="project">项目，用于按名称补全缺省的网址</param>
    /// <returns>待执行的部署计划</returns>
    public virtual DeployPlan Build(
        PackageAnalysis analysis,
        IReadOnlyList<DeployMappingInput> mappings,
        Project project)
    {
        if (analysis.IsPatch)
        {
            throw new InvalidOperationException(
                "Patch analyses are planned at runtime by ResolvePatchTargetsCommand");
        }

        var plan = new DeployPlan
        {
            SourcePath = analysis.SourcePath,
            Sha256 = analysis.Sha256,
            SizeBytes = analysis.SizeBytes,
            StampTime = analysis.StampTime,
            IsPatch = false,
            Stamp = Packages.VersionStampFactory.Create(analysis.StampTime)
        };

        var usedComponentIds = new HashSet<Guid>();

        foreach (var mapping in mappings)
        {
            // Directories match case-insensitively. Two mappings may point at the same directory,
            // because only component Ids are checked for duplicates.
            var package = analysis.Components.FirstOrDefault(c => c.RelativeDir.Equals(mapping.RelativeDir, StringComparison.OrdinalIgnoreCase))
                ?? throw new PackageNoComponentFoundException();

            var definition = project.FindComponent(mapping.ComponentId)
                ?? throw new ProjectNoComponentException();

            // 同一组件只能映射到包中的一个目录。
            if (!usedComponentIds.Add(definition.Id))
            {
                throw new PackageDuplicateMappingException(definition.Name);
            }

            if (definition.IsService && string.IsNullOrWhiteSpace(ResolveUrls(project, definition)))
            {
                // 服务必须有监听网址，构建期即失败。
                throw new ServerDeployRootInvalidException($"urls:{definition.Name}");
            }

            plan.Components.Add(new ComponentDeployment(definition, package, package.EntryDll));
        }

        // An empty mappings list reaches this check and fails the same way as an unknown
        // directory.
        if (plan.Components.Count == 0)
        {
            throw new PackageNoComponentFoundException();
        }

        // 按组件种类的部署顺序排序，同类再按 Order 排序。
        plan.Components.Sort((a, b) =>
        {
            // Kind order decides first and Order only breaks ties; List.Sort is unstable, so
            // deployments equal on both keys keep no fixed relative order.
            var order = ComponentClassifier.DeployOrder(a.Definition.Kind)
                .CompareTo(ComponentClassifier.DeployOrder(b.Definition.Kind));

            return order != 0 ? order : a.Definition.Order.CompareTo(b.Definition.Order);
        });

        return plan;
    }
}
