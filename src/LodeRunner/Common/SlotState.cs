using Melvezo;

namespace LodeRunner.Common
{
	/// <summary>
	/// The server's view of one user map slot; a slot with no uploaded map has UserMapId 0.
	/// </summary>
	public class SlotState
	{
		public long UserMapId;
		public HashValue128 UserMapHash;
		public bool IsDailymap;

		public bool IsEmpty { get { return UserMapId == 0; } }
	}
}
