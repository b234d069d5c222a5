using System.ComponentModel;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Text;
using System.Reflection;
using System.Security.Cryptography;

internal partial class EncryptedLicenseProvider : LicenseProvider
{
    #region variables

    private readonly ILogger _logger;

    #endregion

    #region static

    /// <summary>
    /// Allowed characters for serial number
    /// </summary>
    private const string AllowableCharacters = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    /// <summary>
    /// DES key for encription and decription (must be 8 characters)
    /// </summary>
    private static byte[] _key;

    /// <summary>
    /// DES Initialization vector must have 8 characters
    /// </summary>
    private static byte[] _iv;

    /// <summary>
    /// Process-wide request shared by every instance; Initialize replaces it, and LogLicenseError
    /// reads its product ID for messages.
    /// </summary>
    private static LicenseRequest _licenceData;

    public EncryptedLicenseProvider(ILoggerFactory loggerFactory)
    {
        // All entries from this provider are logged under the "Licensing" category.
        this._logger = loggerFactory.CreateLogger("Licensing");
    }

    /// <summary>
    /// Prepare the current license request for a product.
    /// </summary>
    /// <param name="productID"></param>
    public static void Initialize(string productID)
    {
        // The request is stored only after its product ID is set, so the shared field never holds
        // a half-prepared request.
        LicenseRequest licenseData = new LicenseRequest();

        licenseData.SetProductId(productID);
        _licenceData = licenseData;
    }

    /// <summary>
    /// Current license request.
    /// </summary>
    public static LicenseRequest CurrentRequest
    {
        get { return _licenceData; }
        set { _licenceData = value; }
    }

    /// <summary>
    /// Generate serial number
    /// </summary>
    /// <param name="validator"></param>
    /// <param name="hwid"></param>
    /// <param name="serialLength"></param>
    /// <returns></returns>
    public virtual string GenerateSerialNumber(LicenseRequest validator, string hwid, int serialLength)
    {
        if (validator == null)
        {
            throw new ArgumentNullException(nameof(validator));
        }

        if (validator.Key == null)
        {
            throw new InvalidOperationException("Validator.Key may not be null");
        }

        // A missing hardware ID is treated as empty, which gives a zero-length hwid byte array
        // instead of an exception.
        if (hwid == null)
        {
            hwid = "";
        }

        byte[] rawKey = DeserializeKey(validator.Key, validator.Length);
        byte[] rawHwid = Encoding.UTF8.GetBytes(hwid);

        return EncryptRawKey(validator, rawKey, rawHwid, serialLength);
    }

    /// <summary>
    /// Get license
    /// </summary>
    /// <param name="licenseKey"></param>
    /// <returns></returns>
    public virtual string ReadLicenseKey(string licenseKey)
    {
        string rv = null;
        // The key text comes back through the ref argument, not through the return value.
        this.GetLicense(licenseKey, LicenseManager.CurrentContext.UsageMode, false, ref rv);

        return rv;
    }

    /// <summary>
    /// Save license.
    /// </summary>
    /// <param name="type"></param>
    /// <param name="license"></param>
    public virtual void SetLicense(Type type, LicenseInfo license)
    {
        if (license == null)
        {
            throw new ArgumentNullException(nameof(license));
        }

        // The name from GetLicenseFileName already includes the install directory, so it is used
        // as a full path.
        string licenseFileName = this.GetLicenseFileName(LicenseManager.CurrentContext, type);

        this.SaveLicenseFile(licenseFileName, license.LicenseKey);
    }

    /// <summary>
    /// Save license.
    /// </summary>
    /// <param name="type"></param>
    /// <param name="licenseKey"></param>
    /// <returns></returns>
    public virtual LicenseInfo SetLicense(Type type, string licenseKey)
    {
        // A key that does not parse returns null, and nothing is written.
        LicenseInfo license = this.ParseLicense(licenseKey);
        if (license != null)
        {
            this.SetLicense(type, license);
        }

        return license;
    }

