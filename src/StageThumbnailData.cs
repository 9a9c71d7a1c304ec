/*
 * Packs stage previews into one texture atlas, one pixel per map tile. Each preview gets a slot,
 * and slots sit left to right in rows of equal height; rows are stacked by increasing y with a
 * one-pixel margin between them. AddStage loads or receives map data, then reuses the slot already
 * stored under the key or allocates a new one, and paints the map into it. GetDimensions turns a
 * slot into normalized texture coordinates. Unity serializes Rows but not the private lookup
 * dictionary, so OnAfterDeserialize rebuilds it from Rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melvezo;
using LodeRunner;
using LodeRunner.Model;
using Newtonsoft.Json;
using UnityEngine;

public class StageThumbnailData : ScriptableObject, ISerializationCallbackReceiver
{
    [Serializable]
    public class PreviewSlot
    {
        public string Name;
        public PointI Pos;
        public PointI Size;
    }
    [Serializable]
    public class PreviewRow
    {
        public PointI Pos;
        public PointI Size;
        public List<PreviewSlot> Slots = new List<PreviewSlot>();
    }
    #region 데이터 입력

    public Texture2D Texture;
    public Material Material;
    public PointI TextureSize;

    /// <summary>
    /// Gap kept between neighbouring slots in a row and between stacked rows.
    /// </summary>
    private readonly PointI margin = PointI.One;

    public List<PreviewRow> Rows = new List<PreviewRow>();
    /// <summary>
    /// Mirrors every slot in Rows by name; AddSlot and Clear keep both in step.
    /// </summary>
    private Dictionary<string, PreviewSlot> dic = new Dictionary<string, PreviewSlot>();

    public bool AddStage(string tileMap, int previewWidth, int previewHeight, bool apply = true)
    {
        var stage = ResourcesEx.LoadTextResource(tileMap);
        if (stage.IsNullOrEmpty())
            return false;

        DB.Initialize();
        MapData mapData;
        using (var textReader = new StringReader(stage))
        {
            using (var jsonReader = new JsonTextReader(textReader))
            {
                mapData = MapData.Deserialize(jsonReader);
                mapData.Parse(false);
            }

        }

        return AddStage(tileMap, mapData, previewWidth, previewHeight, apply);
    }

    public bool AddStage(string key, MapData mapData, int previewWidth, int previewHeight, bool apply = true)
    {
        // A known key reuses its slot and repaints it in place; otherwise a new slot is allocated.
        var slot = dic.GetOrDefault(key) ?? AddSlot(key, previewWidth, previewHeight);
        if (slot == null)
        {
            Debug.LogWarningFormat("새 슬롯을 추가할 공간이 없습니다. 슬롯을 생성하지 못함 : {0}", key);
            return false;
        }
        // Slot positions are fixed once allocated, so a key can only be redrawn at its original
        // size.
        if (slot.Size.x != previewWidth || slot.Size.y != previewHeight)
        {
            Debug.LogWarningFormat("기존 슬롯을 교체할 수 없습니다. 프리뷰 크기가 다름 : {0}", key);
            return false;
        }
        DrawPreview(slot, mapData, apply);

        return true;
    }
    #endregion

    #region 텍스쳐 생성

    public void Clear(bool apply)
    {
        // Keeps RGB but zeroes alpha, making every pixel transparent before the layout is
        // discarded.
        var pixels = Texture.GetPixels();
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i].a = 0;
        }
        Texture.SetPixels(pixels);

        if (apply)
            Texture.Apply();

        Rows.Clear();
        dic.Clear();
    }

    private void DrawPreview(PreviewSlot slot, MapData mapData, bool apply)
    {
        var pixels = Texture.GetPixels(slot.Pos.x, slot.Pos.y, slot.Size.x, slot.Size.y);
        // Centers the slot on the map, e.g. a 30x20 map with a 20x16 slot gives offset (5,2), so
        // slot pixel (0,0) samples tile (5,2). A map smaller than the slot gives a negative
        // offset, and pixels falling outside the map are cleared.
        var offset = (mapData.Size - new PointI(slot.Size.x, slot.Size.y)) / 2;
        for (int i = 0; i < slot.Size.x; i++)
        {
            for (int j = 0; j < slot.Size.y; j++)
            {
                var sPos = new PointI(i, j);
                var mPos = sPos + offset;
                if (mPos.x >= 0 && mPos.x <= mapData.Size.x - 1 && mPos.y >= 0 && mPos.y <= mapData.Size.y - 1)
                {
                    var tileRow = mapData.GetTileRow(1, mPos);

                    if (tileRow != null)
                    {
                        Color color;
                        if (GetColor(tileRow.Block, out color))
                        {
                            // Row-major index with slot width as stride, matching the block layout
                            // GetPixels returned.
                            pixels[sPos.y * slot.Size.x + sPos.x] = color;
                            continue;
                        }
                    }
                }
                // Reached for pixels outside the map, with no tile row, or whose block GetColor
                // rejects.
                pixels[sPos.y * slot.Size.x + sPos.x] = Color.clear;
            }
        }

        Texture.SetPixels(slot.Pos.x, slot.Pos.y, slot.Size.x, slot.Size.y, pixels);
        if (apply)
            Texture.Apply();
    }

    /// <summary>
    /// Ladder, bar and speed buff return false, so DrawPreview leaves them transparent; any type
    /// not listed gets the default grey-blue.
    /// </summary>
    private bool GetColor(BlockType blockType, out Color color)
    {
        switch (blockType)
        {
            case BlockType.Ladder:
            case BlockType.Bar:
            case BlockType.SpeedBuff:
                color = Color.white;
                return false;
            case BlockType.Exit:
                color = Color.white;
                break;
            case BlockType.Gold:
                color = (Color)new Color32(255, 194, 05, 255);
                break;
            case BlockType.GuardStart:
                color = (Color)new Color32(242, 76, 34, 255);
                break;
            case BlockType.RunnerStart:
                color = (Color)new Color32(0, 175, 253, 255);
                break;
            default:
                color = (Color)new Color32(86, 97, 107, 255);
                break;
        }
        return true;
    }

    /// <summary>
    /// Packs left u in x, bottom v in w, right u in z and top v in y. E.g. a 256x256 texture with a
    /// 32x16 slot at (0,0) gives x=0, w=0, z=0.125, y=0.0625. An unknown key yields the zero
    /// vector.
    /// </summary>
    public Vector4 GetDimensions(string key)
    {
        var dimensions = new Vector4();

        PreviewSlot slot;
        if (dic.TryGetValue(key, out slot))
        {
            dimensions.x = (float)slot.Pos.x / TextureSize.x;
            dimensions.w = (float)slot.Pos.y / TextureSize.y;
            dimensions.z = dimensions.x + (float)slot.Size.x / TextureSize.x;
            dimensions.y = dimensions.w + (float)slot.Size.y / TextureSize.y;
        }

        return dimensions;
    }

    public bool Exist(string key)
    {
        return dic.ContainsKey(key);
    }
    #endregion

    #region 슬롯 추가
    /// <summary>
    /// Tries every existing row of exactly this height first, then opens a new row; returns null
    /// when the texture has no room left.
    /// </summary>
    private PreviewSlot AddSlot(string key, int width, int height)
    {
        var rows = GetRows(height);

        for (int i = 0; i < rows.Count; i++)
        {
            var slot = AddSlot(rows[i], key, width, height);
            if (slot != null)
                return slot;
        }

        var row = AddRow(height);
        if (row != null)
        {
            return AddSlot(row, key, width, height);
        }

        return null;
    }

    private PreviewSlot AddSlot(PreviewRow row, string key, int width, int height)
    {
        // Places the slot after the last one plus the margin; rows always start at x 0.
        var x = row.Slots.Count == 0 ? 0 : row.Slots.LastElement().Pos.x + row.Slots.LastElement().Size.x + margin.x;
        // Strict comparison leaves the last column unused: in a 256-wide row a 32-wide slot fits
        // only while x is at most 223.
        if (x + width < row.Pos.x + row.Size.x)
        {
            var slot = new PreviewSlot()
            {
                Name = key,
                Pos = new PointI(x, row.Pos.y),
                Size = new PointI(width, height),
            };
            row.Slots.Add(slot);
            // Add throws on an existing key; AddStage only reaches here when the lookup missed.
            dic.Add(key, slot);

            return slot;
        }
        return null;
    }

    private PreviewRow AddRow(int height)
    {
        // Same stacking rule as slots, applied vertically to rows.
        var y = Rows.Count == 0 ? 0 : Rows.LastElement().Pos.y + Rows.LastElement().Size.y + margin.y;
        if (y + height < TextureSize.y)
        {
            var row = new PreviewRow()
            {
                Pos = new PointI(0, y),
                Size = new PointI(TextureSize.x, height),
            };
            Rows.Add(row);
            return row;
        }

        return null;
    }

    /// <summary>
    /// Only exact height matches qualify, so previews of different heights never share a row.
    /// </summary>
    private List<PreviewRow> GetRows(int height)
    {
        var list = new List<PreviewRow>();
        for (int i = 0; i < Rows.Count; i++)
        {
            if (Rows[i].Size.y == height)
                list.Add(Rows[i]);
        }
        return list;
    }

    #endregion

    #region 유니티 (역)직렬화 콜백

    public void OnBeforeSerialize()
    {
    }

    public void OnAfterDeserialize()
    {
        // On duplicate names the first slot found wins and later ones are only logged.
        dic.Clear();
        for (int i = 0; i < Rows.Count; i++)
        {
            for (int j = 0; j < Rows[i].Slots.Count; j++)
            {
                var slot = Rows[i].Slots[j];
                if (!dic.ContainsKey(slot.Name))
                {
                    dic.Add(slot.Name, slot);
                }
                else
                {
                    Debug.LogWarning("키 중복됨 " + slot.Name + " " + i + "/" + j);
                }
            }
        }
    }
    #endregion
}
