/*
 * Drives package analysis end to end through IPackageAppService. A project is given two components
 * and a test archive is built in the data folder, then AnalyzeAsync must report the stamp, hash
 * and size, plus one detected component with its framework and a suggested project component. A
 * second archive holds an app at the root and one in a subfolder, and only the root app may be
 * reported. The other test feeds a text file with a .zip name and expects a business error that
 * carries the file name.
 */
using System.Security.Cryptography;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Projects;
using Belrotec.LogiMaster.Deploy.Tests.Support;
using Volo.Abp;

namespace Belrotec.LogiMaster.Deploy.Tests.Application;

/// <summary>Package analysis through IPackageAppService, as the deploy tab calls it.</summary>
public class PackageAppServiceTests : DeployTestBase
{
    [Fact]
    public async Task Analyses_a_zipped_web_app_and_suggests_the_project_component()
    {
        var projects = Get<IProjectAppService>();
        var project = await projects.CreateAsync(new CreateProjectInput { Code = "shop", DisplayName = "Shop" });
        // The worker component has kind Unknown, so only api matches both the detected folder name
        // and the HttpApiHost kind; the suggestion below must land on it.
        project = await projects.SaveComponentAsync(project.Id, new SaveComponentInput { Name = "worker", Kind = ComponentKind.Unknown });
        project = await projects.SaveComponentAsync(project.Id, new SaveComponentInput { Name = "api", Kind = ComponentKind.HttpApiHost });
        // The date passed to CreateZip drives the stamp the analysis reports.
        var zip = TestAppPackage.CreateZip(Path.Combine(Paths.BaseDirectory, "shop.zip"), new DateTime(2024, 3, 15, 10, 20, 30));

        var analysis = await Get<IPackageAppService>().AnalyzeAsync(project.Id, new AnalyzePackageInput { Paths = [zip] });

        Assert.False(analysis.IsPatch);
        Assert.Empty(analysis.PatchFiles);
        // The stamp is that date in yyyyMMdd-HHmmss form: 2024-03-15 10:20:30 gives
        // 20240315-102030.
        Assert.Equal("20240315-102030", analysis.Stamp);
        // The expected value is the lower-case hex SHA-256 of the whole archive file, so any
        // change to the zip's bytes changes it.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip))).ToLowerInvariant(), analysis.Sha256);
        Assert.Equal(new FileInfo(zip).Length, analysis.SizeBytes);
        var component = Assert.Single(analysis.Components);
        Assert.Equal(("api", TestAppPackage.EntryDll, ComponentKind.HttpApiHost, "Microsoft.AspNetCore.App", "10.0.0"),
            (component.RelativeDir, component.EntryDll, component.Kind, component.FrameworkName, component.FrameworkVersion));
        Assert.Empty(component.Warnings);
        // The suggestion is the project's own component id, looked up by name in the project
        // returned by the last save.
        Assert.Equal(project.Components.Single(c => c.Name == "api").Id, component.SuggestedComponentId);

        // An app at the archive root holds the one in its subfolder, which is not deployed a second time.
        var nested = TestAppPackage.CreateZip(Path.Combine(Paths.BaseDirectory, "nested.zip"), null, "", "api");
        var root = Assert.Single((await Get<IPackageAppService>().AnalyzeAsync(project.Id, new AnalyzePackageInput { Paths = [nested] })).Components);
        Assert.Equal("", root.RelativeDir);
    }

    [Fact]
    public async Task Refuses_a_file_that_is_not_a_zip()
    {
        var project = await Get<IProjectAppService>().CreateAsync(new CreateProjectInput { Code = "shop", DisplayName = "Shop" });
        var notZip = Path.Combine(Paths.BaseDirectory, "release.zip");
        // The name ends in .zip but the content is plain text, so the refusal must come from
        // reading the file, not from its extension.
        await File.WriteAllTextAsync(notZip, "release notes");

        var error = await Assert.ThrowsAnyAsync<BusinessException>(() => Get<IPackageAppService>()
            .AnalyzeAsync(project.Id, new AnalyzePackageInput { Paths = [notZip] }));
        Assert.Equal(DeployErrorCodes.Package.NotZip, error.Code);
        // The error data holds only the file name, not the full path it was given.
        Assert.Equal("release.zip", error.Data["FileName"]);
    }
}
