internal enum AddressKind {
	Empty,
	HostPort
}
