/*
 * Integer constants split stage numbers into families: normal 1–999, champion 1001–1999, daily
 * 2001–2999, classic 3001–3999 and dev 9001–9999. In each family, FIRST is BASE plus one.
 */
using Melvezo;

namespace LodeRunner.Model
{
    public class StageData
    {
        public const int NORMAL_STAGE_BASE  = 0;
        public const int CHAMPION_STAGE_BASE = 1000;
        public const int DAILY_STAGE_BASE = 2000;
        public const int CLASSIC_STAGE_BASE = 3000;
        public const int DEV_STAGE_BASE = 9000;
        /// <summary>
        /// TEST_PLAY_STAGE and RANDOM_STAGE lie between the classic and dev ranges, so they fall in
        /// none of the ranged families.
        /// </summary>
        public const int TEST_PLAY_STAGE = 7001;
        public const int RANDOM_STAGE = 7002;
        /// <summary>
        /// LOBBY_STAGE equals DEV_STAGE_FIRST, and SPECIALTILE_TEST_STAGE lies inside the dev
        /// range.
        /// </summary>
        public const int LOBBY_STAGE = 9001;
        public const int SPECIALTILE_TEST_STAGE = 9997;
        /// <summary>
        /// The span 1–999 matches each family's LAST minus its BASE, for example 1999 − 1000 for
        /// champion.
        /// </summary>
        public const int STAGE_RANGE_FIRST   = 1;
        public const int STAGE_RANGE_LAST   = 999;
        public const int NORMAL_STAGE_FIRST  = 1;
        public const int CHAMPION_STAGE_FIRST = 1001;
        public const int DAILY_STAGE_FIRST = 2001;
        public const int CLASSIC_STAGE_FIRST = 3001;
        public const int DEV_STAGE_FIRST = 9001;
        public const int NORMAL_STAGE_LAST   = 999;
        public const int CHAMPION_STAGE_LAST = 1999;
        public const int DAILY_STAGE_LAST = 2999;
        public const int CLASSIC_STAGE_LAST = 3999;
        public const int DEV_STAGE_LAST = 9999;
        public const string DAILY_STAGE_PREFIX = "Daily_";
    }
}
