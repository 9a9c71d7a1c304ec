/*
 * Helpers for level map data: reading and writing it as JSON, shifting its content within the
 * grid, copying or trimming an area into a new map, writing a single tile, and measuring the
 * bounding box of non-empty cells. A cell value of -1 means empty. Each shift first asks Moveable,
 * which uses GetContentsArea, so content is not pushed past the grid edge. Trimming also uses
 * GetContentsArea and then Copy, which writes through SetTile and so fills the new map's own tile
 * id map.
 */
using Melvezo;
using LodeRunner.Model;
using System;
using System.IO;
using UnityEngine;
using Newtonsoft.Json;

namespace LodeRunner
{
	public static class MapDataUtility
	{
		public static MapData Parse(string dataString)
		{
			// Null or empty input yields null rather than an empty map.
			if(string.IsNullOrEmpty(dataString))
			{
				return null;
			}

			MapData mapData;
			using(var sr = new StringReader(dataString))
			using(var reader = new JsonTextReader(sr))
			{
				mapData = MapData.Deserialize(reader);
				// Data with three layers gets a fourth layer, sized like layer 0 and filled with
				// -1, before Parse runs.
				if(mapData.Layers.Count == 3)
				{
					var layer = new List2D<int>();
					layer.SetSize(mapData.Layers[0].Size);
					layer.Fill(-1);
					mapData.Layers.Add(layer);
				}

				mapData.Parse();
			}
			return mapData;
		}

		public static string ToString(MapData mapData)
		{
			string dataString;
			using(var sw = new StringWriter())
			using(var writer = new JsonTextWriter(sw))
			{
				mapData.Serialize(writer);
				dataString = sw.ToString();
			}
			return dataString;
		}

		/// <summary>
		/// Mapを移動させる。
		/// </summary>
		public static void Move(MapData mapData, PointI offset)
		{
			// The horizontal and vertical shifts are checked and applied separately, so a move
			// whose x part fits but whose y part does not still moves along x.
			if(offset.x < 0)
			{
				ShiftLeft(mapData, Mathf.Abs(offset.x));
			}
			else if(offset.x > 0)
			{
				ShiftRight(mapData, offset.x);
			}

			if(offset.y < 0)
			{
				ShiftUp(mapData, Mathf.Abs(offset.y));
			}
			else if(offset.y > 0)
			{
				ShiftDown(mapData, offset.y);
			}
		}

		/// <summary>
		/// Mapが移動させられるかどうか。
		/// </summary>
		public static bool Moveable(MapData mapData, PointI offset)
		{
			PointI contentsOrigin, contentsSize;
			MapDataUtility.GetContentsArea(mapData, out contentsOrigin, out contentsSize);

			// Room on each side is the gap between the content bounding box and the grid edge.
			// Example: width 10 with content from x 2 and width 5 leaves 2 cells on the left and
			// 10 - (2 + 5) = 3 on the right, so -3 or +4 is refused.
			if(offset.x < 0 && Mathf.Abs(offset.x) > contentsOrigin.x)
			{
				//画面外に移動してしまう。
				return false;
			}
			else if(offset.x > 0 && offset.x > mapData.Size.x - (contentsOrigin.x + contentsSize.x))
			{
				//画面外に移動してしまう。
				return false;
			}

			if(offset.y < 0 && Mathf.Abs(offset.y) > contentsOrigin.y)
			{
				//画面外に移動してしまう。
				return false;
			}
			else if(offset.y > 0 && offset.y > mapData.Size.y - (contentsOrigin.y + contentsSize.y))
			{
				//画面外に移動してしまう。
				return false;
			}

			return true;
		}

		public static void ShiftLeft(MapData mapData, int offset = 1)
		{
			//移動できないなら何もしない。
			if(!Moveable(mapData, new PointI(-offset, 0)))
			{
				return;
			}

			var data = mapData.Layers;
			//空いたスペースを空っぽで埋めるため
			//左からやる。
			for(int x = 0; x < mapData.Size.x; x++)
			{
				// Walking x upward reads each source column x + offset before it is overwritten.
				// Example: width 5 and offset 2 give columns 0 to 2 the old columns 2 to 4 and set
				// columns 3 and 4 to -1 in every layer.
				var dx = x + offset;
				for(int y = 0; y < mapData.Size.y; y++)
				{
					if(dx < mapData.Size.x)
					{
						for(int i = 0; i < data.Count; i++)
						{
							data[i][x, y] = data[i][dx, y];
						}
					}
					else
					{
						for(int i = 0; i < data.Count; i++)
						{
							data[i][x, y] = -1;
						}
					}
				}
			}
		}

