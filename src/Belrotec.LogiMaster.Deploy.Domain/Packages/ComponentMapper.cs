/*
 * Pairs each analysed package component with at most one project component definition using an
 * additive score, and yields one mapping per component in analysis order. Map scores every
 * definition not yet claimed through Score, which uses WildcardMatch for the entry DLL check. A
 * claimed definition is skipped for all later components, so the outcome depends on the order of
 * analysis.Components.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Projects;

namespace Belrotec.LogiMaster.Deploy.Packages;

public static class ComponentMapper
{
    /// <summary>
    /// An entry DLL match alone (3) reaches this threshold, and so does a kind match plus a
    /// directory-name match (2 + 1); a kind match alone (2) does not.
    /// </summary>
    public const int MinimumScore = 3;

    public static IReadOnlyList<ComponentMapping> Map(PackageAnalysis analysis, Project project)
    {
        var mappings = new List<ComponentMapping>();
        var taken = new HashSet<Guid>(); // 一个库定义只取一次（最高分优先）

        foreach (var component in analysis.Components)
        {
            // Ties on score go to the lowest Order. When every definition is already taken,
            // FirstOrDefault yields a tuple with a null Def and a score of 0.
            var best = project.Components
                .Where(d => !taken.Contains(d.Id))
                .Select(d => (Def: d, Score: Score(component, d)))
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.Def.Order)
                .FirstOrDefault();

            if (best.Def is not null && best.Score >= MinimumScore)
            {
                taken.Add(best.Def.Id);
                mappings.Add(new ComponentMapping(component, best.Def.Id, best.Score));
            }
            else
            {
                mappings.Add(new ComponentMapping(component, null, best.Def is null ? 0 : best.Score));
            }
        }
        return mappings;
    }

    /// <summary>评分：入口模式匹配 +3，种类一致 +2，目录名互含 +1。</summary>
    public static int Score(PackageComponent component, ComponentDefinition definition)
    {
        int score = 0;
        if (!string.IsNullOrWhiteSpace(definition.EntryDllPattern) && WildcardMatch(component.EntryDll, definition.EntryDllPattern!))
        {
            score += 3;
        }
        if (definition.Kind == component.Kind)
        {
            score += 2;
        }
        // Only the last path segment counts. For "apps/api" it is "api", which matches a
        // definition named "Api"; a trailing slash leaves the segment empty, and it earns nothing.
        var dirName = component.RelativeDir.Split('/').LastOrDefault() ?? string.Empty;
        if (dirName.Length > 0 && (dirName.Equals(definition.Name, StringComparison.OrdinalIgnoreCase)
            || dirName.Contains(definition.Name, StringComparison.OrdinalIgnoreCase)
            || definition.Name.Contains(dirName, StringComparison.OrdinalIgnoreCase)))
        {
            score += 1;
        }
        return score;
    }

    /// <summary>通配符匹配，不区分大小写（只识别 * 与 ?）。</summary>
    public static bool WildcardMatch(string text, string pattern)
    {
        // Escaping first keeps dots literal, so "*.Api.dll" becomes ^.*\.Api\.dll$ and must match
        // the whole name.
        var regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return Regex.IsMatch(text, regex, RegexOptions.IgnoreCase);
    }
}
