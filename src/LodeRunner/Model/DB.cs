/*
 * Holds the game's static data tables, loaded from CSV resources, and the lookup maps built from
 * them. Initialize or Reload first loads every table. ProcessTables then trims and indexes the
 * stage and tile rows, and I17N.Prepare rewrites the text rows. The Find and Get helpers read
 * those shared static tables and maps, so they only return data after a successful load. Stage
 * numbers are classified by fixed numeric ranges, which also drive icon names, zone progress and
 * the per-range last-stage counters. A Reloaded message is dispatched only after a reload, never
 * after the first initialization.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Melvezo;
using LodeRunner.Common;

namespace LodeRunner.Model
{
    public static class DB
    {
        //=============================================================================
        // Public Properties/Events
        //=============================================================================

        public static bool IsInitialized = false;
        /// <summary>
        /// Highest Order seen in each range, recomputed by ProcessTables. Each starts at its
        /// range's first number (1, 1001, 3001) and stays there when the table has no stage in that
        /// range.
        /// </summary>
        public static int LastNormalStageNumber = 0;
        public static int LastChampionshipStageNumber = 0;
        public static int LastClassicStageNumber = 0;

        //=============================================================================
        // Public Types
        //=============================================================================

        public class Reloaded : MessageBase { }

        //=============================================================================
        // Variables
        //=============================================================================
        
        public static CharacterTable CharacterTable = new CharacterTable();
        public static CreatorLevelTable CreatorLevelTable = new CreatorLevelTable();
        public static BlockTable BlockTable = new BlockTable();
        public static TileTable TileTable = new TileTable();
        public static StageTable StageTable = new StageTable();
        public static LightEnvTable LightEnvTable = new LightEnvTable();
        public static TileLightTable TileLightTable = new TileLightTable();
        public static TileParticleTable TileParticleTable = new TileParticleTable();
        public static EventTable EventTable = new EventTable();
        public static TextTable TextTable = new TextTable();

        /// <summary>
        /// Stage Order to row. When two rows share an Order, the first one added by ProcessTables
        /// is kept and the later ones are only logged.
        /// </summary>
        public static Dictionary<int, StageRow> StageNumberToStage = new Dictionary<int, StageRow>();
        /// <summary>
        /// Stage TileMap name to that stage's Order. Stages with an empty TileMap are left out.
        /// </summary>
        public static Dictionary<string, int> TileMapToOrder = new Dictionary<string, int>();
        /// <summary>
        /// Tileset key to tile name to row. Keys are the row's Tileset value with TILESET_SURFIX
        /// appended, so lookups must pass the suffixed name; for example, a Tileset of "Forest" is
        /// stored under "ForestSprites".
        /// </summary>
        public static Dictionary<string, Dictionary<string, TileRow>> TilesetToTiles = new Dictionary<string, Dictionary<string, TileRow>>();

        private const string TILESET_SURFIX = "Sprites";

        //=============================================================================
        // State Constants
        //=============================================================================

        public const string CHAMPIONSHIP_MENU = "Champion";
        public const string CREATION_MENU = "Creation";
        public const string CLASSIC_MENU = "Classic";
        public const string EDITOR_MENU = "Editor";

        /// <summary>
        /// Menus treated as needing the network; Classic is not among them. Under the Samsung
        /// market config, ProcessTables clears any stage UnlockMenu that matches one of these.
        /// </summary>
        public static readonly string[] NEED_NETWORK_MENUS = new string[3]
        {
            CHAMPIONSHIP_MENU,
            CREATION_MENU,
            EDITOR_MENU
        };

        //=============================================================================
        // Public Methods
        //=============================================================================

        public static bool Initialize()
        {
            // After a successful initialization, repeated calls return at once without loading
            // anything; Reload is the way to refresh.
            if (IsInitialized)
                return true;

            // On a load failure IsInitialized stays false, so a later Initialize call tries the
            // whole load again.
            if (!LoadTables())
                return false;

            // ProcessTables and I17N.Prepare must run after the CSV load, because they index and
            // rewrite the freshly loaded rows.
            ProcessTables();

            I17N.Prepare();

            IsInitialized = true;
            return true;
        }

        public static bool Reload()
        {
            // Before the first successful load, a reload is just an initialization, and that path
            // does not dispatch Reloaded.
            if (!IsInitialized)
                return Initialize();

            if (!LoadTables())
                return false;

            ProcessTables();

            I17N.Prepare();

            // Listeners are notified only after tables, maps and texts have all been rebuilt.
            new Reloaded().Dispatch();

            return true;
        }

        public static StageRow FindStage(int stageNumber)
        {
            return StageNumberToStage.GetOrDefault(stageNumber);
        }

        /// <summary>
        /// Falls back to BlockType.None both for an unknown tileset key and for an unknown tile
        /// name.
        /// </summary>
        public static BlockType FindBlockFromTile(string tileset, string tileName)
        {
            // find tileset
            Dictionary<string, TileRow> tileset_tiles = TilesetToTiles.GetOrDefault(tileset);
            if (tileset_tiles == null)
                return BlockType.None;

            // find tile
            TileRow tile = tileset_tiles.GetOrDefault(tileName);
            if (tile == null)
                return BlockType.None;
            
            return tile.Block;
        }

        public static TileRow FindTile(string tileset, string tileName)
        {
            Dictionary<string, TileRow> tileset_tiles = TilesetToTiles.GetOrDefault(tileset);
            if (tileset_tiles == null)
                return null;

            TileRow tile = tileset_tiles.GetOrDefault(tileName);
            return tile;
        }

        /// <summary>
        /// Linear scan of one tileset. When several tiles share the block, the one returned is
        /// whichever the dictionary enumeration reaches first.
        /// </summary>
        public static TileRow FindTile(string tileset, BlockType block)
        {
            Dictionary<string, TileRow> tileset_tiles = TilesetToTiles.GetOrDefault(tileset);
            if (tileset_tiles == null)
                return null;

            foreach(KeyValuePair<string, TileRow> p in tileset_tiles)
            {
                if (p.Value.Block == block)
                    return p.Value;
            }

            return null;
        }

        /// <summary>
        /// Unlike the single-tile lookups, an unknown tileset yields an empty list here rather than
        /// null.
        /// </summary>
        public static List<TileRow> FindTiles(string tileset, BlockType block)
        {
            List<TileRow> tiles = new List<TileRow>();

            Dictionary<string, TileRow> tileset_tiles = TilesetToTiles.GetOrDefault(tileset);
            if (tileset_tiles == null)
                return tiles;
            
            foreach(KeyValuePair<string, TileRow> p in tileset_tiles)
            {
                if (p.Value.Block == block)
                    tiles.Add(p.Value);
            }

            return tiles;
        }

        public static TileRow FindTileByEditorAttr(string tileset, string attr)
        {
            Dictionary<string, TileRow> tileset_tiles = TilesetToTiles.GetOrDefault(tileset);
            if (tileset_tiles == null)
                return null;

            foreach(KeyValuePair<string, TileRow> p in tileset_tiles)
            {
                if (p.Value.EditorAttr == attr)
                    return p.Value;
            }

            return null;
        }

        /// <summary>
        /// An unknown tileset yields null here, not an empty list, so callers must check for null
        /// before iterating.
        /// </summary>
        public static List<TileRow> FindTilesByEditorAttr(string tileset, string attr)
        {
            List<TileRow> tiles = new List<TileRow>();

            Dictionary<string, TileRow> tileset_tiles = TilesetToTiles.GetOrDefault(tileset);
            if (tileset_tiles == null)
                return null;

            foreach(KeyValuePair<string, TileRow> p in tileset_tiles)
            {
                if (p.Value.EditorAttr == attr)
                    tiles.Add(p.Value);
            }

            return tiles;
        }

        /// <summary>
        /// Stage numbers fall into fixed ranges: 1-999 normal, 1001-1999 championship, 2001-2999
        /// daily, 3001-3999 classic and 9001-9999 dev. There are also two single numbers, 7001 for
        /// test play and 7002 for random. Numbers such as 0, 1000 or 5000 match none of them.
        /// </summary>
        public static bool IsNormalStage(int order)
        {
            return 1 <= order && order <= 999;
        }

        public static bool IsChampionshipStage(int order)
        {
            return 1001 <= order && order <= 1999;
        }

        public static bool IsDailyStage(int order)
        {
            return 2001 <= order && order <= 2999;
        }

        public static bool IsClassicStage(int order)
        {
            return 3001 <= order && order <= 3999;
        }

        public static bool IsDevStage(int order)
        {
            return 9001 <= order && order <= 9999;
        }

        public static bool IsTestPlayStage(int order)
        {
            return order == 7001;
        }

        public static bool IsRandomStage(int order)
        {
            return order == 7002;
        }

        public static bool IsDifficult(int stageNumber)
        {
            // A stage with no stored UserMap never counts as difficult.
            UserMap userMap = Storage.GetUserMap(stageNumber);
            if (userMap == null)
                return false;

            return (IsDifficult(userMap));
        }

        /// <summary>
        /// A stage counts as difficult when fewer than 40% of its plays were clears; for example, 3
        /// clears in 10 plays gives 0.3. With PlayCount 0 the float division yields NaN or
        /// infinity, and both compare false, so an unplayed stage is not difficult.
        /// </summary>
        public static bool IsDifficult(UserMap userMap)
        {
            return (float)userMap.ClearCount / (float)userMap.PlayCount < 0.4f;
        }

        /// <summary>
        /// Builds "Mainmenu_" plus a name chosen by range; for example, 1005 gives
        /// "Mainmenu_Champion" and 3002 gives "Mainmenu_Classic". Dev stages share the normal
        /// "Play" name, and numbers outside every range log a warning and also use "Play".
        /// </summary>
        public static string GetStageIconName(int stageNumber)
        {
            string name;
            if (IsNormalStage(stageNumber))
            {
                name = "Play";
            }
            else if (IsChampionshipStage(stageNumber))
            {
                name = CHAMPIONSHIP_MENU;
            }
            else if (IsDailyStage(stageNumber))
            {
                name = "Daily";
            }
            else if (IsClassicStage(stageNumber))
            {
                name = CLASSIC_MENU;
            }
            else if (IsDevStage(stageNumber))
            {
                name = "Play";
            }
            else if (IsTestPlayStage(stageNumber))
            {
                name = EDITOR_MENU;
            }
            else if (IsRandomStage(stageNumber))
            {
                name = "Random";
            }
            else
            {
                Debug.LogWarning("Unknown stage number. Use normal stage icon name.");
                name = "Play";
            }

            return "Mainmenu_" + name;
        }

        /// <summary>
        /// Returns the highest Zone among normal stages whose Order is at most reachedStageNumber,
        /// or 0 when there is no such stage. For example, with zone 1 at orders 1-10 and zone 2 at
        /// 11-20, a reached number of 12 gives 2.
        /// </summary>
        public static int GetNoramlStageZoneOrder(int reachedStageNumber)
        {
            int result = 0;
            foreach (StageRow r in StageTable.Rows)
            {
                if (r.Order <= reachedStageNumber && IsNormalStage(r.Order))
                    result = Mathf.Max(result, r.Zone);
            }

            return result;
        }
        public static float GetNoramlStageZoneProgress(int zone, int reachedStageNumber)
        {
            int first, last;
            // Counts the rows whose Order lies in the zone's [first, last] span, and how many of
            // them are below the reached number. For example, a span of 11-20 with reached 15
            // counts orders 11-14, giving 4/10 = 0.4.
            SearchNoramlStageZone(zone, out first, out last);

            int total = 0;
            int count = 0;
            foreach (StageRow r in StageTable.Rows)
            {
                if (r.Order < first || r.Order > last)
                    continue;
             
                ++total;
                if (r.Order < reachedStageNumber)
                    ++count;
            }

            // count can never exceed total, so testing count for 0 also keeps the division from
            // running on an empty span.
            return count == 0 ? 0f : (float)count / (float)total;
        }
        /// <summary>
        /// first becomes the lowest Order of any zoned normal stage with Zone &gt;= zone, and last
        /// the highest Order with Zone &lt;= zone. With zones laid out in ascending Order, these
        /// bracket exactly that zone; for example, zones at 1-10, 11-20 and 21-30 with zone 2 give
        /// first 11 and last 20. Rows with Zone 0 are skipped, and with no matching rows the seeds
        /// 999 and 1 come back unchanged.
        /// </summary>
        public static void SearchNoramlStageZone(int zone, out int first, out int last)
        {
            first = 999;
            last = 1;
            foreach (StageRow r in StageTable.Rows)
            {
                if (r.Zone == 0 || !IsNormalStage(r.Order))
                    continue;

                if (r.Zone >= zone)
                    first = Mathf.Min(first, r.Order);

                if (r.Zone <= zone)
                    last = Mathf.Max(last, r.Order);
            }
        }

        /// <summary>
        /// Picks the row with the highest Level not above currentLevel, whatever the table order;
        /// for example, levels 1, 5 and 10 with current 7 give 5. Returns null when every Level is
        /// above currentLevel or the table is empty.
        /// </summary>
        public static CreatorLevelRow GetCreatorLevel(int currentLevel)
        {
            CreatorLevelRow ret = null;
            foreach (CreatorLevelRow r in CreatorLevelTable.Rows)
            {
                if (r.Level <= currentLevel)
                {
                    if (ret == null || r.Level > ret.Level)
                        ret = r;
                }
            }

            return ret;
        }

        /// <summary>
        /// A null or unknown id falls back to sprite 0. The id is padded to at least two digits, so
        /// 7 gives "Character_Face_07" and 0 gives "Character_Face_00".
        /// </summary>
        public static string GetCharacterFaceSpriteName(string characterId)
        {
            CharacterRow c = characterId == null ? null : CharacterTable.Find(characterId);
            int spriteId = c != null ? c.SpriteId : 0;
            return "Character_Face_" + spriteId.ToString("00");
        }

        //=============================================================================
        // Private Methods
        //=============================================================================

        private static bool LoadTables()
        {
            // &= does not short-circuit, so every table is still loaded after an earlier one
            // fails. The result is false if any single load failed.
            bool res = true;

            res &= CharacterTable.LoadCSV("CSV/Character/Character");
            res &= CreatorLevelTable.LoadCSV("CSV/CreatorLevel/CreatorLevel");
            res &= BlockTable.LoadCSV("CSV/Block/Block");
            res &= TileTable.LoadCSV("CSV/Tile/Tile");
            res &= StageTable.LoadCSV("CSV/Stage/Stage");
            res &= LightEnvTable.LoadCSV("CSV/LightEnv/LightEnv");
            res &= TileLightTable.LoadCSV("CSV/TileLight/TileLight");
            res &= TileParticleTable.LoadCSV("CSV/TileParticle/TileParticle");
            res &= EventTable.LoadCSV("CSV/Event/Event");
            res &= TextTable.LoadCSV("CSV/Text/Text");

            return res;
        }

        private static void ProcessTables()
        {
            // Samsung: Cut the classic stages.
            if(GameSystem.IsConfigCase("Market", "Samsung") && StageOptions.ClassicStageLimit > 0)
            {
                // Drops classic stages past the limit; for example, a limit of 50 keeps 3001-3050
                // and removes 3051 and above. The loop runs backwards so that RemoveAt does not
                // shift rows that have not been visited yet.
                int lastClassicOrder = 3000 + StageOptions.ClassicStageLimit;
                for(int i=StageTable.Count-1; i>=0; --i)
                {
                    StageRow row = StageTable[i];
                    if (!IsClassicStage(row.Order))
                        continue;
                    
                    if(row.Order > lastClassicOrder)
                    {
                        StageTable.Rows.RemoveAt(i);
                    }
                }
            }

            // Disable network UnlockMenu for offline users.
            if (GameSystem.IsConfigCase("Market", "Samsung"))
            {
                // Only stages whose UnlockMenu is in NEED_NETWORK_MENUS are cleared. Empty values
                // are skipped and other menus are kept.
                for(int i=0; i<StageTable.Count; ++i)
                {
                    StageRow row = StageTable[i];
                    if (string.IsNullOrEmpty(row.UnlockMenu))
                        continue;

                    if(NEED_NETWORK_MENUS.Contains(row.UnlockMenu))
                    {
                        Debug.LogFormat("Order:{0} UnlockMenu:{1}", row.Order, row.UnlockMenu);
                        row.UnlockMenu = string.Empty;
                    }
                }
            }

            // StageRow.Order <=> DB.StageRow.
            StageNumberToStage.Clear();
            // Each map is cleared and rebuilt on every call, so a reload leaves no entries from
            // the previous load. Rows removed by the classic trim above are not indexed.
            for (int i = 0; i < StageTable.Count; i++)
            {
                StageRow stage = StageTable[i];

                if (!StageNumberToStage.TryAdd(stage.Order, stage))
                    Debug.LogWarning("DB.ProcessTables(): Stage.Order is duplicated: " + stage.Id + " / " + stage.Order);
            }

            // StageRow.TileMap <=> StageRow.
            TileMapToOrder.Clear();
            for (int i = 0; i < StageTable.Count; i++)
            {
                StageRow stage = StageTable[i];

                if (string.IsNullOrEmpty(stage.TileMap))
                    continue;

                if (!TileMapToOrder.TryAdd(stage.TileMap, stage.Order))
                    Debug.LogWarning("DB.ProcessTables(): Stage.TileMap is duplicated: " + stage.Id + " / " + stage.TileMap);
            }

            // Tilename.Sprites -> Dictionary<TileSprite, Dictionary<TileName, TileRow>>.
            TilesetToTiles.Clear();
            // Tiles are grouped per suffixed tileset, and each inner map is created on first use.
            // A tile name repeated within one tileset makes Dictionary.Add throw, unlike the
            // duplicate stage keys above, which are only logged.
            for (int i = 0; i < TileTable.Count; i++)
            {
                TileRow tile = TileTable[i];
                string tileset_name = tile.Tileset + TILESET_SURFIX;   // tileset --> tileset_name

                Dictionary<string, TileRow> tileset_tiles = TilesetToTiles.GetOrDefault(tileset_name);
                if (tileset_tiles == null)
                {
                    tileset_tiles = new Dictionary<string, TileRow>();
                    TilesetToTiles.Add(tileset_name, tileset_tiles);
                }

                tileset_tiles.Add(tile.TileName, tile);
            }

            // Stage table status.
            LastNormalStageNumber = 1;
            LastChampionshipStageNumber = 1001;
            LastClassicStageNumber = 3001;
            // Daily, dev, test-play and random orders are not tracked by these counters.
            for (int i = 0; i < StageTable.Count; i++)
            {
                StageRow stage = StageTable[i];

                if (IsNormalStage(stage.Order))
                {
                    if (LastNormalStageNumber < stage.Order)
                        LastNormalStageNumber = stage.Order;
                }
                else if (IsChampionshipStage(stage.Order))
                {
                    if (LastChampionshipStageNumber < stage.Order)
                        LastChampionshipStageNumber = stage.Order;
                }
                else if (IsClassicStage(stage.Order))
                {
                    if (LastClassicStageNumber < stage.Order)
                        LastClassicStageNumber = stage.Order;
                }
            }
        }
    }
}