    /// <summary>
    /// Save license.
    /// </summary>
    /// <param name="licenseFileName"></param>
    /// <param name="license"></param>
    public virtual void SetLicense(string licenseFileName, LicenseInfo license)
    {
        if (license == null)
        {
            throw new ArgumentNullException(nameof(license));
        }

        // The file name is resolved against the install directory for a null type.
        string installDir = this.ResolveLicenseKey(LicenseManager.CurrentContext, null);

        string licenseFullName = Path.Combine(installDir, licenseFileName);

        this.SaveLicenseFile(licenseFullName, license.LicenseKey);
    }

    /// <summary>
    /// Save license.
    /// </summary>
    /// <param name="licenseFileName"></param>
    /// <param name="licenseKey"></param>
    /// <returns></returns>
    public virtual LicenseInfo SetLicense(string licenseFileName, string licenseKey)
    {
        LicenseInfo license = this.ParseLicense(licenseKey);
        if (license != null)
        {
            this.SetLicense(licenseFileName, license);
        }

        return license;
    }

    public virtual void DeleteLicense(Type type)
    {
        string licenseFileName = this.GetLicenseFileName(LicenseManager.CurrentContext, type);
        // Deletes the same path that SetLicense(Type, ...) writes.
        LicenseHelper.SafeDeleteFile(licenseFileName);
    }

    /// <summary>
    /// Clears the license.
    /// </summary>
    /// <param name="licenseFileName">The license file name.</param>
    public virtual void DeleteLicenseFile(string licenseFileName)
    {
        string installDir = this.ResolveLicenseKey(LicenseManager.CurrentContext, null);
        string licenseFullName = Path.Combine(installDir, licenseFileName);
        LicenseHelper.SafeDeleteFile(licenseFullName);
    }

    /// <summary>
    /// Get license.
    /// </summary>
    /// <param name="licenseKey">The license key.</param>
    /// <returns>License.</returns>
    public LicenseInfo ParseLicense(string licenseKey)
    {
        string fileLicense = null;
        return this.GetLicense(licenseKey, LicenseManager.CurrentContext.UsageMode, false, ref fileLicense);
    }

    /// <summary>
    /// Licenses the key license.
    /// </summary>
    /// <param name="productID">The product ID.</param>
    /// <param name="licenseKey">The license key.</param>
    /// <returns>License.</returns>
    public LicenseInfo ActivateLicense(string productID, string licenseKey)
    {
        // Replaces the shared request for every instance before parsing.
        Initialize(productID);
        return this.ParseLicense(licenseKey);
    }

    /// <summary>
    /// Get license from a license file.
    /// </summary>
    /// <param name="licenseFileName">The license file name.</param>
    /// <returns>License.</returns>
    public virtual LicenseInfo GetLicense(string licenseFileName)
    {
        string installDir = this.ResolveLicenseKey(LicenseManager.CurrentContext, null);
        string licenseFullName = Path.Combine(installDir, licenseFileName);
        string licenseKey = this.ReadLicenseText(licenseFullName);
        return this.ParseLicense(licenseKey);
    }

    /// <summary>
    /// Prepare the product and get the license from a license file.
    /// </summary>
    /// <param name="productID">The product ID.</param>
    /// <param name="licenseFileName">The license file name.</param>
    /// <returns>License.</returns>
    public LicenseInfo InitializeAndGetLicense(string productID, string licenseFileName)
    {
        // Has the same effect on the shared request as ActivateLicense.
        Initialize(productID);
        return this.GetLicense(licenseFileName);
    }

    /// <summary>
    /// GetLicense
    /// </summary>
    /// <param name="context"></param>
    /// <param name="type"></param>
    /// <param name="instance"></param>
    /// <param name="allowExceptions"></param>
    /// <returns></returns>
    public override License GetLicense(System.ComponentModel.LicenseContext context, Type type, object instance,
        bool allowExceptions)
    {
        License license = null;

        // The saved key is tried only at runtime. Any failure there is ignored, so the license
        // file below is still read.
        if (context.UsageMode == LicenseUsageMode.Runtime)
        {
            try
            {
                string licenseKey = context.GetSavedLicenseKey(type, null);

                license = this.GetLicense(licenseKey, context, type);
            }
            catch
            {
            }
        }

        // Fallback for design time, or for when the saved key gave no license.
        if (license == null)
        {
            string fullLicenseFileName = this.GetLicenseFileName(context, type);
            string licenseKey = this.ReadLicenseText(fullLicenseFileName);
            license = this.GetLicense(licenseKey, context, type);
        }

        // With allowExceptions false, a missing license returns null instead of throwing.
        if (license == null && allowExceptions)
        {
            throw new LicenseException(type, instance, "License not found");
        }

        return license;
    }

