/*
 * Loads tile settings from a CSV resource, one TileRow per line, into a list and a map keyed by
 * id. LoadCSV empties both collections, has the base loader check the header and type lines, and
 * then parses each data line, reading Block as a BlockType through ReadEnum. Rows are read back by
 * position through Count and the int indexer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Melvezo;

namespace LodeRunner
{
    public class TileRow
    {
        public string Id;
        public string Tileset;
        public string TileName;
        public BlockType Block;
        public string EditorAttr;
        public string PlayAttr;
        public string FloorAttr;
        public string Light;
        public string Particle;
    }

    /// <summary>
    /// Tile settings from CSV, one row per tile of a tileset. DB indexes the rows by Tileset and
    /// TileName.
    /// </summary>
    public class TileTable : Melvezo.TableLoader
    {
        public List<TileRow> Rows = new List<TileRow>();
        public Dictionary<string, TileRow> IdMap = new Dictionary<string, TileRow>();

        const string FIRST_LINE = "ID,Tileset,TileName,Block,EditorAttr,PlayAttr,FloorAttr,Light,Particle";
        /// <summary>
        /// Block is parsed by name as the BlockType enum.
        /// </summary>
        const string SECOND_LINE = "TYPE,string,string,Enum.BlockType,string,string,string,string,string";

        public bool LoadCSV(string resourcesPath)
        {
            Rows.Clear();
            IdMap.Clear();

            string[] lines = LoadCSV(resourcesPath, FIRST_LINE, SECOND_LINE);
            // Both collections were cleared above, so a rejected file leaves the table empty.
            if (lines == null)
                return false;

            // Starts at 2 to skip the header line and the type line.
            for (int i = 2; i < lines.Length; i++)
            {
                string line = lines[i];
                string[] columns = ParseLine(line);

                var data = new TileRow();
                // The id comes straight from the first column; the others are looked up through
                // ColumnIndices by their position in FIRST_LINE.
                data.Id = columns[0];
                data.Tileset = columns[ColumnIndices[1]];
                data.TileName = columns[ColumnIndices[2]];
                data.Block = ReadEnum<BlockType>(columns[ColumnIndices[3]]);
                data.EditorAttr = columns[ColumnIndices[4]];
                data.PlayAttr = columns[ColumnIndices[5]];
                data.FloorAttr = columns[ColumnIndices[6]];
                data.Light = columns[ColumnIndices[7]];
                data.Particle = columns[ColumnIndices[8]];

                Rows.Add(data);
                // A duplicate id keeps its row in Rows and only logs a warning; IdMap keeps the
                // first row with that id.
                if (!IdMap.TryAdd(data.Id, data))
                {
                    Debug.LogWarning("TileTable.LoadCSV(): Id Conflict: " + data.Id);
                }
            }

            return true;
        }

        public int Count { get { return Rows.Count; } }
        /// <summary>
        /// An index outside 0..Count-1 throws from the List indexer.
        /// </summary>
        public TileRow this[int i] { get { return Rows[i]; } }
    }
}
