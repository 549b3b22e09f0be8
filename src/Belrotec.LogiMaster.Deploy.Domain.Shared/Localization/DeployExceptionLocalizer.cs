/*
 * Turns an exception into display text in three tiers. An exception that localizes itself does so.
 * One with an error code is looked up in the resource mapped to the code's prefix, with {key}
 * placeholders filled from Exception.Data. Otherwise, including when the code lookup fails,
 * Message is returned.
 */
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using System;
using System.Collections;
using Volo.Abp.DependencyInjection;
using Volo.Abp.ExceptionHandling;
using Volo.Abp.Localization;
using Volo.Abp.Localization.ExceptionHandling;

namespace Belrotec.LogiMaster.Deploy.Localization;

public class DeployExceptionLocalizer : ITransientDependency
{
    private readonly IStringLocalizerFactory _localizerFactory;
    private readonly IServiceProvider _serviceProvider;
    private readonly AbpExceptionLocalizationOptions _options;

    public DeployExceptionLocalizer(
        IStringLocalizerFactory localizerFactory,
        IServiceProvider serviceProvider,
        IOptions<AbpExceptionLocalizationOptions> options)
    {
        _localizerFactory = localizerFactory;
        _serviceProvider = serviceProvider;
        _options = options.Value;
    }

    public virtual string Localize(Exception exception)
    {
        if (exception is ILocalizeErrorMessage localizeErrorMessage)
        {
            return localizeErrorMessage.LocalizeMessage(new LocalizationContext(_serviceProvider));
        }

        if (exception is IHasErrorCode { Code: not null } hasErrorCode &&
            TryLocalizeByCode(hasErrorCode.Code, exception.Data, out var message))
        {
            return message;
        }

        return exception.Message;
    }

    protected virtual bool TryLocalizeByCode(string code, IDictionary data, out string message)
    {
        message = string.Empty;

        var separatorIndex = code.IndexOf(':');
        // Covers both a missing colon (-1) and a leading colon (0). For "Deploy:Project:0001" the
        // index is 6 and the namespace is "Deploy".
        if (separatorIndex <= 0)
        {
            return false;
        }

        var ns = code[..separatorIndex];
        if (!_options.ErrorCodeNamespaceMappings.TryGetValue(ns, out var resourceType))
        {
            return false;
        }

        // The full code, not just its suffix, is the resource key.
        var localized = _localizerFactory.Create(resourceType)[code];
        if (localized.ResourceNotFound)
        {
            return false;
        }

        message = ReplaceData(localized.Value, data);
        return true;
    }

    protected virtual string ReplaceData(string template, IDictionary data)
    {
        var result = template;
        foreach (var key in data.Keys)
        {
            var placeholder = "{" + key + "}";
            // Plain text replacement, so with Data["Name"] = "x" the text "{Name}" becomes "x".
            // Null values become empty, and placeholders with no Data entry stay as written.
            result = result.Replace(placeholder, data[key]?.ToString() ?? string.Empty);
        }

        return result;
    }
}