		public static void ShiftRight(MapData mapData, int offset = 1)
		{
			//移動できないなら何もしない。
			if(!Moveable(mapData, new PointI(offset, 0)))
			{
				return;
			}

			var data = mapData.Layers;
			//空いたスペースを空っぽで埋めるため
			//右からやる。
			for(int x = mapData.Size.x - 1; x > -1; x--)
			{
				// Walking down from the last column reads column x - offset before it is
				// overwritten; the first offset columns become -1.
				var dx = x - offset;
				for(int y = 0; y < mapData.Size.y; y++)
				{
					if(dx > -1)
					{
						for(int i = 0; i < data.Count; i++)
						{
							data[i][x, y] = data[i][dx, y];
						}
					}
					else
					{
						for(int i = 0; i < data.Count; i++)
						{
							data[i][x, y] = -1;
						}
					}
				}
			}
		}

		public static void ShiftUp(MapData mapData, int offset = 1)
		{
			//移動できないなら何もしない。
			if(!Moveable(mapData, new PointI(0, -offset)))
			{
				return;
			}

			var data = mapData.Layers;
			//空いたスペースを空っぽで埋めるため
			//上からやる。
			for(int y = mapData.Size.y - 1; y > -1; y--)
			{
				// In layer storage this moves content toward larger y indices, taking row y -
				// offset and clearing the lowest offset rows.
				var dy = y - offset;
				for(int x = 0; x < mapData.Size.x; x++)
				{
					if(dy > -1)
					{
						for(int i = 0; i < data.Count; i++)
						{
							data[i][x, y] = data[i][x, dy];
						}
					}
					else
					{
						for(int i = 0; i < data.Count; i++)
						{
							data[i][x, y] = -1;
						}
					}
				}
			}
		}

		public static void ShiftDown(MapData mapData, int offset = 1)
		{
			//移動できないなら何もしない。
			if(!Moveable(mapData, new PointI(0, offset)))
			{
				return;
			}

			var data = mapData.Layers;
			//空いたスペースを空っぽで埋めるため
			//下からやる。
			for(int y = 0; y < mapData.Size.y; y++)
			{
				// In layer storage this moves content toward smaller y indices; the last offset
				// rows become -1.
				var dy = y + offset;
				for(int x = 0; x < mapData.Size.x; x++)
				{
					if(dy < mapData.Size.y)
					{
						for(int i = 0; i < data.Count; i++)
						{
							data[i][x, y] = data[i][x, dy];
						}
					}
					else
					{
						for(int i = 0; i < data.Count; i++)
						{
							data[i][x, y] = -1;
						}
					}
				}
			}
		}

		/// <summary>
		/// 左上を（0, 0）とする (0, 0)から(size.x - 1, size.y - 1)で切り出す。
		/// </summary>
		public static MapData TrimCopy(MapData mapData)
		{
			PointI contentsOrigin, contentsSize;
			MapDataUtility.GetContentsArea(mapData, out contentsOrigin, out contentsSize);
			// The result is exactly the content bounding box, placed at (0, 0).
			return Copy(mapData, contentsOrigin, contentsSize, PointI.Zero, contentsSize);
		}

		public static MapData TrimCopy(MapData mapData, int marginLeft, int marginRight, int marginTop, int marginBottom)
		{
			PointI contentsOrigin, contentsSize;
			MapDataUtility.GetContentsArea(mapData, out contentsOrigin, out contentsSize);
			// Margins enlarge the result and offset the content. Example: content of size (4, 5)
			// with left 1, right 2, top 1 and bottom 0 gives a (7, 6) map with content starting at
			// (1, 1).
			return Copy(mapData, contentsOrigin, contentsSize, new PointI(marginLeft, marginTop), contentsSize + new PointI(marginLeft + marginRight, marginTop + marginBottom));
		}

