/*
 * Turns the output of the inspect script into a container snapshot: a marker record when docker,
 * the daemon or the container is missing, parsed fields for a STATE line, and null for anything
 * else, which ToStatus maps to Unknown.
 */
namespace Belrotec.LogiMaster.Deploy.Services;

/// <summary>docker inspect 输出的容器快照。</summary>
public sealed record DockerContainerState(string? Marker, string Status, int ExitCode, int RestartCount, string StartedAt, string Image)
{
    public static DockerContainerState? Parse(string stdout)
    {
        var rows = stdout.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // Only the last non-empty trimmed line counts, so any earlier output is ignored; empty
        // output yields an empty line that falls through to null.
        var line = rows is { Length: > 0 } ? rows[^1] : string.Empty;
        if (line is "NOTINSTALLED" or "NODOCKER" or "NODAEMON")
        {
            return new DockerContainerState(line, string.Empty, 0, 0, string.Empty, string.Empty);
        }

        var fields = line.Split('|');
        if (fields.Length < 6 || fields[0] != "STATE")
        {
            return null;
        }

        // Example: "STATE|exited|143|2|T|img" gives Status exited, ExitCode 143, RestartCount 2;
        // counts that do not parse become 0.
        return new DockerContainerState(null, fields[1].Trim(), int.TryParse(fields[2], out var code) ? code : 0, int.TryParse(fields[3], out var restarts) ? restarts : 0, fields[4].Trim(), fields[5].Trim());
    }
}
