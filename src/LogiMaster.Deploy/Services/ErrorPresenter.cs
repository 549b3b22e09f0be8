/*
 * Logs an exception and turns it into localized text through DeployExceptionLocalizer, either
 * returned as a string for inline display or shown in an error message box that is owned by the
 * main window once that window is loaded.
 */
using System.Windows;
using Microsoft.Extensions.Logging;
using Belrotec.LogiMaster.Deploy.Localization;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Services;

/// <summary>
/// Turns any exception into one coherent, localized, user-facing message.
/// </summary>
public class ErrorPresenter : ITransientDependency
{
    private readonly DeployExceptionLocalizer _exceptionLocalizer;
    private readonly Loc _loc;
    private readonly ILogger<ErrorPresenter> _logger;

    public ErrorPresenter(DeployExceptionLocalizer exceptionLocalizer, Loc loc, ILogger<ErrorPresenter> logger)
    {
        _exceptionLocalizer = exceptionLocalizer;
        _loc = loc;
        _logger = logger;
    }

    /// <summary>Localized description without any dialog (safe off the UI thread).</summary>
    public virtual string Describe(Exception exception)
    {
        _logger.LogWarning(exception, "Describing error inline");
        // An AggregateException is reduced to its base exception so the text describes the
        // underlying cause; Show passes the exception to the localizer as it is.
        return _exceptionLocalizer.Localize(exception is AggregateException aggregate
            ? aggregate.GetBaseException()
            : exception);
    }

    public virtual void Show(Exception exception)
    {
        // Logging comes before localizing, so the full exception is already in the log even if the
        // localizer or the message box throws.
        _logger.LogError(exception, "Presenting error to user");
        var text = _exceptionLocalizer.Localize(exception);
        var owner = Application.Current?.MainWindow;
        var title = _loc["Common.Error"];
        if (owner is { IsLoaded: true })
            MessageBox.Show(owner, text, title, MessageBoxButton.OK, MessageBoxImage.Error);
        else
            MessageBox.Show(text, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
