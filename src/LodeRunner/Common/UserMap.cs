using Melvezo;

namespace LodeRunner.Common
{
	/// <summary>
	/// A player-made map as it is kept in a slot and exchanged with the server. Data is the map
	/// JSON (MapDataUtility); Hash is the hash of Data. The Last* counts are the counts the player
	/// has already been shown.
	/// </summary>
	public class UserMap
	{
		public string Author;
		public string Title;
		public int Width;
		public int Height;
		public string Data;
		public bool IsClearable;
		public bool IsUploaded;
		public HashValue128 Hash;
		public int LikeCount;
		public int DislikeCount;
		public int PlayCount;
		public int ClearCount;
		public long UserMapId;
		public int LastLikeCount;
		public int LastDislikeCount;
		public int LastPlayCount;
		public int LastClearCount;
	}
}
