using Oblatix.ManicTime.Server.Licensing;

namespace Oblatix.ManicTime.Server;

public interface ILicenseReader
{
    /// <summary>
    /// The stored licence, or null when none is stored or its key does not check out.
    /// </summary>
    StoredLicense? GetLicense();

    /// <summary>
    /// The number of users that the stored licence allows: its quantity, or 1 when there is no
    /// licence or it has no quantity.
    /// </summary>
    Task<int> GetLicenseMaxUserCountAsync(CancellationToken cancellationToken) =>
        Task.FromResult(GetLicense()?.LicenseReference.Quantity ?? 1);
}