    /// <summary>
    /// This method is obsolete by .net and kept for compatibility.
    /// </summary>
    /// <param name="context"></param>
    /// <param name="contextAssembly"></param>
    /// <param name="type"></param>
    /// <returns></returns>
    [Obsolete("LicenseUtilities.GetSavedLicenseKey is obsolete on .net 5")]
    public virtual LicenseInfo GetLicense(System.ComponentModel.LicenseContext context, Assembly contextAssembly,
        Type type)
    {
        // Without an assembly there is nowhere to look up a saved key, so null is returned.
        if (contextAssembly == null)
        {
            return null;
        }

        string licenseKey = LicenseHelper.GetSavedLicenseKey(contextAssembly, type);

        return this.GetLicense(licenseKey, context, type);
    }

    /// <summary>
    /// Encode DES.
    /// </summary>
    /// <param name="dataKey">The data key.</param>
    /// <param name="options">The crypto options.</param>
    /// <returns>System.String.</returns>
    protected internal virtual string EncryptWithDes(byte[] dataKey, CryptoOptions options)
    {
        // DES.Create defaults to CBC with PKCS7 padding, so the ciphertext is padded to the next
        // multiple of 8 bytes; for example, 7 bytes become 8 and 8 bytes become 16.
        DES desObject = DES.Create();
        // The Key and IV setters reject any size other than 8 bytes.
        desObject.Key = _key;
        desObject.IV = _iv;

        byte[] cipherText = desObject.CreateEncryptor()
            .TransformFinalBlock(dataKey, 0, dataKey.Length);

        return LicenseHelper.ToSerialString(cipherText, options);
    }

    /// <summary>
    /// Decode des.
    /// </summary>
    /// <param name="serialNo">The serial no.</param>
    /// <param name="options">The crypto options.</param>
    /// <returns>System.Byte[][].</returns>
    protected internal virtual byte[] DecryptLicenseData(string serialNo, CryptoOptions options)
    {
        byte[] desObject1 = LicenseHelper.FromSerialString(serialNo, options);

        DES desObject = DES.Create();
        desObject.Key = _key;
        desObject.IV = _iv;

        // Must use the same key, IV and options as EncryptWithDes; a mismatch usually surfaces as
        // a CryptographicException for bad padding.
        return desObject.CreateDecryptor()
            .TransformFinalBlock(desObject1, 0, desObject1.Length);
    }

    /// <summary>
    /// Key length.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <returns>System.Byte[][].</returns>
    private static byte[] KeyLength(byte[] value)
    {
        byte[] dataKey;
        // Only a 7-byte value is widened, by copying it into a zeroed array of DesDataLength(8)
        // bytes. Any other length is returned as the same array.
        if (value.Length == 7)
        {
            dataKey = new byte[LicenseHelper.DesDataLength(8)];
            Array.Copy(value, 0, dataKey, 0, value.Length);
            return dataKey;
        }

        return value;
    }

    /// <summary>
    /// Fill in the encoded key and the serial number of a license request.
    /// </summary>
    /// <param name="validParameters">Parameters for creation of license key.</param>
    internal static void PrepareEncryptedFields(LicenseRequest validParameters)
    {
        // The key bytes are widened before formatting, so EncodedKey and the IV below both start
        // from the same padded bytes.
        byte[] desDataKey = KeyLength(DeserializeKey(validParameters.Key, validParameters.Length));

        validParameters.EncodedKey = LicenseHelper.FormatKey(validParameters.Options, desDataKey);

        byte[] initVector = new byte[LicenseHelper.DesDataLength(8)];

        // The IV takes the first 7 key bytes, and its remaining bytes stay zero.
        Array.Copy(desDataKey, 0, initVector, 0, 7);

        DES desObject = DES.Create();
        desObject.Key = _key;
        desObject.IV = initVector;

        // Encrypts with the static _key, but with an IV derived from this request's own key.
        byte[] encryptedKey = desObject.CreateEncryptor().TransformFinalBlock(desDataKey, 0, desDataKey.Length);

        byte[] keyData = new byte[LicenseHelper.DesDataLength(validParameters.Length)];

        // Only the first Length bytes of the ciphertext are kept. Array.Copy throws if Length
        // exceeds the ciphertext or the buffer sized by DesDataLength(Length).
        Array.Copy(encryptedKey, 0, keyData, 0, validParameters.Length);


        // A 7-byte result is widened again, matching the padding applied to the key above.
        byte[] desKeyData = KeyLength(keyData);


        validParameters.SerialNumber = LicenseHelper.FormatKey(validParameters.Options, desKeyData);
    }

