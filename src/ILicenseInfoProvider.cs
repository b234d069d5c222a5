using Oblatix.ManicTime.Server.Licensing;

public interface ILicenseInfoProvider
{
    /// <summary>
    /// What a license key gives for the name (hardware id) it was issued to, or null when it does
    /// not check out.
    /// </summary>
    LicenseStatus? GetLicenseInfo(string hwid, string licenseKey);
}
