using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

namespace Oblatix.ManicTime.Server.Licensing;

/// <summary>
/// The licence that the server stores, with what its key check gave.
/// </summary>
public record StoredLicense(ApplicationLicense LicenseKey, LicenseStatus LicenseReference);

/// <summary>
/// What a licence key check gives.
/// </summary>
public record LicenseStatus(bool IsExpired, DateOnly? FreeUpgradeExpirationDate, int? Quantity, string? LicenseKeyHash);
