/*
 * Builds a Pipeline from a typed request and a command context; TRequest is contravariant.
 */
namespace Belrotec.LogiMaster.Deploy.Commands;

/// <summary>
/// 构建某个请求类型对应的流水线。
/// </summary>
public interface IPipelineBuilder<in TRequest>
    where TRequest : class
{
    Pipeline Build(TRequest request, CommandContext context);
}