    /// <summary>
    /// Load encrypted data.
    /// </summary>
    /// <param name="filePath">The file path.</param>
    /// <returns>System.String.</returns>
    protected virtual string ReadLicenseText(string filePath)
    {
        string rv = null;

        try
        {
            // A missing file yields null rather than an exception.
            if (System.IO.File.Exists(filePath))
            {
                // Disposing the reader also closes this stream.
                Stream keyStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using StreamReader keyReader = new StreamReader(keyStream);

                // Only the first line is read, and an empty file yields null.
                rv = keyReader.ReadLine();
            }
        }
        catch (Exception ex)
        {
            // Read errors propagate unless LicenseHelper is set to log them as warnings; in that
            // case null is returned.
            if (!LicenseHelper.LogAsWarningInsteadOfError)
            {
                throw;
            }

            string message = String.Format(LogMessages.ReadFailureFormat, ex.Message, filePath);
            this.LogLicenseError(LogMessages.ReadFailureCategory, message);
        }

        return rv;
    }

    /// <summary>
    /// Save encrypted data to a file.
    /// </summary>
    /// <param name="filePath">The file path.</param>
    /// <param name="licenceData">The licence data.</param>
    protected virtual void SaveLicenseFile(string filePath, string licenceData)
    {
        try
        {
            //ensure dir exists
            string directoryName = Path.GetDirectoryName(filePath);

            if (Directory.Exists(directoryName) == false)
            {
                Directory.CreateDirectory(directoryName);
            }

            // FileMode.Create truncates an existing license, and FileShare.None blocks readers
            // while the file is written.
            Stream keyStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
            using StreamWriter keyWriter = new StreamWriter(keyStream);

            // WriteLine ends the key with a newline, which ReadLine in ReadLicenseText strips
            // again.
            keyWriter.WriteLine(licenceData);
        }
        catch (Exception ex)
        {
            // Write errors propagate unless LicenseHelper is set to log them as warnings.
            if (!LicenseHelper.LogAsWarningInsteadOfError)
            {
                throw;
            }

            string message = String.Format(LogMessages.WriteFailureFormat, ex.Message, filePath);
            this.LogLicenseError(LogMessages.WriteFailureCategory, message);
        }
    }

    /// <summary>
    /// Get the install directory for the license.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="type">The type.</param>
    /// <returns>System.String.</returns>
    protected virtual string ResolveLicenseKey(System.ComponentModel.LicenseContext context, Type type)
    {
        return LicenseHelper.GetInstallDirectory(context, type);
    }

    /// <summary>
    /// Get license file name.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="type">The type.</param>
    /// <returns>System.String.</returns>
    protected virtual string GetLicenseFileName(System.ComponentModel.LicenseContext context, Type type)
    {
        string installDir = this.ResolveLicenseKey(context, type);
        // The type name is joined with an underscore, not as a path segment, so the file sits
        // beside the install directory path, as in "<dir>_Namespace.Type". A null type throws
        // NullReferenceException here.
        return String.Format("{0}_{1}", installDir, type.FullName);
    }

    /// <summary>
    /// Log exception as warning.
    /// </summary>
    /// <param name="message">The message.</param>
    /// <param name="exceptionMessage">The exception message.</param>
    protected virtual void LogLicenseError(string message, string exceptionMessage)
    {
        // Falls back to the default product name before Initialize has run.
        string productID = _licenceData == null ? LogMessages.DefaultProductName : _licenceData.ProductId;

        // The first argument is a format string whose {0} receives the product ID.
        LicenseHelper.LogWarning(
            string.Format(message, productID),
            exceptionMessage);
    }

    #endregion
}
