/*
 * Boots the domain-shared module on its own and asks its DeployExceptionLocalizer to turn business
 * exceptions into text. A known code is rendered as the resource's zh-Hans message with the Host
 * and Reason data filled in; an unknown code falls back to the exception's own message.
 */
using System.Globalization;
using Belrotec.LogiMaster.Deploy.Localization;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;

namespace Belrotec.LogiMaster.Deploy.Tests;

/// <summary>Error codes become the resource's zh-Hans texts through the domain-shared module graph.</summary>
public class DeployExceptionLocalizerTests
{
    [Fact]
    public async Task Localizes_known_codes_with_their_data_and_falls_back_to_the_message()
    {
        // Set before the application is created, so the module graph sees it while it starts.
        Environment.SetEnvironmentVariable("Abp__Telemetry__IsEnabled", "false");
        // The UI culture is English, yet the expected text is Chinese, so the localizer must
        // render zh-Hans whatever the current culture is.
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        using var application = await AbpApplicationFactory.CreateAsync<LogiMasterDeployDomainSharedModule>();
        await application.InitializeAsync();
        var localizer = application.ServiceProvider.GetRequiredService<DeployExceptionLocalizer>();

        var known = new BusinessException(DeployErrorCodes.Channel.ConnectFailed, "raw")
            .WithData("Host", "build-host").WithData("Reason", "refused");
        Assert.Equal("无法连接到 build-host：refused", localizer.Localize(known));

        var unknown = new BusinessException("Deploy:Nothing:0001", "raw message");
        Assert.Equal("raw message", localizer.Localize(unknown));
    }
}
