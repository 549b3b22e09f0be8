/*
 * Turns dropped or chosen paths into an upload preview, then deploys them to the project page's
 * selected server. AnalyzeAsync resets the preview and asks the package service to analyse the
 * paths. The result is either a patch, shown as a file list, or a package, whose components become
 * rows matched to the project's components. DeployAsync needs a successful analysis and a selected
 * server. It builds mappings from the rows that have a target, asks for confirmation, and then
 * calls the patch or deploy service. Both calls use the paths that analysis stored in _paths. Both
 * methods hold the log's busy state while working and send exceptions to the error presenter.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Deployments;
using Belrotec.LogiMaster.Deploy.Localization;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Projects;
using Belrotec.LogiMaster.Deploy.Services;

namespace Belrotec.LogiMaster.Deploy.ViewModels;

public partial class DeployTabViewModel(
    ProjectPageViewModel page,
    IPackageAppService packages,
    IDeploymentAppService deployments,
    DialogService dialogs,
    ErrorPresenter errors,
    LogPaneViewModel log,
    Loc loc)
    : ViewModelBase(loc)
{
    [ObservableProperty] private string _sourcePath = string.Empty;
    [ObservableProperty] private string _summary = string.Empty;
    [ObservableProperty] private bool _hasAnalysis;
    [ObservableProperty] private bool _isPatch;
    [ObservableProperty] private string _lastResult = string.Empty;
    [ObservableProperty] private bool _lastResultIsError;

    public ObservableCollection<PackageComponentRow> Components { get; } = [];

    public ObservableCollection<PatchFileDto> PatchFiles { get; } = [];

    /// <summary>目标部署组件，直接复用项目页加载好的。</summary>
    public ObservableCollection<ComponentDto> TargetChoices => page.Components;

    /// <summary>
    /// Paths from the last analysis. DeployAsync sends these, not whatever the user picked
    /// afterwards.
    /// </summary>
    private List<string> _paths = [];

    /// <summary>
    /// 解析拖入/选择的路径并生成上传预览。
    /// </summary>
    public async Task AnalyzeAsync(IReadOnlyList<string> paths)
    {
        // Copied, so later changes to the caller's list do not affect the deployment.
        _paths = [.. paths];
        // One path shows as itself. Several show as a count, so three paths give "3 个文件".
        SourcePath = paths.Count == 1 ? paths[0] : $"{paths.Count} 个文件";
        Components.Clear();
        PatchFiles.Clear();
        // Cleared before the service call, so a failed analysis leaves HasAnalysis false and
        // DeployAsync refuses to run.
        HasAnalysis = false;
        LastResult = string.Empty;

        log.Begin(L["Deploy.Analyzing"]);
        try
        {
            var analysis = await packages.AnalyzeAsync(page.Project.Id, new AnalyzePackageInput { Paths = _paths });
            IsPatch = analysis.IsPatch;

            if (analysis.IsPatch)
            {
                foreach (var file in analysis.PatchFiles)
                {
                    PatchFiles.Add(file);
                }

                Summary = string.Format(L["Deploy.PatchSummary"], analysis.PatchFiles.Count, analysis.Stamp);
            }
            else
            {
                foreach (var dto in analysis.Components)
                {
                    // The suggested id is looked up in the page's loaded components. If there is
                    // no suggestion or no match, the row starts without a target.
                    var suggested = dto.SuggestedComponentId is { } id
                        ? page.Components.FirstOrDefault(x => x.Id == id)
                        : null;
                    Components.Add(new PackageComponentRow(dto, suggested));
                }

                // Shows the component count, size in MiB, stamp and the first 12 characters of the
                // SHA-256.
                Summary = string.Format(
                    L["Deploy.PackageSummary"],
                    analysis.Components.Count,
                    analysis.SizeBytes / 1024.0 / 1024.0,
                    analysis.Stamp,
                    analysis.Sha256[..12]);
            }

            HasAnalysis = true;
            log.Report(CommandOutput.Info(Summary));
        }
        catch (Exception ex)
        {
            errors.Show(ex);
        }
        finally
        {
            log.End();
        }
    }

    [RelayCommand]
    private async Task DeployAsync()
    {
        if (!HasAnalysis || page.SelectedServer is null)
        {
            // With an analysis, the missing piece must be the server. Without one, the analysis
            // warning wins even if the server is missing too.
            log.Report(CommandOutput.Warning(L[HasAnalysis ? "Env.NoServer" : "Deploy.NoAnalysis"]));
            return;
        }

        // Captured once, so the confirmation text and the service call name the same server.
        var server = page.SelectedServer;

        // Rows left without a target are not part of the deployment.
        List<DeployMappingDto> mappings = Components
            .Where(r => r.Target is not null)
            .Select(r => new DeployMappingDto { RelativeDir = r.Dto.RelativeDir, ComponentId = r.Target!.Id })
            .ToList();

        // A patch needs no mappings. A package with nothing mapped stops here.
        if (!IsPatch && mappings.Count == 0)
        {
            log.Report(CommandOutput.Warning(L["Deploy.NoMapping"]));
            return;
        }

        // For a package, the target names come from the first row whose RelativeDir matches each
        // mapping.
        var confirm = IsPatch
            ? string.Format(L["Deploy.ConfirmPatch"], PatchFiles.Count, server.Name)
            : string.Format(L["Deploy.ConfirmDeploy"],
                string.Join(", ", mappings.Select(m => Components.First(c => c.Dto.RelativeDir == m.RelativeDir).Target!.Name)),
                server.Name);

        if (!dialogs.Confirm(confirm))
        {
            return;
        }

        log.Begin(IsPatch ? L["Deploy.Patching"] : L["Deploy.Deploying"]);
        LastResult = string.Empty;
        try
        {
            DeployResultDto result;
            if (IsPatch)
            {
                result = await deployments.PatchAsync(
                    page.Project.Id,
                    server.Id,
                    new PatchInput { Paths = _paths },
                    log);
            }
            else
            {
                result = await deployments.DeployAsync(
                    page.Project.Id,
                    server.Id,
                    new DeployInput { Paths = _paths, Mappings = mappings },
                    log);
            }

            // A failed result shows the failing step and error. Exceptions go to the error
            // presenter instead and leave LastResult empty.
            LastResultIsError = !result.IsSuccess;
            LastResult = result.IsSuccess
                ? string.Format(L["Deploy.Succeeded"], result.Stamp, result.DurationSeconds)
                : string.Format(L["Deploy.Failed"], result.FailedStep, result.Error);
        }
        catch (Exception ex)
        {
            errors.Show(ex);
        }
        finally
        {
            log.End();
        }
    }
}

/// <summary>上传预览里的一行，把包里的子组件和项目里的组件对上。</summary>
public partial class PackageComponentRow(PackageComponentDto dto, ComponentDto? suggested)
    : ObservableObject
{
    public PackageComponentDto Dto { get; } = dto;

    /// <summary>
    /// Starts as the analysis's suggestion. The user can change it, and DeployAsync reads it to
    /// build mappings.
    /// </summary>
    [ObservableProperty] private ComponentDto? _target = suggested;

    /// <summary>
    /// An empty RelativeDir is the package root, shown as ".".
    /// </summary>
    public string RelativeDir => Dto.RelativeDir.Length == 0 ? "." : Dto.RelativeDir;

    public string EntryDll => Dto.EntryDll;

    public ComponentKind Kind => Dto.Kind;

    public string Framework => $"{Dto.FrameworkName} {Dto.FrameworkVersion}";

    /// <summary>
    /// For example, 1572864 bytes shows as "1.5 MB".
    /// </summary>
    public string Size => $"{Dto.SizeBytes / 1024.0 / 1024.0:F1} MB";

    /// <summary>
    /// Warnings are joined with a full-width semicolon. No warnings gives an empty string.
    /// </summary>
    public string Warnings => string.Join("；", Dto.Warnings);
}
