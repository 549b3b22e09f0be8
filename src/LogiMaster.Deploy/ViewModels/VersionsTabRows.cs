/*
 * Row wrappers for the version and history grids that turn DTO fields into display text. Missing
 * values become empty text or "-", UTC times become local formatted strings, and sizes become MB.
 * VersionRow also carries the component id and kind, which decide whether rollback is offered.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Localization;
using Belrotec.LogiMaster.Deploy.Localization;
using Belrotec.LogiMaster.Deploy.Versions;

namespace Belrotec.LogiMaster.Deploy.ViewModels;

/// <summary>Строка списка версий компонента.</summary>
public sealed class VersionRow(ComponentVersionsDto component, VersionDto dto, ComponentKind kind)
{
    public Guid ComponentId { get; } = component.ComponentId;
    public string Component { get; } = component.Component;
    public VersionDto Dto { get; } = dto;

    public ComponentKind ComponentKind { get; } = kind;

    /// <summary>Кнопка отката выключена для текущей версии и для мигратора БД.</summary>
    public bool CanRollback => !Dto.IsCurrent && ComponentKind != ComponentKind.DbMigrator;

    public string Stamp => Dto.Stamp;
    /// <summary>
    /// A version marked current shows "current" even if it is also flagged previous.
    /// </summary>
    public string Marker => Dto.IsCurrent ? "current" : Dto.IsPrevious ? "previous" : string.Empty;
    public string Status => Dto.Status?.ToString() ?? "-";
    public string Kind => Dto.IsPatch ? "patch" : "full";
    /// <summary>
    /// Shown with one decimal, e.g. 5242880 bytes gives "5.0 MB". An unknown size gives empty text.
    /// </summary>
    public string Size => Dto.SizeBytes is { } bytes ? $"{bytes / 1048576.0:F1} MB" : string.Empty;
    public string FinishedAt => Dto.FinishedAtUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? string.Empty;
    public string DeployedBy => Dto.DeployedBy ?? string.Empty;
    /// <summary>
    /// A failed step takes precedence and shows as "step: error". Only without one does a migration
    /// show "migrated".
    /// </summary>
    public string Note => Dto.FailedStep is { } step ? $"{step}: {Dto.Error}"
        : Dto.MigrationRan ? "migrated" : string.Empty;
}

/// <summary>Строка истории: одно событие.</summary>
public sealed class HistoryRow(HistoryEventDto dto)
{
    public HistoryEventDto Dto { get; } = dto;
    /// <summary>
    /// The timestamp is converted to local time before formatting.
    /// </summary>
    public string Time => Dto.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
    public string Operation => Dto.Operation;
    public string Component => Dto.Component ?? string.Empty;
    public string Stamp => Dto.Stamp ?? string.Empty;
    public string Result => Dto.Result;
    public string Operator => Dto.Operator;
    public string Message => Dto.Message;
}
