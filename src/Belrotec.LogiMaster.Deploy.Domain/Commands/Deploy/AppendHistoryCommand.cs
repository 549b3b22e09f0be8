/*
 * Appends one history event through the remote version store. The factory builds the event from
 * the context at execution time, not at construction, so it sees whatever earlier steps stored.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Versions;

namespace Belrotec.LogiMaster.Deploy.Commands.Deploy;

/// <summary>把一条历史事件记入 <c>history.json</c>。</summary>
public class AppendHistoryCommand : DeployCommandBase
{
    private readonly IRemoteVersionStore _versions;
    private readonly string _operation;
    private readonly Func<CommandContext, HistoryEvent> _factory;

    public AppendHistoryCommand(
        IRemoteVersionStore versions,
        string operation,
        Func<CommandContext, HistoryEvent> factory)
    {
        _versions = versions;
        _operation = operation;
        _factory = factory;
    }

    public override string Name => "History:" + _operation;

    public override async Task ExecuteAsync(
        CommandContext context,
        IProgress<CommandOutput> progress,
        CancellationToken cancellationToken)
    {
        var evt = _factory(context);
        // These assignments overwrite whatever the factory put in the two fields, so every event
        // carries this step's operation and the context's operator.
        evt.Operation = _operation;
        evt.Operator = context.Operator;
        await _versions.AppendHistoryAsync(context, evt, cancellationToken);
    }
}
