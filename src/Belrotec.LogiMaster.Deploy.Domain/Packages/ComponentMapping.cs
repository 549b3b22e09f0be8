namespace Belrotec.LogiMaster.Deploy.Packages;

/// <summary>包内一个组件到站点组件的映射。</summary>
/// <param name="Component">包内的组件。</param>
/// <param name="ComponentId">匹配到的站点组件；无法匹配时为空。</param>
/// <param name="Score">匹配置信度。</param>
public sealed record ComponentMapping(PackageComponent Component, Guid? ComponentId, int Score);
