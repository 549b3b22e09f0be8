/*
 * Concrete container installers for PostgreSQL, MySQL and Redis, each registered both as an
 * IPrerequisiteInstaller and as itself. Each supplies a default port and data directory and builds
 * the docker run arguments. The chosen host port maps onto the product's fixed in-container port,
 * and the data directory is bind-mounted. Passwords and paths are single-quoted, with embedded
 * quotes escaped the same way as in the base class. The option specs describe what the user is
 * asked for, and their default values match the defaults the base class uses when an option is
 * missing.
 */
using System;
using System.Collections.Generic;
using Belrotec.LogiMaster.Deploy.Commands;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Installers.Linux;

[ExposeServices(typeof(IPrerequisiteInstaller), IncludeSelf = true)]
public class PostgreSqlContainerInstaller : ContainerInstallerBase, ITransientDependency
{
    public override Prerequisite Prerequisite => Prerequisite.PostgreSql;

    protected override int DefaultPort => 5432;

    protected override string DefaultDataDir => "/data/postgres";

    protected override string RunArguments(InstallRequest request, string containerName, int port, string dataDir, string image)
    {
        // The password goes into POSTGRES_PASSWORD, and the superuser name is fixed to postgres.
        var password = request.Option("Password");
        // Only the host side of the mapping follows the option: Port 15432 produces -p 15432:5432.
        return $"-e POSTGRES_PASSWORD='{password.Replace("'", "'\\''")}' -e POSTGRES_USER=postgres -e TZ=Asia/Shanghai " +
               $"-p {port}:5432 -v '{dataDir.Replace("'", "'\\''")}':/var/lib/postgresql/data {image}";
    }

    public override IReadOnlyList<InstallOptionSpec> OptionSpecs { get; } =
    [
        new("Password", "Install.Password", null, IsSecret: true),
        new("Port", "Install.Port", DefaultValue: "5432"),
        new("DataDir", "Install.DataDir", DefaultValue: "/data/postgres"),
        new("ContainerName", "Install.ContainerName", DefaultValue: "logimaster-postgres"),
        new("OpenFirewall", "Install.OpenFirewall", DefaultValue: "true", IsRequired: false),
    ];
}

[ExposeServices(typeof(IPrerequisiteInstaller), IncludeSelf = true)]
public class MySqlContainerInstaller : ContainerInstallerBase, ITransientDependency
{
    public override Prerequisite Prerequisite => Prerequisite.MySql;

    protected override int DefaultPort => 3306;

    protected override string DefaultDataDir => "/data/mysql";

    protected override string RunArguments(InstallRequest request, string containerName, int port, string dataDir, string image)
    {
        var password = request.Option("Password");
        // Everything after the image name is passed to the MySQL server process inside the
        // container. LowerCaseTableNames defaults to 1 when the option is missing.
        return $"-e MYSQL_ROOT_PASSWORD='{password.Replace("'", "'\\''")}' -e TZ=Asia/Shanghai " +
               $"-p {port}:3306 -v '{dataDir.Replace("'", "'\\''")}':/var/lib/mysql {image} " +
               $"--character-set-server=utf8mb4 --collation-server=utf8mb4_unicode_ci --lower_case_table_names='{request.Option("LowerCaseTableNames", "1").Replace("'", "'\\''")}' --max_connections=500";
    }

    public override IReadOnlyList<InstallOptionSpec> OptionSpecs { get; } =
    [
        new("Password", "Install.Password", null, IsSecret: true),
        new("Port", "Install.Port", DefaultValue: "3306"),
        new("DataDir", "Install.DataDir", DefaultValue: "/data/mysql"),
        new("ContainerName", "Install.ContainerName", DefaultValue: "logimaster-mysql"),
        new("LowerCaseTableNames", "Install.LowerCaseTableNames", DefaultValue: "1"),
        new("OpenFirewall", "Install.OpenFirewall", DefaultValue: "true", IsRequired: false),
    ];
}

[ExposeServices(typeof(IPrerequisiteInstaller), IncludeSelf = true)]
public class RedisContainerInstaller : ContainerInstallerBase, ITransientDependency
{
    public override Prerequisite Prerequisite => Prerequisite.Redis;

    protected override int DefaultPort => 6379;

    protected override string DefaultDataDir => "/data/redis";

    protected override string RunArguments(InstallRequest request, string containerName, int port, string dataDir, string image)
    {
        var password = request.Option("Password");
        // An empty password leaves out --requirepass, so the server starts without authentication;
        // the spec below marks the password as optional.
        var requirePass = string.IsNullOrEmpty(password) ? string.Empty : $" --requirepass '{password.Replace("'", "'\\''")}'";
        // Append-only persistence writes into /data, which is the bind-mounted data directory, so
        // data survives the container being recreated.
        return $"-p {port}:6379 -v '{dataDir.Replace("'", "'\\''")}':/data {image} redis-server --appendonly yes{requirePass}";
    }

    /// <summary>
    /// Unlike PostgreSQL and MySQL, Redis lists Port first and marks Password with IsRequired
    /// false.
    /// </summary>
    public override IReadOnlyList<InstallOptionSpec> OptionSpecs { get; } =
    [
        new("Port", "Install.Port", DefaultValue: "6379"),
        new("Password", "Install.PasswordOptional", null, IsSecret: true, IsRequired: false),
        new("DataDir", "Install.DataDir", DefaultValue: "/data/redis"),
        new("ContainerName", "Install.ContainerName", DefaultValue: "logimaster-redis"),
        new("OpenFirewall", "Install.OpenFirewall", DefaultValue: "true", IsRequired: false),
    ];
}
