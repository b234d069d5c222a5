using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Shared.AppSettings;

public partial class GlobalAppSettingsUpdater
{
    public void SetScreenshotsSettings(ScreenshotsSettings screenshotsSettings) =>
        Set(GlobalAppSettingsSnapshot.ScreenshotsSettingsKey, screenshotsSettings);

    /// <summary>
    /// Turns screenshots on or off and keeps the folder and the day limit.
    /// </summary>
    public void SetScreenshotsEnabled(bool enabled)
    {
        var current = new GlobalAppSettingsSnapshot(Values).GetScreenshotsSettings();
        SetScreenshotsSettings(new ScreenshotsSettings(enabled, current.Dir, null, current.KeepDays, false));
    }
}
