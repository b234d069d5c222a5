using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

/// <summary>
/// Reads the stored licence back with what its key check gives.
/// </summary>
public class LicenseReader : ILicenseReader
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILicenseInfoProvider _licenseInfoProvider;

    public LicenseReader(GlobalAppSettings globalAppSettings, ILicenseInfoProvider licenseInfoProvider)
    {
        _globalAppSettings = globalAppSettings;
        _licenseInfoProvider = licenseInfoProvider;
    }

    public StoredLicense? GetLicense()
    {
        var license = _globalAppSettings.GetSnapshot().Get<ApplicationLicense>(LicenseWriter.LicenseSettingsKey);
        if (license == null)
            return null;

        if (license.LicenseType == LicenseType.Trial)
            return new StoredLicense(license, new LicenseStatus(false, null, null, null));

        var status = _licenseInfoProvider.GetLicenseInfo(license.LicenseName, license.LicenseKey);
        return status == null ? null : new StoredLicense(license, status);
    }
}
