/*
 * Reads and writes per-component version data on a target through the context's channel and
 * layout. ListVersionsAsync joins the component's pointer, the listing of its version folders and
 * each folder's deploy record into VersionInfo entries, newest first. History is an append-only
 * file of one JSON object per line, read back newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Pointers;

namespace Belrotec.LogiMaster.Deploy.Versions;

/// <summary>
/// 目标机上的版本记录与历史：全部经 <c>context.Channel</c>，路径全部取自 <see cref="Platforms.RemoteLayout"/>。
/// 记录在 <c>{component}/versions/{stamp}/deploy.json</c>，历史按行追加到项目根下的 <c>history.jsonl</c>，
/// 当前/上一版本取自组件的 <c>pointer.json</c>。
/// </summary>
public class RemoteVersionStore : IRemoteVersionStore
{
    /// <summary>
    /// Records are indented and store enums by name. LineOptions stays unindented, because each
    /// history event must fit on a single line.
    /// </summary>
    private static readonly JsonSerializerOptions RecordOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private static readonly JsonSerializerOptions LineOptions = new(JsonSerializerDefaults.Web);

    private readonly ICurrentPointerResolver _pointers;

    public RemoteVersionStore(ICurrentPointerResolver pointers)
    {
        _pointers = pointers;
    }

    public virtual Task WriteDeployRecordAsync(CommandContext context, DeployRecord record, CancellationToken cancellationToken)
        => context.Channel.UploadTextAsync(
            JsonSerializer.Serialize(record, RecordOptions),
            context.Layout.DeployRecordFile(record.Component, record.Stamp),
            cancellationToken);

    public virtual async Task<DeployRecord?> ReadDeployRecordAsync(CommandContext context, string component, string stamp, CancellationToken cancellationToken)
    {
        var file = context.Layout.DeployRecordFile(component, stamp);
        // The local channel throws on a missing file, so existence is asked first.
        if (!await context.Channel.ExistsAsync(file, cancellationToken))
        {
            return null;
        }
        var json = await context.Channel.ReadTextAsync(file, cancellationToken);
        // Whitespace-only content is treated like a missing record; malformed JSON throws
        // JsonException to the caller.
        return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<DeployRecord>(json, RecordOptions);
    }

    public virtual async Task<IReadOnlyList<VersionInfo>> ListVersionsAsync(CommandContext context, string component, CancellationToken cancellationToken)
    {
        // The pointer reader is chosen by the target's OS family, and its Current and Previous are
        // compared with folder names by exact, case-sensitive equality.
        var pointer = await _pointers.Get(context.Platform.Family).ReadAsync(context, component, cancellationToken);
        var entries = await context.Channel.ListAsync(context.Layout.VersionsDir(component), cancellationToken);
        var versions = new List<VersionInfo>();
        // Stamps are local times (yyyyMMdd-HHmmss[-n]), so the ordinal order is the time order.
        foreach (var entry in entries.Where(e => e.IsDirectory).OrderByDescending(e => e.Name, StringComparer.Ordinal))
        {
            var record = await ReadDeployRecordAsync(context, component, entry.Name, cancellationToken);
            // Each folder costs one existence check and one read over the channel, so ten versions
            // mean about twenty remote calls. A folder without deploy.json is still listed, with a
            // null record.
            versions.Add(new VersionInfo(entry.Name, record, entry.Name == pointer.Current, entry.Name == pointer.Previous));
        }
        return versions;
    }

    /// <summary>
    /// The trailing "\n" ends each event's line, so ReadHistoryAsync can split the file back into
    /// one event per line.
    /// </summary>
    public virtual Task AppendHistoryAsync(CommandContext context, HistoryEvent historyEvent, CancellationToken cancellationToken)
        => context.Channel.AppendTextAsync(
            JsonSerializer.Serialize(historyEvent, LineOptions) + "\n",
            context.Layout.HistoryFile,
            cancellationToken);

    public virtual async Task<IReadOnlyList<HistoryEvent>> ReadHistoryAsync(CommandContext context, int take, CancellationToken cancellationToken)
    {
        var file = context.Layout.HistoryFile;
        if (!await context.Channel.ExistsAsync(file, cancellationToken))
        {
            return Array.Empty<HistoryEvent>();
        }
        var lines = (await context.Channel.ReadTextAsync(file, cancellationToken) ?? string.Empty).Lines();
        // Blank lines are dropped before counting, so take counts events. With 250 events and take
        // 100, events 151 to 250 come back with 250 first. A take of zero or less gives an empty
        // list, and one malformed line makes the whole read throw.
        return lines
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .TakeLast(take)
            .Reverse()
            .Select(l => JsonSerializer.Deserialize<HistoryEvent>(l, LineOptions)!)
            .ToList();
    }
}
