using System.ComponentModel;
using System.Text;

internal partial class EncryptedLicenseProvider
{
    /// <summary>
    /// The characters of serial numbers, for KeyDecoder.
    /// </summary>
    internal const string SerialCharacters = AllowableCharacters;

    /// <summary>
    /// The raw bytes of a request key written as a serial string.
    /// </summary>
    private static byte[] DeserializeKey(string key, int length)
    {
        return LicenseHelper.FromSerialString(key, default)[..length];
    }

    /// <summary>
    /// The serial number for a hardware id: the request key mixed with the id, encrypted.
    /// </summary>
    private string EncryptRawKey(LicenseRequest validator, byte[] rawKey, byte[] rawHwid, int serialLength)
    {
        byte[] data = new byte[LicenseHelper.DesDataLength(serialLength)];
        Array.Copy(rawKey, data, Math.Min(rawKey.Length, data.Length));
        for (int i = 0; i < rawHwid.Length; i++)
        {
            data[i % data.Length] ^= rawHwid[i];
        }

        return this.EncryptWithDes(data, validator.Options);
    }

    /// <summary>
    /// The license of a key, or null when it does not decrypt and allowExceptions is false;
    /// licenseData gets the decrypted data.
    /// </summary>
    public virtual LicenseInfo GetLicense(string licenseKey, LicenseUsageMode usageMode, bool allowExceptions, ref string licenseData)
    {
        try
        {
            byte[] data = this.DecryptLicenseData(licenseKey, _licenceData?.Options ?? default);
            licenseData = Encoding.UTF8.GetString(data);
            return new LicenseInfo(licenseKey, licenseData);
        }
        catch when (!allowExceptions)
        {
            return null;
        }
    }

    protected virtual LicenseInfo GetLicense(string licenseKey, System.ComponentModel.LicenseContext context, Type type)
    {
        string licenseData = null;
        return this.GetLicense(licenseKey, context.UsageMode, false, ref licenseData);
    }
}
