/*
 * Immutable outcome of a license key check. A null ErrorMessage means no error was found, and each
 * shared instance carries a fixed error code with no date or quantity. Null, with every field
 * null, is what the check endpoint returns when the caller lacks settings rights.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

public class LicenseCheckResult
{
    public LicenseCheckResult(string? errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
    {
        ErrorMessage = errorMessage;
        FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
        Quantity = quantity;
    }

    public static LicenseCheckResult Null = new LicenseCheckResult(errorMessage: null, freeUpgradeExpirationDate: null, quantity: null);
    public static LicenseCheckResult InvalidLicenseKey = new LicenseCheckResult(errorMessage: "Invalid", freeUpgradeExpirationDate: null, quantity: null);
    public static LicenseCheckResult Expired = new LicenseCheckResult(errorMessage: "Expired", freeUpgradeExpirationDate: null, quantity: null);
    public static LicenseCheckResult SHA1NotSupported = new LicenseCheckResult(errorMessage: "SHA1NotSupported", freeUpgradeExpirationDate: null, quantity: null);

    public string? ErrorMessage { get; }
    public DateTime? FreeUpgradeExpirationDate { get; }
    public int? Quantity { get; }
}
