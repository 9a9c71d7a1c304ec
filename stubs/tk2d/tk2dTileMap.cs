// Stand-in for 2D Toolkit's tile map (tk2dTileMap, tk2dRuntime.TileMap.Layer, tk2dTileFlags): layers hold tile ids and flags in arrays; draw nothing.
using UnityEngine;

[System.Flags]
public enum tk2dTileFlags
{
	None = 0x00000000,
	FlipX = 0x01000000,
	FlipY = 0x02000000,
	Rot90 = 0x04000000,
}

namespace tk2dRuntime.TileMap
{
	/// <summary>One layer of tiles: a sprite id (or -1 for empty) in the low bits and tk2dTileFlags in the top byte.</summary>
	public class Layer
	{
		const int FlagMask = unchecked((int)0xFF000000);
		readonly int width, height;
		readonly int[] tiles;

		public Layer(int width, int height)
		{
			this.width = width;
			this.height = height;
			tiles = new int[width * height];
			for (int i = 0; i < tiles.Length; ++i)
				tiles[i] = -1;
		}

		public int GetTile(int x, int y)
		{
			int raw = tiles[y * width + x];
			return raw == -1 ? -1 : raw & ~FlagMask;
		}

		public tk2dTileFlags GetTileFlags(int x, int y)
		{
			int raw = tiles[y * width + x];
			return raw == -1 ? tk2dTileFlags.None : (tk2dTileFlags)(raw & FlagMask);
		}
	}
}

public class tk2dTileMap : MonoBehaviour
{
	public int width = 128;
	public int height = 128;
	public tk2dSpriteCollectionData spriteCollection;
	[System.NonSerialized] tk2dRuntime.TileMap.Layer[] layers;

	public tk2dSpriteCollectionData SpriteCollectionInst { get { return spriteCollection; } }

	/// <summary>The layers, one empty layer of width x height when none were set.</summary>
	public tk2dRuntime.TileMap.Layer[] Layers
	{
		get { return layers ?? (layers = new[] { new tk2dRuntime.TileMap.Layer(width, height) }); }
		set { layers = value; }
	}
}
