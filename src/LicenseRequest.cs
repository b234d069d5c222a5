/// <summary>
/// A product's license request: the key that serial numbers are made with and what they are made into.
/// </summary>
internal class LicenseRequest
{
    public string ProductId { get; private set; }

    public string Key { get; set; }

    public int Length { get; set; }

    public CryptoOptions Options { get; set; }

    public string EncodedKey { get; set; }

    public string SerialNumber { get; set; }

    public void SetProductId(string productId)
    {
        ProductId = productId;
    }
}
