using Oblatix.ManicTime.Server.Licensing;

namespace Oblatix.ManicTime.Server;

public interface ILicenseReader
{
    /// <summary>
    /// The stored licence, or null when none is stored or its key does not check out.
    /// </summary>
    StoredLicense? GetLicense();
}
