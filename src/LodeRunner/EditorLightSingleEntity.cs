/*
 * Base for single-cell light entities that also show one tile. SetupInternal loads the light
 * first, then the tile. The tile row is cached per concrete type, and the default back-stand tile
 * once for all subclasses. Reading from map data reruns setup with a null tile, then places the
 * entity and its light at the read position, and every move carries the light along.
 */
using Melvezo;
using LodeRunner.Model;
using System.Collections.Generic;

namespace LodeRunner
{
    public abstract class EditorLightSingleEntity : EditorLightEntity
    {
        protected static Dictionary<System.Type, TileRow> Tiles = new Dictionary<System.Type, TileRow>();

        /// <summary>
        /// Shared by all subclasses and looked up by editor attribute on the first InitTile that
        /// finds it null.
        /// </summary>
        protected static TileRow DefaultBackStand;

        protected EditorLightSingleEntity()
        {

        }

        protected TileRow Tile
        {
            get
            {
                return Tiles.GetOrDefault(GetType());
            }

            set
            {
                Tiles.AddOrUpdate(GetType(), value);
            }
        }

        protected override void OnCleanup()
        {

        }

        protected override bool OnRead(MapData mapData, PointI pos)
        {
            // Subclass OnSetup is called with a null tile here, so an override reached this way
            // must not rely on its argument.
            if (!OnSetup(null))
            {
                return false;
            }

            Pos = pos;

            SetLightPosition(Pos);
            return true;
        }

        protected override void OnMove()
        {
            SetLightPosition(Pos);
        }

        protected bool SetupInternal(BlockType blockType)
        {
            if (!InitLight(blockType))
            {
                return false;
            }

            if (!InitTile(blockType))
            {
                return false;
            }

            return true;
        }

        protected bool InitTile(BlockType blockType)
        {
            if (DefaultBackStand == null)
            {
                DefaultBackStand = DB.FindTileByEditorAttr(Map.Tileset, "DefaultBackStand");
                if (DefaultBackStand == null)
                {
                    return false;
                }
            }

            // The lookup runs once per type; a failed lookup leaves the tile null, so the next
            // setup tries again.
            if (Tile == null)
            {
                Tile = DB.FindTile(Map.Tileset, blockType);
                if (Tile == null)
                {
                    return false;
                }
            }

            Size = PointI.One;
            Map.SetTile(this, PointI.Zero, Layer.Ladder2, Tile);
            return true;
        }
    }
}