		/// <summary>
		/// 指定された範囲でコピーする。
		/// </summary>
		public static MapData Copy(MapData mapData, PointI origin, PointI size)
		{
			return Copy(mapData, origin, size, PointI.Zero, size);
		}

		public static MapData Copy(MapData mapData, PointI fromOrigin, PointI fromSize, PointI toOrigin, PointI toSize)
		{
			// Builds a map of toSize with the same name, tileset and layer count, all cells -1,
			// then copies the fromSize block from fromOrigin to toOrigin. Cells that would land at
			// or beyond toSize are dropped by the breaks. Tiles go through SetTile, so the result
			// gets ids in its own id map.
			var result = new MapData();
			result.Name = mapData.Name;
			result.Size = toSize;
			result.TilesetName = mapData.TilesetName;
			result.Layers.Clear();
			result.Layers.FillNewElement(mapData.Layers.Count);

			var dataSize = result.Size;
			var data = result.Layers;
			for(int i = 0; i < data.Count; i++)
			{
				data[i].SetSize(dataSize);
				data[i].Fill(-1);
			}

			for(int x = 0; x < fromSize.x; x++)
			{
				if(toOrigin.x + x >= toSize.x)
				{
					break;
				}
				for(int y = 0; y < fromSize.y; y++)
				{
					if(toOrigin.y + y >= toSize.y)
					{
						break;
					}
					var offset = new PointI(x, y);
					var p = fromOrigin + offset;
					var resultPos = toOrigin + offset;
					for(int layerIndex = 0; layerIndex < data.Count; layerIndex++)
					{
						var tileName = mapData.GetTileName(layerIndex, p);
						var type = mapData.GetFlag(layerIndex, p);
						SetTile(result, layerIndex, resultPos, tileName, type);
					}

					//Extra info
					for(int i = 0; i < mapData.ExtraInfoes.Count; i++)
					{
						var extraInfo = mapData.ExtraInfoes[i];
						if(extraInfo.Pos == p)
						{
							var resultExtraInfo = new TileExtraInfo();
							resultExtraInfo.Layer = extraInfo.Layer;
							resultExtraInfo.Pos = resultPos;
							resultExtraInfo.TextId = extraInfo.TextId;
							result.ExtraInfoes.Add(resultExtraInfo);
						}
					}
				}
			}

			result.Parse();

			return result;
		}

		/// <param name="tileName">nullで空白</param>
		public static void SetTile(MapData mapData, int layer, PointI pos, string tileName, tk2dTileFlags flag)
		{
			// pos is converted to the stored layer orientation before writing.
			var invertedPos = mapData.ToInvertedPos(pos);
			if(tileName == null)
			{
				mapData.Layers[layer][invertedPos] = -1;
			}
			else
			{
				var index = mapData.IdMap.ToFirstOrDefault(tileName);
				// An id of 0 means the name is not registered yet; it then gets Count + 1, so ids
				// start at 1. The stored cell value is the flag bits ORed with that id.
				if(index == 0)
				{
					index = (mapData.IdMap.FirstToSecond.Count + 1);
					mapData.IdMap.Add(index, tileName);
				}
				mapData.Layers[layer][invertedPos] = (int)flag | index;
			}
		}

		public static void GetContentsArea(MapData mapData, out PointI contentsOrigin, out PointI contentsSize)
		{
			// Only layers 0 to 2 count as content. Min starts past the grid and max at -1, so an
			// empty 10 by 8 map returns origin (10, 8) and size (-10, -8).
			int minX = mapData.Size.x;
			int maxX = -1;
			int minY = mapData.Size.y;
			int maxY = -1;
			for(int x = 0; x < mapData.Size.x; x++)
			{
				for(int y = 0; y < mapData.Size.y; y++)
				{
					var p = new PointI(x, y);
					if(mapData.GetTileName(0, p) != null || mapData.GetTileName(1, p) != null || mapData.GetTileName(2, p) != null)
					{
						minX = Mathf.Min(minX, x);
						maxX = Mathf.Max(maxX, x);
						minY = Mathf.Min(minY, y);
						maxY = Mathf.Max(maxY, y);
					}
				}
			}
			contentsOrigin = new PointI(minX, minY);
			contentsSize = new PointI(maxX - minX + 1, maxY - minY + 1);
		}
	}
}
