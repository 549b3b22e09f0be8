/*
 * Empty marker type that names the Deploy localization resource.
 */
using Volo.Abp.Localization;

namespace Belrotec.LogiMaster.Deploy.Localization;

[LocalizationResourceName("Deploy")]
public class DeployResource;
