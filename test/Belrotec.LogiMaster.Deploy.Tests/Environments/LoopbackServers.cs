using System.Diagnostics;
using System.Formats.Tar;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Belrotec.LogiMaster.Deploy.Tests.Support;

namespace Belrotec.LogiMaster.Deploy.Tests.Environments;

/// <summary>
/// The database servers of this machine on loopback: PostgreSQL and MariaDB as <c>.ci/run</c> starts
/// them (ports 5432 and 3306), where the tests create their logins as the servers' superusers over
/// the local sockets; Redis is started per test on a free port with a password.
/// </summary>
internal static class LoopbackServers
{
    /// <summary>Runs each statement on its own (CREATE DATABASE refuses a transaction block) as the postgres user.</summary>
    public static void Postgres(params string[] statements)
        => TestEnvironment.Run("runuser", ["-u", "postgres", "--", "psql", "-v", "ON_ERROR_STOP=1", "-q", .. statements.SelectMany(s => new[] { "-c", s })]);

    /// <summary>Runs SQL as MariaDB's root over its socket.</summary>
    public static void MariaDb(string sql) => TestEnvironment.Run("mysql", ["-e", sql]);

    /// <summary>A redis-server on 127.0.0.1:<paramref name="port"/> that wants <paramref name="password"/>; disposing stops it.</summary>
    public static IDisposable StartRedis(int port, string password)
    {
        var process = Process.Start("redis-server", ["--port", port.ToString(), "--bind", "127.0.0.1", "--requirepass", password, "--save", "", "--logfile", "/dev/null"]);
        for (var waited = 0; !Connects(port); waited += 100)
        {
            Assert.True(waited < 10_000, "redis-server did not start");
            Thread.Sleep(100);
        }

        return new Stopper(process);
    }

    private static bool Connects(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>A `docker save`-style archive of an empty image tagged <paramref name="tag"/>, as the docker stand-in loads it.</summary>
    public static string WriteImage(string path, string tag)
    {
        using var tar = new TarWriter(File.Create(path));
        foreach (var (name, text) in new[] { ("config.json", """{"config":{}}"""),
                     ("manifest.json", $$"""[{"Config":"config.json","RepoTags":["{{tag}}"],"Layers":[]}]""") })
        {
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
        }

        return path;
    }

    private sealed class Stopper(Process process) : IDisposable
    {
        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
    }
}
