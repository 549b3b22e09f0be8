using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Belrotec.LogiMaster.Deploy.Tests.Support;

/// <summary>
/// Set once for the whole test process, before any test runs: ABP telemetry off, the repository's
/// stubs/bin (the systemctl, journalctl and docker stand-ins) first on PATH, since the Local
/// channel runs bash with this process's environment, and the stand-ins' state in one temporary
/// folder of this run, removed when the run ends.
/// </summary>
internal static class TestEnvironment
{
    /// <summary>The repository root (the folder that holds LogiMaster.Deploy.sln).</summary>
    public static string RepositoryRoot { get; } = FindRepositoryRoot();

    /// <summary>This run's temporary folder for the stand-ins' state.</summary>
    public static string StateDirectory { get; } = Directory.CreateTempSubdirectory("lm-standins-").FullName;

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("Abp__Telemetry__IsEnabled", "false");
        Environment.SetEnvironmentVariable("PATH",
            Path.Combine(RepositoryRoot, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // Readable by the non-root SSH user too (SudoSshDeployTests), whose unelevated status calls reach the stand-ins.
        File.SetUnixFileMode(StateDirectory, (UnixFileMode)0b111_101_101);
        Environment.SetEnvironmentVariable("SYSTEMCTL_STATE_DIR", Path.Combine(StateDirectory, "systemctl"));
        Environment.SetEnvironmentVariable("DOCKER_STANDIN_STATE", Path.Combine(StateDirectory, "docker"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(StateDirectory, true); } catch (IOException) { }
        };
    }

    /// <summary>A port on 127.0.0.1 that nothing listens on at the moment.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Runs a program of this machine and returns its output; with <paramref name="check"/>, a failure throws with its error output.</summary>
    public static string Run(string file, IEnumerable<string> args, bool check = true)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode == 0 || !check ? stdout.Result : throw new InvalidOperationException($"{file} exited with {process.ExitCode}: {stderr}");
    }

    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "LogiMaster.Deploy.sln")))
        {
            directory = directory.Parent;
        }

        return directory?.FullName ?? throw new InvalidOperationException("LogiMaster.Deploy.sln not found above " + AppContext.BaseDirectory);
    }
}
