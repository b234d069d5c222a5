namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

public enum LicenseType
{
    Trial,
    License,
}

/// <summary>
/// A licence as it is entered: a trial, or a licence name with its key.
/// </summary>
public record ApplicationLicense(LicenseType LicenseType, string? LicenseName, string? LicenseKey)
{
    public static ApplicationLicense Trial { get; } = new(LicenseType.Trial, null, null);

    public static ApplicationLicense CreateLicense(string? licenseName, string? licenseKey) =>
        new(LicenseType.License, licenseName, licenseKey);
}
