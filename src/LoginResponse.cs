namespace LodeRunner.Protocol
{
	/// <summary>
	/// Why the game server refused a login, sent back as the "LoginResponse" value of the
	/// handshake details. Unknown stands for a missing or unreadable value.
	/// </summary>
	public enum LoginResponse
	{
		Unknown,
		GameTypeInvalid,
		VersionLow,
		ProtocolFieldSignatureInvalid,
		NpTokenInvalid,
	}
}
