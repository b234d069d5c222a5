/*
 * Holds a kind with a trimmed host and port, turning them into text with Format and back with
 * Parse, which splits on a separator from the string table.
 */
using System;

internal record HostPort(AddressKind Kind, string? Host, string? Port) {
	public static readonly HostPort Empty = new HostPort(AddressKind.Empty, null, null);

	/// <summary>
	/// Whitespace-only input trims to empty, so Format then gives an empty string.
	/// </summary>
	public string? Host { get; } = Host?.Trim();

	public string? Port { get; } = Port?.Trim();

	public static HostPort Create(string? host, string? port) => new HostPort(AddressKind.HostPort, host, port);

	/// <summary>
	/// A HostPort missing either host or port falls to the default arm and formats as empty.
	/// </summary>
	public string Format() => Kind switch {
		AddressKind.Empty => StringTable.Get(25394),
		AddressKind.HostPort when !string.IsNullOrEmpty(Host) && !string.IsNullOrEmpty(Port) => Host + StringTable.Get(25396) + Port,
		_ => string.Empty
	};

	public static HostPort Parse(string? value) {
		// Blank input yields null rather than Empty.
		if (string.IsNullOrWhiteSpace(value)) {
			return null!;
		}

		if (value == StringTable.Get(25402)) {
			return new HostPort(AddressKind.Empty, null, null);
		}

		// Input without the separator has no port; parts after the second are dropped.
		var parts = value.Split(StringTable.Get(25404), StringSplitOptions.None);
		return new HostPort(AddressKind.HostPort, parts[0], parts.Length > 1 ? parts[1] : null);
	}
}
