namespace LodeRunner.Common
{
	/// <summary>
	/// Text languages; TextRow has a column per code. Sent to the server as an int, so the order
	/// is the wire value.
	/// </summary>
	public enum LangCode
	{
		KO,
		EN,
		ZH,
		JA,
		IT,
		FR,
		ES,
		DE,
		TH,
	}
}
