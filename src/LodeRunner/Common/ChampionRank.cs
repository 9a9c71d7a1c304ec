/*
 * A single leaderboard entry, whose ToString joins all five fields in order with " / ".
 */
namespace LodeRunner.Common
{
	public class ChampionRank
	{
		public int Rank;
		public int Score;
		public string UserName;
		public string UserId;
		public string CharacterId;

		public override string ToString()
		{
			return Rank + " / " + Score + " / " + UserName + " / " + UserId + " / " + CharacterId;
		}
	}
}
