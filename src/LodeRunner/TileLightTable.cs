using System;
using System.Collections.Generic;
using UnityEngine;
using Melvezo;

namespace LodeRunner
{
    public class TileLightRow
    {
        public string Id;
        /// <summary>
        /// Sprite name of the light.
        /// </summary>
        public string Texture;
        /// <summary>
        /// Pixels within a 48x64 tile, written "x|y".
        /// </summary>
        public Vector2 Offset;
        /// <summary>
        /// Alarm lights stay hidden until the alarm goes off.
        /// </summary>
        public bool Alarm;
    }

    /// <summary>
    /// Lights attached to tiles (TileRow.Light names a row).
    /// </summary>
    public class TileLightTable : Melvezo.TableLoader
    {
        public List<TileLightRow> Rows = new List<TileLightRow>();
        public Dictionary<string, TileLightRow> IdMap = new Dictionary<string, TileLightRow>();

        const string FIRST_LINE = "ID,Texture,Offset,Alarm";
        const string SECOND_LINE = "TYPE,string,Vector2,bool";

        public bool LoadCSV(string resourcesPath)
        {
            Rows.Clear();
            IdMap.Clear();

            string[] lines = LoadCSV(resourcesPath, FIRST_LINE, SECOND_LINE);
            if (lines == null)
                return false;

            for (int i = 2; i < lines.Length; i++)
            {
                string line = lines[i];
                string[] columns = ParseLine(line);

                var data = new TileLightRow();
                data.Id = columns[0];
                data.Texture = columns[ColumnIndices[1]];
                data.Offset = ReadVector2(columns[ColumnIndices[2]]);
                data.Alarm = bool.Parse(columns[ColumnIndices[3]]);

                Rows.Add(data);
                if (!IdMap.TryAdd(data.Id, data))
                {
                    Debug.LogWarning("TileLightTable.LoadCSV(): Id Conflict: " + data.Id);
                }
            }

            return true;
        }

        public TileLightRow this[string id] { get { return IdMap.GetOrDefault(id); } }
    }
}
