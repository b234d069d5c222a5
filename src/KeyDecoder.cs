/// <summary>
/// Reads serial characters as the 5-bit values of their place in the serial alphabet.
/// </summary>
internal static class KeyDecoder
{
    public static byte[] Decode(string text)
    {
        byte[] values = new byte[text.Length];
        for (int i = 0; i < text.Length; i++)
        {
            int value = EncryptedLicenseProvider.SerialCharacters.IndexOf(text[i]);
            if (value < 0)
            {
                throw new FormatException($"'{text[i]}' is not a serial character.");
            }

            values[i] = (byte)value;
        }

        return values;
    }
}
