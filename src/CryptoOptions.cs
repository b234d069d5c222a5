/// <summary>
/// How serial numbers are written; no option is defined yet.
/// </summary>
internal enum CryptoOptions
{
}
