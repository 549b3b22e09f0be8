/*
 * Runs a fixed list of deploy commands in order against one shared CommandContext and stops at the
 * first exception. On failure it calls the optional OnFailure callback, then compensates the
 * completed compensable steps in reverse order. The Finally steps run afterward whether or not
 * anything failed. Every stage reports through the same IProgress, and the outcome comes back as
 * an in-memory PipelineResult with per-step timings and the unwrapped error.
 */
using Belrotec.LogiMaster.Deploy.Channels;

namespace Belrotec.LogiMaster.Deploy.Commands;

/// <summary>
/// There is one entry per step that actually ran. Error is the unwrapped cause and is null on
/// success.
/// </summary>
public sealed record StepResult(string Name, bool IsSuccess, TimeSpan Elapsed, Exception? Error);

/// <summary>
/// 携带真实步骤名的异常包装：<see cref="Pipeline"/> 捕获后取出 <see cref="StepName"/> 与内部异常。
/// </summary>
public sealed class DeployStepException(string stepName, Exception inner) : Exception(inner.Message, inner)
{
    public string StepName { get; } = stepName;
}

/// <summary>
/// Steps lists only the steps that ran, so after a failure it ends with the failed step and later
/// steps are absent.
/// </summary>
public sealed record PipelineResult(
    bool IsSuccess,
    Exception? Error,
    string? FailedStep,
    TimeSpan Elapsed,
    IReadOnlyList<StepResult> Steps)
{
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// 流水线引擎（死磁盘失败模型 + 补偿）：按序执行步骤；某步失败则停机，
/// 由调用方提供的补偿回调恢复远端指针；无论成功失败，<see cref="Finally"/> 中的清理步骤始终执行。
/// 本类只在内存中保存结果，不读写任何部署状态文件。
/// </summary>
public sealed class Pipeline
{
    /// <summary>
    /// A null finallySteps becomes an empty array and a null formatMessage falls back to the
    /// exception's own message, so RunAsync uses both without null checks.
    /// </summary>
    public Pipeline(
        string name,
        IReadOnlyList<IDeployCommand> steps,
        IReadOnlyList<IDeployCommand>? finallySteps = null,
        Func<CommandContext, Exception, string, Task>? onFailure = null,
        Func<Exception, string>? formatMessage = null)
    {
        Name = name;
        Steps = steps;
        Finally = finallySteps ?? Array.Empty<IDeployCommand>();
        OnFailure = onFailure;
        FormatMessage = formatMessage ?? (ex => ex.Message);
    }

    /// <summary>错误消息格式化：注入 UI 层的"简述 + 建议"解读，核心库不直接依赖 UI。</summary>
    public Func<Exception, string> FormatMessage { get; }

    public string Name { get; }
    public IReadOnlyList<IDeployCommand> Steps { get; }
    public IReadOnlyList<IDeployCommand> Finally { get; }
    public Func<CommandContext, Exception, string, Task>? OnFailure { get; }

    public async Task<PipelineResult> RunAsync(
        CommandContext context,
        IProgress<CommandOutput> progress,
        CancellationToken cancellationToken)
    {
        var total = System.Diagnostics.Stopwatch.StartNew();
        var results = new List<StepResult>();
        // Only steps that finished without throwing are added here, so the failing step is never
        // compensated.
        var completed = new List<IDeployCommand>();
        Exception? error = null;
        string? failedStep = null;

        progress.Report(CommandOutput.Info("==> " + Name, null));
        foreach (var step in Steps)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            progress.Report(CommandOutput.Info("--> " + step.Name, step.Name));
            try
            {
                // Any exception, including an OperationCanceledException from the token, is caught
                // below and treated as a step failure.
                await step.ExecuteAsync(context, progress, cancellationToken);
                results.Add(new StepResult(step.Name, true, sw.Elapsed, null));
                completed.Add(step);
                progress.Report(CommandOutput.Info($"<-- {step.Name} ({sw.Elapsed.TotalSeconds:F1}s)", step.Name));
            }
            catch (Exception ex)
            {
                // 已包装的异常保留真实的 StepName（不统一贴同一个标题）
                var innerName = ex is DeployStepException dse ? dse.StepName : step.Name;
                // A DeployStepException is unwrapped so the recorded error and the reported
                // message use its inner exception, which its constructor requires.
                var cause = ex is DeployStepException wrapped ? wrapped.InnerException! : ex;
                results.Add(new StepResult(innerName, false, sw.Elapsed, cause));
                error = cause;
                failedStep = innerName;
                // 失败时报告已识别的典型错误简述 + 建议（可重试等），而非一句短句
                progress.Report(CommandOutput.Error($"xx {innerName} 失败：" + FormatMessage(cause), innerName));
                break;
            }
        }

        if (error is not null)
        {
            try
            {
                if (OnFailure is not null)
                {
                    // failedStep is assigned together with error, so it is non-null here. An
                    // exception from the callback is only reported as a warning, so compensation
                    // and Finally still run.
                    await OnFailure(context, error, failedStep!);
                }
            }
            catch (Exception cleanupError)
            {
                progress.Report(CommandOutput.Warning("OnFailure 处理失败：" + cleanupError.Message, null));
            }

            // 反向清理已执行的补偿步骤
            foreach (var step in completed.AsEnumerable().Reverse().Where(s => s.IsCompensable))
            {
                try
                {
                    progress.Report(CommandOutput.Info("~~ 清理 " + step.Name, step.Name));
                    // CancellationToken.None lets a cancelled run still undo its completed steps.
                    // Each compensation failure is reported and the loop moves on.
                    await step.CompensateAsync(context, progress, CancellationToken.None);
                }
                catch (Exception cleanupError)
                {
                    progress.Report(CommandOutput.Warning("清理 " + step.Name + " 失败：" + cleanupError.Message, step.Name));
                }
            }
        }

        foreach (var step in Finally)
        {
            try
            {
                // Finally steps also ignore the caller's token and swallow their own errors, so
                // none of them can change the pipeline's result.
                await step.ExecuteAsync(context, progress, CancellationToken.None);
            }
            catch (Exception cleanupError)
            {
                progress.Report(CommandOutput.Warning("收尾 " + step.Name + " 失败：" + cleanupError.Message, step.Name));
            }
        }

        // 错误消息（简述来源）：典型错误给"简述 + 建议"，其它异常由 FormatMessage 默认取原消息
        var result = new PipelineResult(error is null, error, failedStep, total.Elapsed, results)
        {
            ErrorMessage = error is null ? null : FormatMessage(error),
        };
        // The summary reuses the total stopwatch, so the reported time includes compensation and
        // Finally steps.
        progress.Report(result.IsSuccess
            ? CommandOutput.Info($"<== {Name} 完成 ({total.Elapsed.TotalSeconds:F1}s)", null)
            : CommandOutput.Error($"<== {Name} 失败于 {failedStep} ({total.Elapsed.TotalSeconds:F1}s)", null));
        return result;
    }
}
