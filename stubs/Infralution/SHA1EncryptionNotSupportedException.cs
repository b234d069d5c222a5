// Stand-in: the exception of this name from the Infralution licensing library, which no package
// registry here serves. Nothing here throws it; LicenseController catches it.
namespace Infralution;

public class SHA1EncryptionNotSupportedException : Exception
{
}
