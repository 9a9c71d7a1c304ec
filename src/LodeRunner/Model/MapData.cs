/*
 * Holds a tile map as four integer grids that are serialized to JSON, and turns them into gameplay
 * grids. Each cell packs a tile id in the low 24 bits and tk2dTileFlags in the top byte, or holds
 * -1 when empty. IdMap maps ids to sprite names. A map is written either cell by cell, with
 * SetupForWrite and then SetTile, or all at once from a tk2dTileMap with SaveFrom. Parse derives
 * Blocks, the special-block grids, BlockInfoes and Ids; these are JsonIgnore and filled only by
 * Parse. Grids are stored in view row order and read with y flipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melvezo;
using LodeRunner;
using LodeRunner.Model;
using Newtonsoft.Json;
using UnityEngine;

namespace LodeRunner.Model
{
    public class MapData
    {
        /// <summary>
        /// One placed special tile: its block type, logical position, DB row and the flag bits
        /// taken from its cell.
        /// </summary>
        public class DeployInfo
        {
            public BlockType Block;
            public PointI Pos;
            public TileRow Row;
            public tk2dTileFlags Flags;
        }

        public class CustomPoint
        {
            public string Name;
            public Vector2 Pos;
        }
        public string Version = "0.1";

        public string Name;
        public PointI Size;

        public string TilesetName;
        /// <summary>
        /// Ids start at TILE_ID_START because a 0 from GetOrDefaultBySecond is read as "name not
        /// mapped yet", so 0 can never be a real id.
        /// </summary>
        public BiDictionary<int, string> IdMap = new BiDictionary<int, string>();

        public const int LAYER_COUNT = 4;

        const int TILE_ID_START = 1;

        /// <summary>
        /// The next id SetTile hands out. It stays 0 until SetupForWrite runs, which is how SetTile
        /// tells that setup has not happened.
        /// </summary>
        int currentId;
        tk2dSpriteCollectionData spCollection;
        const string COMMON_TILESET = "CommonSprites";

        tk2dSpriteDefinition[] spDefs;

        /// <summary>
        /// Example: flags 0x02000000 with id 5 are stored as 0x02000005, and the two masks give
        /// back 5 and 0x02000000. An empty cell is -1, which sets every bit, so it has to be
        /// checked before masking.
        /// </summary>
        public const int TILE_MASK = 0x00FFFFFF;
        public const int FLAG_MASK = unchecked((int)0xFF000000);

        public List<List2D<int>> Layers = new List<List2D<int>>();
        public List<CustomPoint> CustomPoints = new List<CustomPoint>();
        public List<KeyData> CustomObjects = new List<KeyData>();
        public List<TileExtraInfo> ExtraInfoes = new List<TileExtraInfo>();

        [JsonIgnore]
        public List2D<BlockType> Blocks = new List2D<BlockType>();
        [JsonIgnore]
        public List2D<TileRow> BlockInfoes = new List2D<TileRow>();
        [JsonIgnore]
        public List2D<int> Ids = new List2D<int>();

        [JsonIgnore]
        public List2D<DeployInfo> SpecialL1Blocks = new List2D<DeployInfo>();
        [JsonIgnore]
        public List2D<DeployInfo> SpecialL2Blocks = new List2D<DeployInfo>();

        public string RuntimeTilesetName
        {
            // Removes every "Editor" substring, so "CaveEditor" becomes "Cave".
            get { return TilesetName.Replace("Editor", string.Empty); }
        }

        /// <summary>
        /// Prepares an empty map for SetTile. It builds three layers filled with -1, adds a fourth
        /// id layer when three are present, takes the tileset from the sprite collection, clears
        /// IdMap and restarts ids at 1.
        /// </summary>
        public void SetupForWrite(string name, PointI size, tk2dSpriteCollectionData spCollection_)
        {
            Name = name;
            Size = size;
            
            Layers.Clear();
            Layers.FillNewElement(3);
            for (int i = 0; i < Layers.Count; ++i)
            {
                Layers[i].SetSize(Size);
                Layers[i].Fill(-1);
            }

            spCollection = spCollection_;
            TilesetName = spCollection_.spriteCollectionName;
            spDefs = spCollection_.spriteDefinitions;

			IdMap.Clear();
			currentId = TILE_ID_START;

			if (Layers.Count == 3)
			{
				var idLayer = new List2D<int>();
				idLayer.SetSize(Layers[0].Size);
				idLayer.Fill(-1);
				Layers.Add(idLayer);
			}
        }



        //! SetupForWrite()해야 작동
        public void SetTile(PointI logicalPos, int layerIndex, TileRow tile, tk2dTileFlags flag = (tk2dTileFlags)0)
        {
            if (currentId < TILE_ID_START)
            {
                UnityEngine.Debug.LogWarning("Call SetupForWrite before setting the tile.");
                return;
            }

            // Callers pass logical positions, and flipping the row stores the cell where SaveFrom
            // would put it. With Size.y 16, logical y 0 lands in row 15.
            var viewPos = ToInvertedPos(logicalPos);
            // A null tile, or a name the sprite collection lacks, clears the cell to -1.
            int spId = tile == null ? -1 : spCollection.GetSpriteIdByName(tile.TileName, -1);
            if (spId == -1)
            {
                Layers[layerIndex][viewPos] = -1;
                return;
            }

            // Each distinct sprite definition name gets one id, however many cells use it.
            string name = spDefs[spId].name;
            int id = IdMap.GetOrDefaultBySecond(name);
            if (id == 0)
            {
                IdMap.Add(currentId, name);
                id = currentId;
                ++currentId;
            }

            Layers[layerIndex][viewPos] = (int)flag | id;
        }

        /// <summary>
        /// Rebuilds the layers and IdMap from an editor tile map that has exactly four layers, and
        /// otherwise returns false before changing anything. Cells are copied in the tile map's own
        /// row order, so no flip happens here.
        /// </summary>
        public bool SaveFrom(tk2dTileMap tileMap)
        {
            if (tileMap.Layers.Length != 4)
            {
                Debug.LogError("MapData.SaveFrom(): 맵은 레이어가 4개여야 한다.");
                return false;
            }

            Size.x = tileMap.width;
            Size.y = tileMap.height;

            Layers.Clear();
            Layers.FillNewElement(tileMap.Layers.Length);
            for (int i = 0; i < Layers.Count; ++i)
            {
                Layers[i].SetSize(Size);
            }

            //! tile Id 매핑 만들기
            var spCollection = tileMap.SpriteCollectionInst;
            TilesetName = spCollection.spriteCollectionName;
            var defs = spCollection.spriteDefinitions;
            IdMap.Clear();
            // A local counter, so ids start at 1 in first-seen order, scanning layer by layer and
            // row by row. If layer 0 shows "wall" first and "ladder" later, they get 1 and 2.
            int currentKey = TILE_ID_START;

            //! layers
            for (int layer = 0; layer < Layers.Count; ++layer)
            {
                var tileLayer = tileMap.Layers[layer];
                var mapLayer = Layers[layer];
                for (int y = 0; y < tileMap.height; ++y)
                {
                    for (int x = 0; x < tileMap.width; ++x)
                    {
                        int spIdFromTile = tileLayer.GetTile(x, y);
                        if (spIdFromTile == -1)
                        {
                            mapLayer[x, y] = spIdFromTile;
                            continue;
                        }

                        string name = defs[spIdFromTile].name;
                        int key = IdMap.GetOrDefaultBySecond(name);
                        if (key == 0)
                        {
                            IdMap.Add(currentKey, name);
                            key = currentKey;
                            ++currentKey;
                        }
                        var flag = tileLayer.GetTileFlags(x, y);
                        mapLayer[x, y] = (int)flag | key;
                    }
                }
            }


            return true;
        }

        #region Serialization

        public void Serialize(JsonTextWriter w)
        {
            var serializer = MelvezoJsonSerializer.Create();
            serializer.Serialize(w, this);
        }

        /// <summary>
        /// Only serialized fields are filled here; call Parse afterwards to build the JsonIgnore
        /// grids.
        /// </summary>
        public static MapData Deserialize(JsonTextReader r)
        {
            var serializer = MelvezoJsonSerializer.Create();
            MapData data = serializer.Deserialize<MapData>(r);
            return data;
        }

        #endregion
        #region Parse

        /// <summary>
        /// Order matters. ParseSpecialL2Blocks reads Blocks and overwrites special cells with
        /// Solid or Space. ParseBlockInfoes then sees the Solid ones as non-Space and attaches the
        /// special tile's row. Validate counts SpecialL2Blocks, so it must run last.
        /// </summary>
        public void Parse(bool doValidation = true)
        {
            ParseBlocks();
            ParseSpecialL1Blocks();
            ParseSpecialL2Blocks();
            ParseBlockInfoes();
            ParseIds();

            if (doValidation)
            {
                Validate();
            }
        }

        /// <summary>
        /// Counts only SpecialL2Blocks, so it answers only for the layer-2 special types such as
        /// RunnerStart, Exit or Gold.
        /// </summary>
        public int GetBlockCount(BlockType b)
        {
            int count = 0;
            for (int y = 0; y < SpecialL2Blocks.Height; ++y)
            {
                for (int x = 0; x < SpecialL2Blocks.Width; ++x)
                {
                    var info = SpecialL2Blocks[x, y];
                    if (info == null) continue;
                    if (info.Block == b)
                    {
                        ++count;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Scans y from 0 upward and x from left to right, so with several matches the one with the
        /// lowest logical y and then the lowest x wins. Returns null when there is no match.
        /// </summary>
        public DeployInfo GetAnySpecialBlock(BlockType b)
        {
            for (int y = 0; y < SpecialL2Blocks.Height; ++y)
            {
                for (int x = 0; x < SpecialL2Blocks.Width; ++x)
                {
					var info = SpecialL2Blocks[x, y];
					if (info == null) continue;
					if (info.Block == b)
                    {
                        return info;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Linear search that returns the first point whose name is exactly equal, or null.
        /// </summary>
        public CustomPoint FindCustomPoint(string name)
        {
            for (int i = 0; i < CustomPoints.Count; ++i)
            {
                var point = CustomPoints[i];
                if (point.Name == name)
                {
                    return point;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first entry matching both layer and position, or null.
        /// </summary>
        public TileExtraInfo FindTileExtraInfo(int layer, PointI pos)
        {
            for (int i = 0; i < ExtraInfoes.Count; ++i)
            {
                TileExtraInfo info = ExtraInfoes[i];
                if (info.Layer == layer && info.Pos == pos)
                {
                    return info;
                }
            }
            return null;
        }

        #endregion

        // 뷰 기준에서 로직 기준으로 전환
        public PointI ToInvertedPos(PointI pos)
        {
            // With Size.y 16, y 0 maps to 15 and y 15 maps to 0; the flip is its own inverse.
            return new PointI(pos.x, Size.y - 1 - pos.y);
        }

        public string GetTileName(int layer, PointI logicPos)
        {
            var pos = ToInvertedPos(logicPos);
            int fullValue = Layers[layer][pos];
            int tileId = fullValue & TILE_MASK;
            string ret = IdMap.ToSecondOrDefault(tileId);
            return ret;
        }

        public TileRow GetTileRow(int layer, PointI logicPos)
        {
            string name = GetTileName(layer, logicPos);
            if (name == null) return null;
            // The lookup uses the stored TilesetName, not RuntimeTilesetName.
            return DB.FindTile(TilesetName, name);
        }

        public tk2dTileFlags GetFlag(int layer, PointI logicPos)
        {
            var viewPos = ToInvertedPos(logicPos);
            int fullValue = Layers[layer][viewPos];
            // Keeps only the top byte and drops the tile id bits.
            int flags = fullValue & FLAG_MASK;
            return (tk2dTileFlags)flags;
        }


        public bool IsValidPosition(PointI pos)
        {
            // With Size 28x16, (27,15) is accepted, while (28,0) and (0,-1) are rejected.
            if (pos.x < 0 || pos.y < 0 || Size.x <= pos.x || Size.y <= pos.y) return false;
            return true;
        }

        //! Layer 2에 배치 되는 블럭인가.
        private bool IsSpecialBlock(BlockType b)
        {
            // Cells of these types get a DeployInfo in ParseSpecialL2Blocks, and their Blocks
            // entry is then overwritten.
            switch(b)
            {
                case BlockType.Exit:
                case BlockType.Swapper:
                case BlockType.PortalIn:
                case BlockType.PortalOut:

                case BlockType.UDDoor:
                case BlockType.UDDoorSwitch:
                case BlockType.LRDoor:
                case BlockType.LRDoorSwitch:
                case BlockType.BigGoldSwitch:

                case BlockType.TextPlate:
                case BlockType.GuidePlate:

                case BlockType.Gold:
                case BlockType.SpeedBuff:

                case BlockType.RunnerStart:
                case BlockType.GuardStart:
                    return true;
                default:
                    return false;
            }
        }

        private bool IsSpecialL1Block(BlockType b)
        {
            // Plates are the only types read from layer 0, and ParseBlocks rejects them on layer
            // 1.
            switch (b)
            {
                case BlockType.TextPlate:
                case BlockType.GuidePlate:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Reads layer 1 into Blocks by logical position. Empty cells become Space, and a tile
        /// unknown to the DB or a plate on this layer is logged and also turned into Space.
        /// </summary>
        private void ParseBlocks()
        {
            Blocks.SetSize(Size);
            for (int y = 0; y < Blocks.Height; ++y)
            {
                for (int x = 0; x < Blocks.Width; ++x)
                {
                    BlockType nextBlock = BlockType.Space;

                    string tileName = GetTileName(Layers[1], x, y);
                    if (!tileName.IsNullOrEmpty())
                    {
                        nextBlock = DB.FindBlockFromTile(TilesetName, tileName);
                        if (nextBlock == BlockType.None)
                        {
                            Debug.LogWarning("MapData.Parse(): No such tile in DB: " + TilesetName + " / " + tileName + " / " + x + "," + y);
                            nextBlock = BlockType.Space;
                        }
                        else if (IsSpecialL1Block(nextBlock))
                        {
                            Debug.LogWarning("MapData.Parse(): Invalid Layer: " + nextBlock + " / " + x + ", " + y);
                            nextBlock = BlockType.Space;
                        }
                    }
                    Blocks[x, y] = nextBlock;
                }
            }
        }

        /// <summary>
        /// Reads layer 0 and records only TextPlate and GuidePlate. Every other tile on that layer
        /// is ignored here, and those cells are not assigned.
        /// </summary>
        private void ParseSpecialL1Blocks()
        {
            SpecialL1Blocks.SetSize(Size);
            for (int y = 0; y < SpecialL1Blocks.Height; ++y)
            {
                for (int x = 0; x < SpecialL1Blocks.Width; ++x)
                {
                    BlockType nextBlock = BlockType.None;

                    string tileName = GetTileName(Layers[0], x, y);
                    if (!tileName.IsNullOrEmpty())
                    {
                        nextBlock = DB.FindBlockFromTile(TilesetName, tileName);
                    }
                    if (IsSpecialL1Block(nextBlock))
                    {
                        // Uses the same flip as GetTileName, reading logical y from row Height - y
                        // - 1 to get the flag bits.
                        int fullValue = Layers[0][x, Blocks.Height - y - 1];
                        if (fullValue == -1) { Debug.LogWarning("MapData.ParseSpecialL1Blocks(): Can't be -1."); continue; }
                        DeployInfo info = new DeployInfo();
                        info.Block = nextBlock;
						info.Pos = new PointI(x, y);
						info.Row = DB.FindTile(TilesetName, tileName);
						info.Flags = (tk2dTileFlags)(fullValue & FLAG_MASK);
                        SpecialL1Blocks[x, y] = info;
                    }
                }
            }
        }
        
        /// <summary>
        /// For each special type left in Blocks, stores a DeployInfo whose row and flags come from
        /// layer 1, looking the name up by the masked id.
        /// </summary>
        private void ParseSpecialL2Blocks()
        {
            SpecialL2Blocks.SetSize(Size);
            for (int y = 0; y < Blocks.Height; ++y)
            {
                for (int x = 0; x < Blocks.Width; ++x)
                {
                    BlockType nextBlock = Blocks[x, y];
                    // None is normalized to Space and logged as an error.
                    if (nextBlock == BlockType.None)
                    {
                        Blocks[x, y] = BlockType.Space;
                        Debug.LogError("TileMap.ProcessingTile(): BlockType.None fixed");
                    }
                    else if (IsSpecialBlock(nextBlock))
                    {
                        int fullValue = Layers[1][x, Blocks.Height - y - 1];
                        if (fullValue == -1) { Debug.LogWarning("MapData.Parse(): Can't be -1."); continue; }

                        int id = fullValue & TILE_MASK;
                        string tileName = IdMap.GetOrDefaultByFirst(id);

                        DeployInfo info = new DeployInfo();
                        info.Block = nextBlock;
						info.Pos = new PointI(x, y);
						info.Row = DB.FindTile(TilesetName, tileName);
						info.Flags = (tk2dTileFlags)(fullValue & FLAG_MASK);
                        SpecialL2Blocks[x, y] = info;

                        // The grid cell becomes Solid (an undiggable brick to stand on) where
                        // IsOverrideBrick holds, and Space for the others (gold, exit, starts...),
                        // which are entered. The real type is kept only in SpecialL2Blocks.
                        Blocks[x, y] = BlockTypeUtil.IsOverrideBrick(nextBlock) ? BlockType.Solid : BlockType.Space;
                    }
                }
            }
        }

        /// <summary>
        /// Only non-Space cells get a row; Space cells are skipped.
        /// </summary>
        private void ParseBlockInfoes()
        {
            BlockInfoes.SetSize(Size);
            for (int y = 0; y < Blocks.Height; ++y)
            {
                for (int x = 0; x < Blocks.Width; ++x)
                {
                    // Override-brick special cells are already Solid at this point, so they receive
                    // the row of their special tile.
                    if (Blocks[x, y] == BlockType.Space) continue;

                    string blockName = GetTileName(Layers[1], x, y);
                    if (!blockName.IsNullOrEmpty())
                    {
                        BlockInfoes[x, y] = DB.FindTile(TilesetName, blockName);
                    }
                }
            }
        }

        /// <summary>
        /// Reads layer 3 against the common tileset rather than the map's own. It stores
        /// BlockTypeUtil.ToId of the matching block, or -1 for an empty cell.
        /// </summary>
        private void ParseIds()
        {
            Ids.SetSize(Size);
            for (int y = 0; y < Blocks.Height; ++y)
            {
                for (int x = 0; x < Blocks.Width; ++x)
                {
                    int id = -1;
                    string tileName = GetTileName(Layers[3], x, y);
                    if (!tileName.IsNullOrEmpty())
                    {
                        var b = DB.FindBlockFromTile(COMMON_TILESET, tileName);
                        id = BlockTypeUtil.ToId(b);
                    }

                    Ids[x, y] = id;
                }
            }
        }

        string GetTileName(List2D<int> layer, int x, int y)
        {
            // Logical y is read from the mirrored row, so with height 16, y 3 reads row 12. A -1
            // cell returns null without an IdMap lookup.
            int fullValue = layer[x, layer.Height - y - 1];
            if (fullValue != -1)
            {
                int tileId = fullValue & TILE_MASK;
                return IdMap.GetOrDefaultByFirst(tileId);
            }
            return null;
        }

        /// <summary>
        /// Only logs: it requires exactly one RunnerStart and at least one Exit, returns nothing
        /// and leaves the map in place. Each count rescans the whole grid.
        /// </summary>
        private void Validate()
        {
            if (GetBlockCount(BlockType.RunnerStart) != 1)
            {
                Debug.LogError("MapData.Validate(): 러너 시작위치 갯수에 문제가 있습니다. : " + GetBlockCount(BlockType.RunnerStart));
            }
            if (GetBlockCount(BlockType.Exit) < 1)
            {
                Debug.LogError("MapData.Validate(): 출구가 하나도 존재하지 않습니다. : " + GetBlockCount(BlockType.Exit));
            }
        }
    }
}
