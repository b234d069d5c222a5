/*
 * Request body for storing a license: its type, name and key.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

public class LicensePostViewModel
{
    public string? LicenseType { get; set; }
    public string? LicenseName { get; set; }
    public string? LicenseKey { get; set; }
}
