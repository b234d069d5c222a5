using System.ComponentModel;

/// <summary>
/// A license key that checked out, with the data it decrypted to.
/// </summary>
internal class LicenseInfo : License
{
    public LicenseInfo(string licenseKey, string data)
    {
        LicenseKey = licenseKey;
        Data = data;
    }

    public override string LicenseKey { get; }

    public string Data { get; }

    /// <summary>
    /// Holds nothing to release.
    /// </summary>
    public override void Dispose()
    {
    }
}
