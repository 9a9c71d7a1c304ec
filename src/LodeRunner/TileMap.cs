/*
 * Loads a stage's tile map and builds its view. Setup takes map data from the last test-play edit
 * slot, a stored random or daily map, or a bundled resource for the stage number, then copies the
 * block grid into Blocks. SetupView spawns pooled sprites into three z-offset layers, plus lights
 * and particle effects named by each tile's table row. Gameplay code reads Blocks. Message
 * handlers change the view: doors remove tiles below them, melt-gun hits hide a layer 1 tile and
 * spawn a melting sprite and a Hole, filled holes restore the tile, and alarms switch on
 * alarm-only effects. OnCleanup returns everything to the pool.
 */
using Melvezo;
using LodeRunner.Common;
using LodeRunner.Model;
using Newtonsoft.Json;
using static LodeRunner.Runner;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LodeRunner
{
    public class TileMap : EntityBase
    {
        /// <summary>
        /// FindSpritePos returns this when a sprite is not in layer 1; its negative coordinates lie
        /// outside any grid.
        /// </summary>
        public static readonly PointI INVALID_POS = new PointI(-100, -100);

        public const string MATERIAL_SPOTLIGHT_TILE = "Mat_SpotlightTile";
        private const string LAYER_LIGHT = "Layer Light";
        private const string LAYER_MELTING = "Layer Melting";

        public MapData          Data;
        /// <summary>
        /// Blocks is a copy of Data.Blocks. The bounds-checked queries below read it, and Hole
        /// entities are spawned with it.
        /// </summary>
        public List2D<BlockType>Blocks = new List2D<BlockType>();

        /// <summary>
        /// Counted from the Gold blocks each time data is loaded.
        /// </summary>
        public int              GoldCount   { get; private set; }

        [Injection]
        UserMapStorageModule    userMapStorage;

        [Injection]
        LightEnv                lightEnv;

        Transform               tileMapTr;
        tk2dSpriteCollectionData spCol;

        /// <summary>
        /// Three sprite grids indexed 0 to 2, each sized to Data.Size. A null cell means no tile
        /// was deployed there or it was removed.
        /// </summary>
        List<List2D<tk2dSprite>> layers = new List<List2D<tk2dSprite>>();

        List<Light>             lights = new List<Light>();
        Transform               lightLayerTr;

        List<ParticleFX>        particleFxs = new List<ParticleFX>();

        Material                meltingMat;
        Transform               meltingLayerTr;


        #region EntityBase overrides
        /// <summary>
        /// Test-play stages need the app to be in test play and read the last edited slot. Random
        /// and daily stages read a stored map. Parsed user maps pass through StageDecorator before
        /// loading, and any stage without a user map loads its numbered resource. Every failed step
        /// returns before SetupView and EndSetup.
        /// </summary>
        public void Setup(int stageNumber)
        {
            BeginSetup();

            UserMap userMap = null;

            if (DB.IsTestPlayStage(stageNumber))
            {
                if (AppStateModule.IsTestPlay() == false)
                    return;

                int slotNumber = AppStateModule.GetLastEditSlotNumber();
                userMap = userMapStorage.LoadFrom(slotNumber);
                if (userMap == null || string.IsNullOrEmpty(userMap.Data))
                    return;
            }
            else if (DB.IsRandomStage(stageNumber) || DB.IsDailyStage(stageNumber))
            {
                userMap = Storage.GetUserMap(stageNumber);
                if (userMap == null || string.IsNullOrEmpty(userMap.Data))
                    return;
            }

            // userMap is still null only for stages that are neither test-play, random nor daily,
            // so those take the resource path.
            if (userMap != null)
            {
                MapData mapData = MapDataUtility.Parse(userMap.Data);
                if (mapData == null)
                    return;

                // Only user maps are decorated here; resource maps are prepared by
                // Data.Parse(true) inside LoadData(int).
                mapData = StageDecorator.DecorateAll(mapData);

                if (LoadData(mapData) == false)
                    return;
            }
            else
            {
                if (LoadData(stageNumber) == false)
                    return;
            }

            SetupView();

            EndSetup();
        }
        /// <summary>
        /// Particles and lights are spawned under lightLayerTr, so they go back to the pool before
        /// that transform is cleaned up. Tile sprites are despawned before tileMapTr.
        /// </summary>
        protected override void OnCleanup()
        {
            Smart.Cleanup(ref meltingMat);
            Smart.Cleanup(ref meltingLayerTr);

            for (int i = 0; i < particleFxs.Count; ++i)
                PrefabPool.Despawn(particleFxs[i].Particles);
            particleFxs.Clear();

            for (int i = 0; i < lights.Count; ++i)
                PrefabPool.Despawn(lights[i].Sprite);
            lights.Clear();
            Smart.Cleanup(ref lightLayerTr);

            for (int i = 0; i < layers.Count; ++i)
            {
                var layer = layers[i];
                PrefabPool.DespawnAll(layer.RawList);
                layer.Clear();
            }
            layers.Clear();
            
            Smart.Cleanup(ref tileMapTr);
            spCol = null;
            Blocks.Clear();

            Data = null;
        }
        #endregion

        /// <summary>
        /// Positions outside the grid read as BlockType.None instead of throwing, so callers can
        /// probe neighbours past the edge.
        /// </summary>
        public BlockType GetBlock(PointI pos)
        {
            if (Blocks.IsInside(pos) == false)
                return BlockType.None;

            return Blocks[pos];
        }

        /// <summary>
        /// The bounds check uses Blocks, but the read is from Data.BlockInfoes, so both grids are
        /// indexed by the same position.
        /// </summary>
        public TileRow GetTileInfo(PointI pos)
        {
            if (Blocks.IsInside(pos) == false)
                return null;

            return Data.BlockInfoes[pos];
        }

        public bool IsBar(PointI pos)
        {
            if (Blocks.IsInside(pos) == false)
                return false;

            return (Blocks[pos] == BlockType.Bar);
        }
        public bool IsHole(PointI pos)
        {
            if (Blocks.IsInside(pos) == false)
                return false;

            return (Blocks[pos] == BlockType.Hole);
        }

        #region Message Handlers
        [Handler]
        void Handler(UDDoor.Positioned msg)
        {
            // The door removes the tiles in the cell below it from layers 1 and 2 and nulls those
            // cells, so later lookups find no sprite there; layer 0 stays.
            PointI targetPos = msg.Pos.NextBottom;
            for (int layerIdx = 1; layerIdx <= 2; ++layerIdx)
                if (layers[layerIdx][targetPos] != null)
                {
                    PrefabPool.Despawn(layers[layerIdx][targetPos]);
                    layers[layerIdx][targetPos] = null;
                }
        }

        [Handler]
        void Handler_MeltGunFired(MeltGunFired msg)
        {
            // A failed shot changes no tile or block and only plays a fizzle effect.
            if (msg.Success == false)
            {
                PlayFizzleEffect(msg.Pos, msg.IsLeft);
                return;
            }
            
            // The layer 1 sprite is hidden rather than despawned, so Hole.Filled can reactivate
            // the same object. CreateMeltingTile copies its sprite id.
            tk2dSprite tile = layers[1][msg.Pos];
            tile.SetActive(false);

            ProgressMaskedSprite hole = CreateMeltingTile(msg.Pos);
            EntityPool<Hole>.Spawn(Blocks, hole, msg.Pos);
        }

        [Handler]
        void Handler(Hole.Filled msg)
        {
            tk2dSprite tile = layers[1][msg.Pos];
            tile.SetActive(true);
        }

        [Handler]
        void Handler(StageDirector.CueAlarm msg)
        {
            // Alarm lights and particles are created inactive. This cue turns them on, and no
            // handler here turns them off again.
            for (int i = 0; i < lights.Count; ++i)
            {
                var light = lights[i];
                if (light.Info.Alarm)
                    light.Sprite.SetActive(true);
            }

            for (int i = 0; i < particleFxs.Count; ++i)
            {
                var pfx = particleFxs[i];
                if (pfx.Info.Alarm)
                    pfx.Particles.SetActive(true);
            }
        }
        #endregion
        
        /// <summary>
        /// The stage row gives the resource name. Parse(true) must run before Blocks and GoldCount
        /// are read from Data.
        /// </summary>
        bool LoadData(int stageNumber)
        {
            StageRow stage = DB.FindStage(stageNumber);

            string json = ResourcesEx.LoadTextResource(stage.TileMap);
            if (json.IsNullOrEmpty())
            {
                Debug.LogError("TileMap.Setup(): Can't find the TileMap file:" + stage.TileMap);
                return false;
            }

            using (StringReader p = new StringReader(json))
            using (JsonTextReader r = new JsonTextReader(p))
            {
                Data = MapData.Deserialize(r);
                Data.Parse(true);
                Blocks.CopyFrom(Data.Blocks);
                GoldCount = Data.GetBlockCount(BlockType.Gold);
            }

            return true;
        }

        /// <summary>
        /// Takes data that is already parsed and decorated, unchanged. Null reports failure.
        /// </summary>
        bool LoadData(MapData mapData)
        {
            if (mapData == null)
                return false;

            Data = mapData;
            Blocks.CopyFrom(Data.Blocks);
            GoldCount = Data.GetBlockCount(BlockType.Gold);

            return true;
        }

        /// <summary>
        /// The tileset is looked up by RuntimeTilesetName; if it is missing, no layers or
        /// transforms are created. The light layer sits at z -5. The melting layer at -1.5 lies
        /// between layer 1 at -1 and layer 2 at -2. Only layers 1 and 2 receive the spotlight
        /// material, after they are populated.
        /// </summary>
        void SetupView()
        {
            spCol = tk2dSystem.LoadResourceByName<tk2dSpriteCollectionData>(Data.RuntimeTilesetName);
            if (spCol == null)
            {
                Debug.LogError("TileMap.Setup(): Can't find the Tileset: " + Data.TilesetName);
                return;
            }


            // Runs before ApplySpotlightMaterial so the shared spotlight material already holds
            // the tileset's first texture.
            PrepareMaterial();

            // Creates exactly three grids, matching the fixed indices 0 to 2 used by PopulateTile
            // and the handlers.
            layers.FillNewElement(3);
            for (int i = 0; i < layers.Count; ++i)
            {
                var layer = layers[i];
                layer.SetSize(Data.Size);
            }

            tileMapTr = TransformEx.Create("TileMap", "2DRoot");

            lightLayerTr = TransformEx.Create(LAYER_LIGHT, tileMapTr);
            lightLayerTr.localPosition = new Vector3(0f, 0f, -5f);

            meltingLayerTr = TransformEx.Create(LAYER_MELTING, tileMapTr);
            meltingLayerTr.localPosition = new Vector3(0f, 0f, -1.5f);

            Transform layer0Tr = CreateLayer(0, tileMapTr);
            PopulateTile(0, layer0Tr);

            Transform layer1Tr = CreateLayer(1, tileMapTr);
            PopulateTile(1, layer1Tr);
            ApplySpotlightMaterial(layer1Tr);

            Transform layer2Tr = CreateLayer(2, tileMapTr);
            PopulateTile(2, layer2Tr);
            ApplySpotlightMaterial(layer2Tr);
        }

        void PrepareMaterial()
        {
            Material mat = MaterialEx.LoadPathManaged(MATERIAL_SPOTLIGHT_TILE, "Tileset");
            mat.SetTexture("_MainTex", spCol.textures[0]);
        }

        Transform CreateLayer(int layerIndex, Transform parentTr)
        {
            Transform layerTr = TransformEx.Create(string.Format("Layer {0}", layerIndex), parentTr);
            // Each index moves the layer one unit further negative in z: layer 0 at 0, layer 1 at
            // -1, layer 2 at -2.
            layerTr.localPosition = new Vector3(0f, 0f, layerIndex * -1f);

            return layerTr;
        }

        void PopulateTile(int layerIndex, Transform layerTr)
        {
            // These substitute names are looked up once per layer from the current tileset's
            // table.
            string defaultBrickTileName   = FindTileByEditorAttr("DefaultBrick");
            string defaultBackStandTileName = FindTileByEditorAttr("DefaultBackStand");
            string textPlateTileName    = FindTileByType(BlockType.TextPlate);

            var layer = layers[layerIndex];
            for (int x = 0; x < layer.Width; ++x)
            {
                for (int y = 0; y < layer.Height; ++y)
                {
                    // Layer 1 leaves Space cells empty even when the source layer holds a tile
                    // there.
                    if (layerIndex == 1 && Blocks[x, y] == BlockType.Space)
                        continue;

                    tk2dTileFlags tileFlag;
                    string tileName = GetTileNameAndFlag(layerIndex, x, y, out tileFlag);
                    if (tileName == null)
                        continue;

                    tk2dSprite tile = null;
                    // Layer 1 cells whose special deploy info is an override brick show the
                    // default brick, and layer 0 text plates show the default back stand. The
                    // light and particle lookups below still use the original tileName.
                    if (layerIndex == 1 && IsOverridedBrick(x, y))
                        tile = CreateTileUnit(layerTr, string.Format("{0:D3} x {1:D3}", x, y), defaultBrickTileName);
                    else if (layerIndex == 0 && tileName == textPlateTileName)
                        tile = CreateTileUnit(layerTr, string.Format("{0:D3} x {1:D3}", x, y), defaultBackStandTileName);
                    else
                        tile = CreateTileUnit(layerTr, string.Format("{0:D3} x {1:D3}", x, y), tileName);

                    DeplyTile(tile, x, y, tileFlag);
                    // The sprite is stored by map cell so handlers can address it later by
                    // position.
                    layer[x, y] = tile;

                    var tileInfo = DB.FindTile(Data.TilesetName, tileName);
                    if (tileInfo != null && !tileInfo.Light.IsNullOrEmpty())
                        CreateLight(tileInfo.Light, x, y, tileFlag);

                    if (tileInfo != null && !tileInfo.Particle.IsNullOrEmpty())
                        CreateParticleFX(tileInfo.Particle, x, y, tileFlag);
                }
            }
        }

        /// <summary>
        /// Source rows are stored in the opposite vertical order, so y is flipped: with height 20,
        /// y = 0 reads row 19. The low 24 bits are the id looked up in IdMap, and the high 8 bits
        /// are returned as tk2d tile flags. A value of -1 or an unknown id yields null, and the
        /// caller skips the cell.
        /// </summary>
        string GetTileNameAndFlag(int layerIndex, int x, int y, out tk2dTileFlags flag)
        {
            flag = 0;

            List2D<int> srcLayer = Data.Layers[layerIndex];
            int tileValue = srcLayer[x, srcLayer.Height - y - 1];
            if (tileValue == -1)
                return null;

            int tileId = tileValue & 0x00ffffff;
            string tileName = Data.IdMap.GetOrDefaultByFirst(tileId);
            if (tileName.IsNullOrEmpty())
            {
                Debug.LogWarning("TileMap.GetTileNameAndFlag(): Can't find the TileName: " + tileId);
                return null;
            }

            flag = (tk2dTileFlags)(tileValue & unchecked((int)0xff000000));

            return tileName;
        }

        void ApplySpotlightMaterial(Transform layerTr)
        {
            Material mat = MaterialEx.LoadPathManaged(MATERIAL_SPOTLIGHT_TILE, "Tileset");
            layerTr.SetSharedMaterialRecursive(mat);
        }

        tk2dSprite CreateTileUnit(Transform parentTr, string objName, string tileName)
        {
            GameObject obj = PrefabPool.Spawn("TileUnit", parentTr, objName);
            obj.SetLayer("2D");

            tk2dSprite sprite = obj.GetComponent<tk2dSprite>();
            sprite.SetSprite(spCol, tileName);

            return sprite;
        }

        /// <summary>
        /// Every tile gets lightEnv's dark colour. Sprites without an animator apply the flip flags
        /// and shift one cell along each flipped axis; for example, FlipX at (3,5) is placed at
        /// TileToWorld(4,5). Animated sprites ignore the flags and sit at their own cell.
        /// </summary>
        void DeplyTile(tk2dSprite sprite, int x, int y, tk2dTileFlags tileFlag)
        {
            // Deploy scale
            float scale = 1f;
            sprite.scale = new Vector3(scale, scale, 1f);

            // Deploy color
            sprite.color = lightEnv.DarkColor;

            // Deploy position
            Transform tr = sprite.transform;

            if (tr.GetComponent<tk2dSpriteAnimator>() == null)
            {
                bool flipX = ((tileFlag & tk2dTileFlags.FlipX) != 0);
                bool flipY = ((tileFlag & tk2dTileFlags.FlipY) != 0);
                sprite.FlipX = flipX;
                sprite.FlipY = flipY;
                tr.localPosition = Coordinates.TileToWorld(x + (flipX ? 1 : 0), y + (flipY ? 1 : 0), 0f);
            }
            else
            {
                tr.localPosition = Coordinates.TileToWorld(x, y, 0f);
            }

            // Setup order
            var renderer = sprite.GetComponent<Renderer>();
            renderer.SetOrderFromZ(-10f);

            // Activate
            sprite.SetActive(true);
        }

        /// <summary>
        /// Scans layer 1 row by row and returns the first matching cell, so the cost grows with the
        /// map area.
        /// </summary>
        PointI FindSpritePos(tk2dSprite sprite)
        {
            List2D<tk2dSprite> layer = layers[1];
            for (int y = 0; y < layer.Height; ++y)
                for (int x = 0; x < layer.Width; ++x)
                    if (layer[x, y] == sprite)
                        return new PointI(x, y);

            return INVALID_POS;
        }

        /// <summary>
        /// Only Data.SpecialL2Blocks decides an override; a null entry means the cell keeps its own
        /// tile.
        /// </summary>
        bool IsOverridedBrick(int x, int y)
        {
            MapData.DeployInfo info = Data.SpecialL2Blocks[x, y];
            return info != null && BlockTypeUtil.IsOverrideBrick(info.Block);
        }

        /// <summary>
        /// Returns the first tile whose EditorAttr matches, in dictionary order. Returns null if
        /// the tileset is unknown or nothing matches.
        /// </summary>
        string FindTileByEditorAttr(string attr)
        {
            Dictionary<string, TileRow> dic = DB.TilesetToTiles.GetOrDefault<string, Dictionary<string, TileRow>>(Data.TilesetName);
            if (dic == null)
                return null;

            foreach (var p in dic)
            {
                if (p.Value.EditorAttr == attr)
                    return p.Value.TileName;
            }

            return null;
        }

        /// <summary>
        /// Same search as FindTileByEditorAttr, matching on block type instead.
        /// </summary>
        string FindTileByType(BlockType b)
        {
            Dictionary<string, TileRow> dic = DB.TilesetToTiles.GetOrDefault<string, Dictionary<string, TileRow>>(Data.TilesetName);
            if (dic == null)
                return null;

            foreach (var p in dic)
            {
                if (p.Value.Block == b)
                    return p.Value.TileName;
            }

            return null;
        }

        /// <summary>
        /// An unknown light name logs an error and adds nothing. When a flag is set, the offset is
        /// mirrored against 48 horizontally or 64 vertically, then divided by those values and
        /// added to the cell. For example, offset (12,16) with FlipX becomes (36,16), then
        /// (0.75,0.25), so cell (3,5) maps to (3.75,5.25). Alarm lights start inactive.
        /// </summary>
        void CreateLight(string lightName, int x, int y, tk2dTileFlags tileFlag)
        {
            Light light = new Light();
            light.Name = lightName;
            light.Info = DB.TileLightTable[lightName];
            if(light.Info == null)
            {
                Debug.LogError("TileMap.CreateLight(): Can't find the TileLight: " + lightName);
                return;
            }


            GameObject obj = PrefabPool.Spawn("LightUnit", lightLayerTr, lightName);

            tk2dSprite sprite = obj.GetComponent<tk2dSprite>();
            sprite.SetSprite(light.Info.Texture);
            light.Sprite = sprite;

            Transform tr = obj.transform;
            tr.MakeDefault();


            Vector2 offset = light.Info.Offset;

            sprite.FlipX = ((tileFlag & tk2dTileFlags.FlipX) != 0);
            if (sprite.FlipX)
                offset.x = 48f - offset.x;

            sprite.FlipY = ((tileFlag & tk2dTileFlags.FlipY) != 0);
            if (sprite.FlipY)
                offset.y = 64f - offset.y;

            offset.Scale(new Vector2(1f / 48f, 1f / 64f));

            tr.localPosition = Coordinates.MapToWorld(new Vector2(x, y) + offset);


            obj.SetActive(!light.Info.Alarm);

            lights.Add(light);
        }

        /// <summary>
        /// Uses the same offset mirroring as CreateLight, but the particle object itself is not
        /// flipped. It is parented under the light layer, and alarm effects start inactive.
        /// </summary>
        void CreateParticleFX(string particleName, int x, int y, tk2dTileFlags tileFlag)
        {
            ParticleFX pfx = new ParticleFX();
            pfx.Name = particleName;

            pfx.Info = DB.TileParticleTable[particleName];
            if (pfx.Info == null)
            {
                Debug.LogError("TileMap.CreateParticleFX(): Can't find the TileLight: " + particleName);
                return;
            }


            GameObject obj = PrefabPool.Spawn("Presets/" + pfx.Info.Particle, lightLayerTr, particleName);
            pfx.Particles = obj.GetComponent<ParticlePlayground.PlaygroundParticlesC>();
            ApplyDarkToDefaultLayer(pfx.Particles.transform);


            Transform tr = obj.transform;
            tr.MakeDefault();

            Vector2 offset = pfx.Info.Offset;

            if ((tileFlag & tk2dTileFlags.FlipX) != 0)
                offset.x = 48f - offset.x;

            if ((tileFlag & tk2dTileFlags.FlipY) != 0)
                offset.y = 64f - offset.y;

            offset.Scale(new Vector2(1f / 48f, 1f / 64f));

            tr.localPosition = Coordinates.MapToWorld(new Vector2(x, y) + offset);


            obj.SetActive(!pfx.Info.Alarm);

            particleFxs.Add(pfx);
        }

        /// <summary>
        /// Walks the whole child hierarchy. Only particle renderers on the "Default" sorting layer
        /// get the dark colour, through a shared material property.
        /// </summary>
        void ApplyDarkToDefaultLayer(Transform tr)
        {
            ParticlePlayground.PlaygroundParticlesC pc = tr.GetComponent<ParticlePlayground.PlaygroundParticlesC>();
            if (pc != null && pc.particleSystemRenderer.sortingLayerName == "Default")
                pc.SetSharedMaterialProperty("_Color", lightEnv.DarkColor);

            for (int i = 0; i < tr.childCount; ++i)
                ApplyDarkToDefaultLayer(tr.GetChild(i));
        }

        /// <summary>
        /// The base melting material is created once and reused until cleanup. Each melting sprite
        /// gets its own Material copy, so changing one sprite's material leaves the others
        /// unchanged. The z of -1.5 matches the melting layer.
        /// </summary>
        ProgressMaskedSprite CreateMeltingTile(PointI pos)
        {
            if (meltingMat == null)
            {
                meltingMat = ResourcesEx.Instantiate<Material>("Mat_MeltingTile");
                meltingMat.SetTexture("_MainTex", spCol.textures[0]);
            }

            string objName = string.Format("{0:D3} x {1:D3}", pos.x, pos.y);

            GameObject obj = PrefabPool.Spawn("MeltingTile", meltingLayerTr, objName);
            ProgressMaskedSprite sprite = obj.GetComponent<ProgressMaskedSprite>();

            tk2dSprite origTile = layers[1][pos];
            sprite.SetSprite(spCol, origTile.spriteId);
            sprite.color = lightEnv.DarkColor;

            float scale = 1f;
            sprite.scale = new Vector3(scale, scale, 1f);
            sprite.SetMaterial(new Material(meltingMat));

            Transform tr = obj.transform;
            tr.localPosition = Coordinates.TileToWorld(pos.x, pos.y, -1.5f);

            obj.SetActive(true);
            sprite.SetOrderFromZ(-10f);
            return sprite;
        }

        /// <summary>
        /// The effect variant depends on the block above the target: Brick or Solid plays the
        /// second fizzle. Otherwise the first fizzle plays, and its "Light" child shows only when
        /// the target cell is not Space.
        /// </summary>
        void PlayFizzleEffect(PointI pos, bool fromLeft)
        {
            Vector3 wpos = Coordinates.MapToWorld(pos.ToVector2() + Coordinates.TILE_BOTTOM_OFFSET, -1f);

            ParticlePlayground.PlaygroundParticlesC fx;
            PointI topPos = pos.NextTop;
            BlockType topBlock = Blocks[topPos];
            if (topBlock == BlockType.Brick || topBlock == BlockType.Solid)
            {
                fx = PlaygroundEx.Play("FX_MeltTile_Fizzle2", wpos);
            }
            else
            {
                fx = PlaygroundEx.Play("FX_MeltTile_Fizzle", wpos);

                var pc = fx.transform.FindChildByName<ParticlePlayground.PlaygroundParticlesC>("Light");
                BlockType bl = Blocks[pos];
                pc.SetActive(bl != BlockType.Space);
            }
            fx.SetSharedMaterialPropertyRecursive("_Color", lightEnv.DarkColor);
        }

        /// <summary>
        /// Keeps a light's table row and its spawned sprite together, so the alarm cue and cleanup
        /// can reach the sprite.
        /// </summary>
        class Light
        {
            public string           Name;
            public TileLightRow     Info;
            public tk2dSprite       Sprite;
        }

        /// <summary>
        /// Holds the same pairing for particle effects.
        /// </summary>
        class ParticleFX
        {
            public string                       Name;
            public TileParticleRow              Info;
            public ParticlePlayground.PlaygroundParticlesC Particles;
        }
    }
}
