using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.AppSettings;

public static class SettingsScopesFactory
{
    public static SettingsScope[] Create(int userId) => [new SettingsScope("User", userId.ToString())];
}
