/*
 * License object holding a key, a quantity and a name, where ClientLicenseKey returns the stored
 * name and ClientQuantity the quantity. Dispose does nothing, as only strings and an integer are
 * held.
 */
using System.ComponentModel;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

class ServerLicenseKey : System.ComponentModel.License
{
    public ServerLicenseKey(string licenseKey, int quantity, string licenseName)
    {
        _licenseKey = licenseKey;
        _quantity = quantity;
        _licenseName = licenseName;
    }

    private string _licenseKey;
    private int _quantity;
    private string _licenseName;

    public override string LicenseKey => _licenseKey;

    public string ClientLicenseKey => _licenseName;

    public int ClientQuantity => _quantity;

    public override void Dispose()
    {
        
    }
}
