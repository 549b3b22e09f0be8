/*
 * Deploys the test app, then uses the Server logs service to list the log files it wrote and to
 * download a date range of them as a zip into the project's server-logs folder. The test checks
 * that today's file is listed with its component and date and that its zipped copy holds the app's
 * start line. A range whose From lies after its To, far in the past, must end in a NotFoundInRange
 * error.
 */
using System.IO.Compression;
using Belrotec.LogiMaster.Deploy.ServerLogs;
using Volo.Abp;

namespace Belrotec.LogiMaster.Deploy.Tests.Deployments;

/// <summary>The Server logs tab: the log files the deployed app wrote, listed and downloaded by date.</summary>
public class ServerLogTests() : DeployScenarioBase("log")
{
    [Fact]
    public async Task Lists_and_downloads_the_apps_log_files_by_date()
    {
        await DeployOkAsync(new DateTime(2024, 3, 15, 10, 20, 30));
        var today = DateTime.Today;
        var logs = Get<IServerLogAppService>();

        // The app names its daily file logs-yyyyMMdd.txt, so today's file is picked out by name
        // among any others.
        var file = Assert.Single(await logs.GetListAsync(Project.Id, ServerId), f => f.Name == $"logs-{today:yyyyMMdd}.txt");
        Assert.Equal(("api", today), (file.Component, file.Date));

        // A range from yesterday to today includes today's file.
        var package = await logs.DownloadAsync(Project.Id, ServerId, new DownloadServerLogsInput { From = today.AddDays(-1), To = today });
        Assert.Equal(Paths.ProjectServerLogsDirectory(Code), Path.GetDirectoryName(package.LocalFile));
        using (var zip = ZipFile.OpenRead(package.LocalFile))
        {
            var entry = Assert.Single(zip.Entries, e => e.Name == file.Name);
            using var reader = new StreamReader(entry.Open());
            Assert.Contains($"started on http://127.0.0.1:{Port}", await reader.ReadToEndAsync());
        }

        var error = await Assert.ThrowsAnyAsync<BusinessException>(() => logs.DownloadAsync(Project.Id, ServerId,
            new DownloadServerLogsInput { From = new DateTime(2001, 1, 2), To = new DateTime(2001, 1, 1) }));
        Assert.Equal(DeployErrorCodes.ServerLog.NotFoundInRange, error.Code);
    }
}
