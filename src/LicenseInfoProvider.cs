/*
 * Checks a license key against a hardware id and turns it into a license status. GetLicenseInfo
 * activates the key through the shared EncryptedLicenseProvider, which replaces that provider's
 * static current request, then splits the decoded data with LicenseKeyParts and compares its
 * signature with the hashed hardware id.
 */
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseInfoProvider : ILicenseInfoProvider
{
    #region variables

    private readonly EncryptedLicenseProvider _manager;
    private readonly GlobalAppSettings _globalAppSettings;

    #endregion

    private readonly string LicenseFileName = "license.transfertable_standard.h3g8sWi5m2YWGlsQC2sEA0L6kVtrBzj7.key";

    public LicenseInfoProvider(EncryptedLicenseProvider newManager, GlobalAppSettings globalAppSettings)
    {
        _manager = newManager;
        _globalAppSettings = globalAppSettings;
    }

    #region transferTable

    public LicenseStatus? GetLicenseInfo(string hwid, string licenseKey)
    {
        // The configured LICENSE_ADDED date is the cutoff: an expiry before it sets the first
        // status flag.
        DateOnly licenseAddedSinceAssembler = _globalAppSettings.GetSnapshot().Get<DateOnly>("LICENSE_ADDED");

        // The license file name is passed as the product id; null means the key did not parse.
        LicenseInfo? license = _manager.ActivateLicense(LicenseFileName, licenseKey);

        if (license is null)
        {
            return null;
        }

        LicenseKeyParts transferTable = new LicenseKeyParts(license.Data);

        // Left-padding with '0' lines a short hash up with the three-character signature, so "7"
        // becomes "007".
        bool hashMatches = transferTable.Signature == LicenseHelper.HashHardwareId(hwid).PadLeft(3, '0');

        if (!hashMatches)
        {
            return null;
        }

        int? numberOfSeats = transferTable.LicensedCount;

        DateOnly expirationDate = transferTable.ExpiryDate;


        return new LicenseStatus(expirationDate < licenseAddedSinceAssembler, transferTable.ExpiryDate, numberOfSeats, LicenseKeyHashGenerator.GenerateHash(licenseKey));
    }

    #endregion

    private class LicenseKeyParts
    {
        private readonly string _signature;
        private readonly DateOnly _expiryDate;
        private readonly int? _licensedCount;

        public string Signature
        {
            get { return _signature; }
        }

        public DateOnly ExpiryDate
        {
            get { return _expiryDate; }
        }

        public int? LicensedCount
        {
            get { return _licensedCount; }
        }

        /// <summary>
        /// Characters 0-2 hold the signature and 3-5 the expiry; the seat count in 6-9 is read only
        /// when the data is exactly ten characters long.
        /// </summary>
        public LicenseKeyParts(string data)
        {
            _signature = data.Substring(0, 3);
            _expiryDate = new DateOnly(2000, 1, 1).AddDays(DecodeDays(data.Substring(3, 3)));

            int? licensedCount;
            if (data.Length != 10)
            {
                licensedCount = null;
            }
            else
            {
                licensedCount = DecodeCount(data.Substring(6, 4));
            }

            _licensedCount = licensedCount;
        }

        private static int DecodeDays(string text)
        {
            byte[] values = KeyDecoder.Decode(text);
            // Three base-32 digits, most significant first: values 0, 1, 2 give 34 days after the
            // base date.
            return values[0] * 32 * 32 + values[1] * 32 + values[2];
        }

        private static int DecodeCount(string text)
        {
            byte[] values = KeyDecoder.Decode(text);
            return values[0] * 32 * 32 * 32 + values[1] * 32 * 32 + values[2] * 32 + values[3];
        }
    }
}
