/*
 * Response for the stored license, where a trial fills only type and quantity and a full license
 * fills every field.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

public class LicenseViewModel
{
    public string? LicenseType { get; set; }
    public string? LicenseName { get; set; }
    public string? LicenseKey { get; set; }
    public DateTime? FreeUpgradeExpirationDate { get; set; }
    public int? Quantity { get; set; }
    public string? LicenseKeyHash { get; set; }
}
