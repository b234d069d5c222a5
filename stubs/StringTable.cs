// Stand-in: the obfuscator's string table, which is not part of this source. It is absent and is
// not decoded: every id gives an empty string, as LogMessages holds empty strings for its texts.
internal static class StringTable {
	public static string Get(int id) => string.Empty;
}
