/*
 * Turns a package analysis into a DTO for a project. AnalyzeAsync fetches the project, has the
 * injected analyzer inspect the given paths, and then hands both to the static ToDto. ToDto copies
 * the analysis fields and derives a version stamp from the stamp time. For non-patch packages it
 * attaches each component's suggested project component and score from ComponentMapper; patch
 * packages instead carry their file list.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Projects;

namespace Belrotec.LogiMaster.Deploy.Packages;

public class PackageAppService(IPackageAnalyzer analyzer) : DeployAppServiceBase, IPackageAppService
{
    private readonly IPackageAnalyzer _analyzer = analyzer;
    public virtual async Task<PackageAnalysisDto> AnalyzeAsync(
        Guid projectId, AnalyzePackageInput input, CancellationToken cancellationToken = default)
    {
        var project = await GetProjectAsync(projectId, cancellationToken);
        // The project is fetched before the analyzer runs, but only ToDto uses it.
        var analysis = await _analyzer.AnalyzeAsync(input.Paths, cancellationToken: cancellationToken);
        return ToDto(analysis, project);
    }

    public static PackageAnalysisDto ToDto(PackageAnalysis analysis, Project project)
    {
        // Patch packages skip mapping entirely, so every component in them gets a null
        // SuggestedComponentId and a Score of 0.
        var mappings = analysis.IsPatch ? [] : ComponentMapper.Map(analysis, project);
        return new PackageAnalysisDto
        {
            SourcePath = analysis.SourcePath,
            Sha256 = analysis.Sha256,
            SizeBytes = analysis.SizeBytes,
            StampTime = analysis.StampTime,
            Stamp = VersionStampFactory.Create(analysis.StampTime),
            IsPatch = analysis.IsPatch,
            Components = analysis.Components.Select(c =>
            {
                // Takes the first mapping whose Component equals c under ==, scanning the whole
                // mapping list for each component. A component with no mapping gets a null id and
                // a Score of 0.
                var mapping = mappings.FirstOrDefault(m => m.Component == c);
                return new PackageComponentDto
                {
                    RelativeDir = c.RelativeDir,
                    EntryDll = c.EntryDll,
                    Kind = c.Kind,
                    FrameworkName = c.FrameworkName,
                    FrameworkVersion = c.FrameworkVersion?.ToString(),
                    SizeBytes = c.SizeBytes,
                    EntryDllLastWrite = c.EntryDllLastWrite,
                    Warnings = [.. c.Warnings],
                    SuggestedComponentId = mapping?.ComponentId,
                    Score = mapping?.Score ?? 0,
                };
            }).ToList(),
            PatchFiles = analysis.Patch is not { } patch ? [] : patch.Files.Select(f => new PatchFileDto
            {
                FileName = f.FileName,
                SizeBytes = f.SizeBytes,
                LastWrite = f.LastWrite,
            }).ToList(),
        };
    }
}
