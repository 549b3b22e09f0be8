/*
 * Builds and runs the database backup sequence. For each database prerequisite on the server, four
 * commands run in order: resolve the connection, confirm the dump tool, dump to the backups
 * directory, and verify the file. The commands pass data only through the shared CommandContext,
 * using the keys in BackupKeys. The resolved connection is stored under a per-kind key that the
 * dump step requires, and the dump stores its output path under a per-kind file key that
 * verification requires. The file list and the running byte total build up across kinds, and
 * running a later step without its earlier one fails at Require.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Backups;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Parsing;
using Belrotec.LogiMaster.Deploy.Platforms;
using Belrotec.LogiMaster.Deploy.Projects;

namespace Belrotec.LogiMaster.Deploy.Commands.Backup;

/// <summary>
/// Context keys shared by the backup commands. Per-kind keys append the DatabaseKind's string form,
/// so the connections and files of different kinds never collide, while Files, LocalFiles and
/// SizeBytes are shared by all kinds in one run.
/// </summary>
public static class BackupKeys
{
    /// <summary>
    /// Remote backup paths, one appended per successful dump.
    /// </summary>
    public const string Files = "Backup:Files";
    /// <summary>
    /// Read only through BackupSteps.LocalFiles, which returns a new empty list when the key is
    /// absent.
    /// </summary>
    public const string LocalFiles = "Backup:LocalFiles";
    /// <summary>
    /// Running total of verified backup sizes in bytes, stored as a long and summed across kinds by
    /// VerifyBackupFileCommand.
    /// </summary>
    public const string SizeBytes = "Backup:SizeBytes";

    public static string Connection(DatabaseKind kind) => "Backup:Connection:" + kind;

    public static string File(DatabaseKind kind) => "Backup:File:" + kind;
}

public static class BackupSteps
{
    /// <summary>按服务器配置的数据库前置组件展开数据库备份步骤。</summary>
    public static IReadOnlyList<IDeployCommand> For(
        CommandContext context,
        IDatabaseBackupStrategyResolver strategies)
    {
        var steps = new List<IDeployCommand>();
        // Each database prerequisite adds exactly four steps in a fixed order, and that order
        // matters because each step reads what the one before it put into the context.
        foreach (var prerequisite in context.Server.DatabasePrerequisites)
        {
            // Redis has an endpoint but no DatabaseKind, so it is skipped: there is nothing to dump.
            if (DatabaseKinds.FromPrerequisite(prerequisite.Kind) is not { } kind)
            {
                continue;
            }

            steps.Add(new ResolveDatabaseConnectionCommand(kind));
            steps.Add(new EnsureBackupToolCommand(strategies, kind));
            steps.Add(new BackupDatabaseCommand(strategies, kind));
            steps.Add(new VerifyBackupFileCommand(kind));
        }

        // Throwing here means the backup never silently succeeds with nothing to back up. For
        // example, a server with only Redis configured yields zero steps and fails.
        if (steps.Count == 0)
        {
            throw new BackupNoDatabaseConfiguredException();
        }

        return steps;
    }

    /// <summary>
    /// Falls back to a new empty list when no dump has been recorded yet. BackupDatabaseCommand
    /// adds to the result and sets it back under the same key.
    /// </summary>
    public static List<string> Files(CommandContext context) =>
        context.Get<List<string>>(BackupKeys.Files) ?? new();

    public static List<string> LocalFiles(CommandContext context) =>
        context.Get<List<string>>(BackupKeys.LocalFiles) ?? new();
}

/// <summary>
/// 从组件的 <c>appsettings.json</c> 里读出数据库连接串、拆成备份工具认得的参数。
/// 对应原项目 <c>GetDatabaseConnInfo</c>——那处从 UAT 的 ACI 变量里读，
/// 这里读的是各台机器自己的配置。
/// </summary>
public class ResolveDatabaseConnectionCommand : DeployCommandBase
{
    private readonly DatabaseKind _kind;

    public ResolveDatabaseConnectionCommand(DatabaseKind kind) => _kind = kind;

    /// <summary>
    /// The kind in the name keeps the per-kind steps of one run distinguishable.
    /// </summary>
    public override string Name => "ResolveDbConnection:" + _kind;

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // 操作者已经选定了这台数据库：它的连接串直接来自前置条件栏里填的地址/账号/密码。
        // 不再落到 appsettings 去"猜"，否则二者可能指向两个不同的库，
        // 备份也会静默地备错对象——而那比报错更难发现。
        var configured = context.Server.GetPrerequisite(DatabaseKinds.ToPrerequisite(_kind));
        // A filled-in database name is what selects the values entered on the server. With it
        // blank, the code falls through to scanning configuration files.
        if (!string.IsNullOrWhiteSpace(configured.Database))
        {
            // User falls back to an empty string, while Password is taken as entered and may be
            // null.
            var fromUi = new DatabaseConnection
            {
                Host = configured.Host,
                Port = configured.Port!.Value,
                Database = configured.Database!,
                User = configured.User ?? "",
                Password = configured.Password,
            };
            context.Set(BackupKeys.Connection(_kind), fromUi);
            progress.Report(CommandOutput.Info(
                $"使用服务器前置组件里填写的连接：{fromUi.User}@{fromUi.Host}:{fromUi.Port}/{fromUi.Database}", Name));
            return;
        }

        // Components are tried in project order, and within each one three candidate files are
        // tried in priority order. The first file that yields a connection string of this kind
        // with a database name wins, and no later file is read.
        foreach (var definition in context.Project.OrderedComponents)
        {
            // 优先读共享目录里那份：它存活于切换之间，正是真正生效的配置。
            var candidates = new[]
            {
                context.Platform.Join(context.Layout.SharedComponentDir(definition.Name), "appsettings.Production.json"),
                context.Platform.Join(context.Layout.CurrentDir(definition.Name), "appsettings.Production.json"),
                context.Platform.Join(context.Layout.CurrentDir(definition.Name), "appsettings.json"),
            };

            foreach (var file in candidates)
            {
                if (!await context.Channel.ExistsAsync(file, cancellationToken))
                {
                    continue;
                }

                var json = await context.Channel.ReadTextAsync(file, cancellationToken);
                // Only the first value the parser recognises as this kind is considered. If that
                // one has no database name, the whole file is skipped, even when a later entry in
                // it would match.
                var cs = ExtractConnectionStrings(json)
                    .FirstOrDefault(s => ConnectionStringParser.LooksLike(s, _kind));
                if (string.IsNullOrWhiteSpace(cs))
                {
                    continue;
                }

                var connection = ConnectionStringParser.Parse(cs, _kind);
                if (string.IsNullOrWhiteSpace(connection.Database))
                {
                    continue;
                }

                // 配置文件里没写口令时（dotnet user-secrets 的常见做法）退到已保存的凭据。
                if (string.IsNullOrEmpty(connection.Password) && !string.IsNullOrEmpty(configured.Password))
                {
                    connection.Password = configured.Password;
                }

                context.Set(BackupKeys.Connection(_kind), connection);
                progress.Report(CommandOutput.Info(
                    $"从 {file} 解析连接：{connection.User}@{connection.Host}:{connection.Port}/{connection.Database}", Name));
                return;
            }
        }

        // Reached only when no database name was entered and no candidate file of any component
        // produced a usable connection.
        throw new BackupConnectionUnresolvedException();
    }

    /// <summary>
    /// 只取 <c>ConnectionStrings</c> 这一节：很多服务的 appsettings 里还有
    /// Redis、消息队列等带 "Database" 字样的非数据库配置项，
    /// 扫全文会把它们误判成数据库，把真正的连接冲掉。
    /// </summary>
    public static IReadOnlyList<string> ExtractConnectionStrings(string json)
    {
        var result = new List<string>();
        try
        {
            // Comments and trailing commas are accepted, so configuration files that use them
            // still yield their connection strings instead of failing to parse.
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
            // A missing section, or one that is not an object, yields an empty list. Non-string
            // and empty values are dropped, so a section with A = "x", B = "" and C = 1 returns
            // only "x".
            if (doc.RootElement.TryGetProperty("ConnectionStrings", out var section)
                && section.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in section.EnumerateObject())
                {
                    if (prop.Value.ValueKind == JsonValueKind.String)
                    {
                        var value = prop.Value.GetString();
                        if (!string.IsNullOrEmpty(value))
                        {
                            result.Add(value);
                        }
                    }
                }
            }
        }
        catch
        {
            // 解析失败按"没有"处理，让调用方继续往下找别的文件，而不是中断备份。
        }

        // Values keep their order in the file, which decides which match the caller's
        // FirstOrDefault picks.
        return result;
    }
}

/// <summary>
/// Fails the backup before any dump is attempted when the dump tool for this kind is not available
/// on the target.
/// </summary>
public class EnsureBackupToolCommand : DeployCommandBase
{
    private readonly IDatabaseBackupStrategyResolver _strategies;
    private readonly DatabaseKind _kind;

    public EnsureBackupToolCommand(IDatabaseBackupStrategyResolver strategies, DatabaseKind kind)
    {
        _strategies = strategies;
        _kind = kind;
    }

    public override string Name => "EnsureBackupTool:" + _kind;

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // The strategy is chosen by both database kind and OS family, so the check script differs
        // per platform.
        var strategy = _strategies.Get(_kind, context.Platform.Family);
        var result = await RunScriptAsync(
            context, strategy.ToolCheckScript(context),
            progress, cancellationToken, null, false, false);

        // Either a failed run or the marker MISSING anywhere in stdout counts as the tool being
        // absent.
        if (!result.IsSuccess || result.Stdout.Contains("MISSING"))
        {
            throw new BackupToolNotFoundException(DatabaseKinds.DumpTool(_kind));
        }

        // On success the last non-blank output line is reported as the tool's location. For
        // example, stdout "checking\n/opt/tool/dump\n" reports /opt/tool/dump, and output with no
        // non-blank line reports nothing.
        var path = result.Stdout.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0);
        if (path is not null)
        {
            progress.Report(CommandOutput.Info("备份工具：" + path, Name));
        }
    }
}

/// <summary>
/// 把整库备份落到服务端的 <c>backups/</c> 目录。
/// 备份若存在执行器自己的目录里，就与服务同命：机器一坏，备份跟着没了。
/// </summary>
public class BackupDatabaseCommand : DeployCommandBase
{
    private readonly IDatabaseBackupStrategyResolver _strategies;
    private readonly DatabaseKind _kind;

    public BackupDatabaseCommand(IDatabaseBackupStrategyResolver strategies, DatabaseKind kind)
    {
        _strategies = strategies;
        _kind = kind;
    }

    public override string Name => "BackupDatabase:" + _kind;

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // Require fails unless ResolveDatabaseConnectionCommand for the same kind has already run.
        var connection = context.Require<DatabaseConnection>(BackupKeys.Connection(_kind));
        var strategy = _strategies.Get(_kind, context.Platform.Family);

        // The name is the database, a local-time stamp to the second, and the strategy's
        // extension, as in shop-yyyyMMdd-HHmmss plus the extension. Two dumps of one database
        // within the same second would get the same path.
        var stamp = System.DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var fileName = connection.Database + "-" + stamp + strategy.FileExtension;
        var output = context.Platform.Join(context.Layout.BackupsDir, fileName);

        // 备份目录可能还不存在，先建好。
        await RunScriptAsync(context,
            context.Platform.MkdirScript(context.Layout.BackupsDir),
            progress, cancellationToken, null, true, true);

        // Dumps are given a two-hour timeout.
        var result = await RunScriptAsync(context, strategy.BackupScript(context, connection, output),
            progress, cancellationToken, System.TimeSpan.FromHours(2), true, false);

        if (!result.IsSuccess)
        {
            // The trimmed stderr is used when present, otherwise the exit code, e.g. "exit 2".
            throw new BackupDumpFailedException(
                result.Stderr.Trim().Length > 0 ? result.Stderr.Trim() : "exit " + result.ExitCode);
        }

        // Both keys are set only after a successful dump. The per-kind key feeds
        // VerifyBackupFileCommand, and the shared list collects every kind's dump in this run.
        context.Set(BackupKeys.File(_kind), output);
        var files = BackupSteps.Files(context);
        files.Add(output);
        context.Set(BackupKeys.Files, files);

        progress.Report(CommandOutput.Info("备份完成：" + output, Name));
    }
}

/// <summary>
/// 备份必须<b>真实产出</b>文件：一份不确定是否存在的备份，比完全没有更糟
/// （操作者会误以为有兜底）。
/// </summary>
public class VerifyBackupFileCommand : DeployCommandBase
{
    private readonly DatabaseKind _kind;

    public VerifyBackupFileCommand(DatabaseKind kind) => _kind = kind;

    public override string Name => "VerifyBackupFile:" + _kind;

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // Require fails unless the dump step for this kind stored a path.
        var file = context.Require<string>(BackupKeys.File(_kind));
        var entries = await context.Channel.ListAsync(context.Layout.BackupsDir, cancellationToken);
        // The listing is matched on full path or bare file name, both ignoring case, so the check
        // works whether the listing reports absolute paths or names only.
        var entry = entries.FirstOrDefault(e => e.FullPath.Equals(file, System.StringComparison.OrdinalIgnoreCase)
            || e.Name.Equals(Path.GetFileName(file), System.StringComparison.OrdinalIgnoreCase));

        // A missing or zero-byte entry means the dump produced no data. The path is deleted
        // non-recursively, so no empty file is left to be taken for a backup, and then the step
        // fails.
        if (entry is null || entry.Size <= 0)
        {
            await context.Channel.DeleteAsync(file, recursive: false, cancellationToken);
            throw new BackupDumpFailedException("备份文件为空");
        }

        // The total starts at 0 when the key is absent or not a long, so dumps of 1,000 and 2,500
        // bytes leave 3,500.
        var size = context.Items.TryGetValue(BackupKeys.SizeBytes, out var value) && value is long l ? l : 0;
        context.Set(BackupKeys.SizeBytes, size + entry.Size);
        // Reported in MiB with one decimal, e.g. 5,242,880 bytes prints 5.0 MB.
        progress.Report(CommandOutput.Info($"备份文件 {entry.Size / 1024.0 / 1024:F1} MB", Name));
    }
}
