using System;

namespace Belrotec.LogiMaster.Deploy.Pipelines;

/// <summary>
/// 一个紧凑的目录映射介质（目录相对路径 → 组件 Id），供
/// <see cref="DeployPlanBuilder"/> 的 `Mappings` 参数直接引用，避免
/// 领域层依赖 Application.Contracts 的 `DeployMapping`。
/// </summary>
/// <param name="RelativeDir">目录的相对路径</param>
/// <param name="ComponentId">要映射的组件定义 Id</param>
public sealed record DeployMappingInput(string RelativeDir, Guid ComponentId);
