using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Shared.AppSettings;

public partial interface IGlobalAppSettingsSnapshot
{
    /// <summary>
    /// The stored screenshot settings; screenshots are off when none are stored.
    /// </summary>
    ScreenshotsSettings GetScreenshotsSettings();

    /// <summary>
    /// The stored tracker deployment settings, or null when none are stored.
    /// </summary>
    DeploymentFileDto? GetDeploymentContent();
}

public partial class GlobalAppSettingsSnapshot
{
    internal const string ScreenshotsSettingsKey = "ScreenshotsSettings";

    public ScreenshotsSettings GetScreenshotsSettings() =>
        Get<ScreenshotsSettings>(ScreenshotsSettingsKey) ?? new ScreenshotsSettings(false, null, null, null, false);

    public DeploymentFileDto? GetDeploymentContent() => Get<DeploymentFileDto>("DeploymentContent");
}
