/*
 * Switches a component's current directory between deployed versions and keeps a JSON pointer file
 * naming the current and previous stamps. CurrentPointerResolver picks the implementation by OS
 * family. CurrentPointerBase reads the old record, runs that family's switch script over the
 * channel, and then uploads the new record. Windows replaces a junction through mklink /J, and
 * Linux swaps a symlink through a rename.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Projects;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Pointers;

public class CurrentPointerResolver : ICurrentPointerResolver, ISingletonDependency
{
    private readonly Dictionary<OsFamily, ICurrentPointer> _pointers;

    public CurrentPointerResolver(IEnumerable<ICurrentPointer> pointers)
    {
        _pointers = pointers.ToDictionary(p => p.Family);
    }

    public ICurrentPointer Get(OsFamily family)
    {
        if (!_pointers.TryGetValue(family, out var pointer))
        {
            throw new InvalidOperationException($"No ICurrentPointer for {family}");
        }
        return pointer;
    }
}

public abstract class CurrentPointerBase : ICurrentPointer
{
    public abstract OsFamily Family { get; }

    /// <summary>
    /// A missing or unparsable pointer file yields an empty PointerFile, so a first deploy or a
    /// damaged file does not block a switch.
    /// </summary>
    public virtual async Task<PointerFile> ReadAsync(CommandContext context, string component, CancellationToken cancellationToken)
    {
        var file = context.Layout.PointerFile(component);
        if (!await context.Channel.ExistsAsync(file, cancellationToken))
        {
            return new PointerFile();
        }
        try
        {
            return PointerFile.Parse(await context.Channel.ReadTextAsync(file, cancellationToken));
        }
        catch
        {
            return new PointerFile();
        }
    }

    public virtual async Task SwitchAsync(CommandContext context, string component, string stamp, IProgress<CommandOutput>? progress, CancellationToken cancellationToken)
    {
        // The old record is read before switching so that it still names the version being
        // replaced.
        var previous = await ReadAsync(context, component, cancellationToken);
        var script = SwitchScript(context, context.Layout.CurrentDir(component), context.Layout.VersionDir(component, stamp));

        var result = await context.Channel.RunAsync(
            new ShellRequest(script, TimeSpan.FromSeconds(60), context.Server.UseSudo, "SwitchPointer"),
            progress,
            cancellationToken);
        // Throwing here leaves the pointer file untouched when the link switch failed.
        if (!result.IsSuccess)
        {
            throw new ChannelCommandFailedException(result.ExitCode, $"switch current -> {stamp}");
        }

        // If current is A with previous Z, switching to B records B with previous A. Switching to
        // A again keeps Z, so repeating a switch does not lose the older rollback target.
        var updated = new PointerFile
        {
            Current = stamp,
            Previous = (previous.Current == stamp) ? previous.Previous : previous.Current,
            SwitchedAtUtc = DateTimeOffset.UtcNow
        };
        // This is written only after the link changed; if the upload fails, the link already
        // points at the new version while the file still names the old one.
        await context.Channel.UploadTextAsync(updated.ToJson(), context.Layout.PointerFile(component), cancellationToken);
        progress?.Report(CommandOutput.Info($"current -> {stamp}（上一版 {updated.Previous ?? "无"}）", "SwitchPointer"));
    }

    protected abstract string SwitchScript(CommandContext context, string currentDir, string versionDir);
}

[ExposeServices(typeof(ICurrentPointer), IncludeSelf = true)]
public class JunctionCurrentPointer : CurrentPointerBase, ITransientDependency
{
    public override OsFamily Family => OsFamily.Windows;

    protected override string SwitchScript(CommandContext context, string currentDir, string versionDir)
    {
        var currentNative = currentDir.Replace('/', '\\');
        var versionNative = versionDir.Replace('/', '\\');
        // rmdir without /s on a junction removes only the link and leaves the old version's files.
        // Each cmd call's exit code is passed on, so a failure stops the script.
        return $"if (Test-Path -LiteralPath '{currentNative}') {{ & cmd.exe /c rmdir \"{currentNative}\"; if ($LASTEXITCODE -ne 0) {{ exit $LASTEXITCODE }} }}\n" +
               $"& cmd.exe /c mklink /J \"{currentNative}\" \"{versionNative}\" | Out-Null; if ($LASTEXITCODE -ne 0) {{ exit $LASTEXITCODE }}";
    }
}

[ExposeServices(typeof(ICurrentPointer), IncludeSelf = true)]
public class SymlinkCurrentPointer : CurrentPointerBase, ITransientDependency
{
    public override OsFamily Family => OsFamily.Linux;

    protected override string SwitchScript(CommandContext context, string currentDir, string versionDir)
    {
        var quote = new Func<string, string>(context.Platform.Quote);
        var temp = currentDir + ".tmp";
        // ln -sfn builds the new link beside current, and -n keeps an existing .tmp link from
        // being followed. mv -T then renames it over current in one step, so current is never
        // missing. For /opt/app/current, the temporary name is /opt/app/current.tmp.
        return $"ln -sfn {quote(versionDir)} {quote(temp)} && mv -T {quote(temp)} {quote(currentDir)}";
    }
}
