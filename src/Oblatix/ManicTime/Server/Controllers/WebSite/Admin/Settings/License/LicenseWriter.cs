using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

/// <summary>
/// Stores the licence in the global settings with the day it was stored.
/// </summary>
public class LicenseWriter
{
    internal const string LicenseSettingsKey = "License";
    internal const string LicenseAddedSettingsKey = "LICENSE_ADDED";

    private readonly GlobalAppSettings _globalAppSettings;

    public LicenseWriter(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    public async Task StoreLicenseAsync(ApplicationLicense license, CancellationToken cancellationToken)
    {
        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        updater.Set(LicenseSettingsKey, license);
        updater.Set(LicenseAddedSettingsKey, DateOnly.FromDateTime(DateTime.Now));
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
