/*
 * Runs a real PostgreSQL backup on this host through the backup app service. It creates a role and
 * database, saves a Local-channel server that points at them, then creates a backup with download,
 * lists it, downloads it again and deletes it. The remote file must sit in the project's backups
 * folder under the deploy root and be named after the database and a stamp. It must start with the
 * pg_dump custom-format signature and match each downloaded copy by SHA-256.
 */
using System.Security.Cryptography;
using Belrotec.LogiMaster.Deploy.Backups;
using Belrotec.LogiMaster.Deploy.Projects;
using Belrotec.LogiMaster.Deploy.Tests.Support;

namespace Belrotec.LogiMaster.Deploy.Tests.Environments;

/// <summary>The backups tab through IBackupAppService, dumping a real PostgreSQL database of this host.</summary>
public class BackupAppServiceTests : DeployTestBase
{
    [Fact]
    public async Task Dumps_lists_downloads_and_deletes_a_postgresql_backup()
    {
        // The password contains a quote, doubled in SQL, to check that it survives being passed to
        // the dump tool.
        LoopbackServers.Postgres("DROP DATABASE IF EXISTS lm_env_backup", "DROP ROLE IF EXISTS lm_env_backup",
            "CREATE ROLE lm_env_backup LOGIN PASSWORD 'it''s secret'", "CREATE DATABASE lm_env_backup OWNER lm_env_backup");
        var projects = Get<IProjectAppService>();
        var project = await projects.CreateAsync(new CreateProjectInput { Code = "env-backup", DisplayName = "Env" });
        var input = EnvironmentAppServiceTests.LocalServer(Path.Combine(Paths.BaseDirectory, "srv"));
        input.Prerequisites = [new() { Kind = Prerequisite.PostgreSql, Host = "127.0.0.1", Port = 5432, User = "lm_env_backup", Password = "it's secret", Database = "lm_env_backup" }];
        var serverId = (await projects.SaveServerAsync(project.Id, input)).Servers.Single().Id;
        var backups = Get<IBackupAppService>();
        // On the Local channel the remote deploy tree is a local folder, so the test reads remote
        // files directly.
        var backupsDir = Path.Combine(input.DeployRoot, "env-backup", "backups");

        var created = await backups.CreateAsync(project.Id, serverId, new BackupInput { Download = true });

        Assert.True(created.IsSuccess, $"{created.FailedStep}: {created.Error}");
        Assert.Equal(backupsDir, Path.GetDirectoryName(created.RemoteFile));
        // The name is the database, an eight-digit date, a six-digit time and .dump.
        Assert.Matches(@"^lm_env_backup-\d{8}-\d{6}\.dump$", Path.GetFileName(created.RemoteFile));
        Assert.Equal(Path.Combine(Paths.ProjectBackupsDirectory("env-backup"), Path.GetFileName(created.RemoteFile!)), created.LocalFile);
        Assert.Equal("PGDMP", File.ReadAllText(created.RemoteFile!)[..5]);
        Assert.Equal(Sha256(created.RemoteFile!), Sha256(created.LocalFile!));
        Assert.Equal(new FileInfo(created.RemoteFile!).Length, created.SizeBytes);

        var listed = Assert.Single(await backups.GetListAsync(project.Id, serverId));
        Assert.Equal((created.RemoteFile, created.SizeBytes), (listed.RemotePath, (long?)listed.SizeBytes));

        // Deleting the local copy first proves that DownloadAsync fetches it afresh.
        File.Delete(created.LocalFile!);
        var downloaded = await backups.DownloadAsync(project.Id, serverId, listed.RemotePath);
        Assert.True(downloaded.IsSuccess, downloaded.Error);
        Assert.Equal(Sha256(created.RemoteFile!), Sha256(downloaded.LocalFile!));

        // A sibling folder whose name starts with "backups" must be refused, so a plain
        // string-prefix check would not pass.
        var outside = Path.Combine(input.DeployRoot, "env-backup", "backups-old", "x.dump");
        await Assert.ThrowsAsync<ArgumentException>(() => backups.DeleteAsync(project.Id, serverId, outside));
        // A path that starts inside backups but climbs out with ../ must be refused too.
        await Assert.ThrowsAsync<ArgumentException>(() => backups.DeleteAsync(project.Id, serverId, backupsDir + "/../shared/x"));
        await backups.DeleteAsync(project.Id, serverId, listed.RemotePath);
        Assert.Empty(await backups.GetListAsync(project.Id, serverId));
    }

    /// <summary>
    /// Hex of the SHA-256 of the whole file, used to compare copies.
    /// </summary>
    private static string Sha256(string file) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));
}
