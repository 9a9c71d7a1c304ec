/*
 * A record of progress counters with public fields, carried by SyncGameProgressReq.
 */
namespace LodeRunner.Common
{
	public class GameProgress
	{
		public int NormalStageReached;
		public int ChampionshipStageReached;
		public int ClassicStageReached;
		public int CreatorLevel;
		public int OpenSlotCount;
	}
}
